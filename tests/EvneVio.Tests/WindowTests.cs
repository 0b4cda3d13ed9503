/*
 * Runs the real main window under Avalonia's headless platform against a StandIn release, and
 * checks the art-step layout numbers without any window. The assembly attribute makes Avalonia
 * build its test app from BuildAvaloniaApp.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EvneVio.App;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(EvneVio.Tests.WindowTests))]

namespace EvneVio.Tests;

public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [AvaloniaFact]
    public async Task TheWindowUpdatesTheGame_AndPlayStartsIt()
    {
        using var standIn = new StandIn();
        standIn.PublishGame("1.0.0", 1);
        var window = new MainWindow();
        window.Show();
        // Runs queued UI jobs every 50 ms, for up to 200 rounds (about 10 s), until the status
        // shows the updated text.
        for (int i = 0; i < 200 && window.Status.Text != LauncherLook.Updated; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.Equal(LauncherLook.Updated, window.Status.Text);
        Assert.True(window.Play.IsEnabled);

        // Raises Click directly on the Play button, then waits for the entry to write 1.0.0 into
        // the marker.
        window.Play.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.Equal("1.0.0", await standIn.WaitForMarkerAsync());
        window.Close();
    }

    [Fact]
    public void TheLayoutKeepsWholeArtSteps()
    {
        var normal = new LauncherLayout(960, 540, 1);
        Assert.Equal((2, new PxRect(46, 49, 868, 442)), (normal.Chrome, normal.Panel));
        // 800x450 at scale 2: step 4 does not fit, step 3 does.
        Assert.Equal(3, new LauncherLayout(800, 450, 2).Chrome);
        Assert.Equal(5, new LauncherLayout(960, 540, 1.5).BackgroundScale);
    }
}
