/*
 * Gives each test a throwaway launcher environment: a temp folder holding the store, a key, a
 * fresh HOME and the marker file, plus a server on a free loopback port. It sets process-wide
 * environment variables, so the assembly turns off test parallelization, and each StandIn must be
 * disposed to restore HOME and clear the development variables.
 */
using EvneVio.Core;
using EvneVio.Core.Update;
using EvneVio.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvneVio.Tests;

/// <summary>
/// A game folder published by the stand-in server, with FromCompiled pointed at it through the
/// development setting and HOME moved to a fresh folder, so the install root is new.
/// </summary>
public sealed class StandIn : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("evnevio-").FullName;
    public string Store => Path.Combine(Dir, "store");
    public string Key => Path.Combine(Dir, "key");
    public string Marker => Path.Combine(Dir, "played.txt");
    public ReleaseServer.Server? Server { get; private set; }
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public StandIn()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Dir, "home")).FullName);
        Environment.SetEnvironmentVariable("EVNEVIO_DEV_KEY", ReleaseServer.Keygen(Key));
        // Port 0 lets Serve pick a free port. Until something is published the store folder does
        // not exist, so every request gets 404.
        Server = ReleaseServer.Serve(Store, 0);
        Environment.SetEnvironmentVariable("EVNEVIO_DEV_SERVER", Server.Prefix);
    }

    /// <summary>Publishes a game whose entry script writes the marker file.</summary>
    public void PublishGame(string version, long sequence, string? keyDir = null)
    {
        var game = Path.Combine(Dir, "game" + sequence);
        Directory.CreateDirectory(Path.Combine(game, "maps"));
        // Each sequence gets its own gameN folder. The entry script writes its version into the
        // marker, which WaitForMarkerAsync reads.
        File.WriteAllText(Path.Combine(game, "run.sh"), $"#!/bin/sh\necho {version} > '{Marker}'\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(game, "run.sh"), (UnixFileMode)0b111_101_101);
        File.WriteAllText(Path.Combine(game, "data.pak"), "datos " + version);
        File.WriteAllText(Path.Combine(game, "maps", "a.map"), "mapa");
        // A given keyDir gets a new key that EVNEVIO_DEV_KEY does not name, so that release fails
        // verification.
        if (keyDir is not null)
            ReleaseServer.Keygen(keyDir);
        ReleaseServer.Publish(Store, keyDir ?? Key, game, "stable", "linux-x64", version, sequence, "run.sh");
    }

    public LauncherSession Session() => new(LauncherConfig.FromCompiled(), NullLog.Instance);

    public void StopServer()
    {
        Server?.Dispose();
        Server = null;
    }

    public async Task<string> WaitForMarkerAsync()
    {
        // Polls up to 100 times at 50 ms, about 5 s in all; if the marker never appears,
        // ReadAllText throws.
        for (int i = 0; i < 100 && !File.Exists(Marker); i++)
            await Task.Delay(50);
        return File.ReadAllText(Marker).Trim();
    }

    public void Dispose()
    {
        StopServer();
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("EVNEVIO_DEV_SERVER", null);
        Environment.SetEnvironmentVariable("EVNEVIO_DEV_KEY", null);
        Directory.Delete(Dir, recursive: true);
    }
}
