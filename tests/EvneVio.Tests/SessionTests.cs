/*
 * Drives LauncherSession end to end against the release server on loopback through StandIn: first
 * install, repair at play time, updates, refusals and offline start. CheckAndUpdateAsync reports
 * failures in its result rather than throwing them, so the tests check Outcome and Error.Kind.
 */
using EvneVio.Core;
using EvneVio.Core.Update;
using Xunit;

namespace EvneVio.Tests;

public class SessionTests
{
    [Fact]
    public async Task InstallsFromTheServer_ThenPlayRepairsAndStartsTheEntry()
    {
        using var standIn = new StandIn();
        standIn.PublishGame("1.0.0", 1);
        using var session = standIn.Session();

        var result = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        Assert.Equal(SessionOutcome.Updated, result.Outcome);
        var dir = result.Installed!.Directory;
        Assert.Equal("datos 1.0.0", File.ReadAllText(Path.Combine(dir, "data.pak")));

        // A changed file is repaired, a mod loader folder and foreign code go, other extras stay.
        File.WriteAllText(Path.Combine(dir, "data.pak"), "trucho");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "core.dll"), "x");
        File.WriteAllText(Path.Combine(dir, "hack.dll"), "x");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        var play = await session.PlayAsync(null, CancellationToken.None);

        // Only data.pak changed content, so it is the one repaired. The deleted list is sorted
        // because its order is not fixed.
        Assert.Equal(["data.pak"], play.Verify.Repaired.Select(r => r.Path));
        Assert.Equal(["BepInEx", "hack.dll"], play.Verify.Deleted.Select(d => d.Path).Order());
        Assert.Equal(["notes.txt"], play.Verify.UnknownKept);
        Assert.Equal("datos 1.0.0", File.ReadAllText(Path.Combine(dir, "data.pak")));
        // run.sh writes its version into the marker, so reading 1.0.0 shows that play started the
        // entry of the repaired install.
        Assert.Equal("1.0.0", await standIn.WaitForMarkerAsync());
    }

    [Fact]
    public async Task UpdatesToTheNextRelease_AndRefusesBadSignaturesAndDowngrades()
    {
        using var standIn = new StandIn();
        standIn.PublishGame("1.0.0", 1);
        using (var first = standIn.Session())
            Assert.Equal(SessionOutcome.Updated, (await first.CheckAndUpdateAsync(null, CancellationToken.None)).Outcome);

        standIn.PublishGame("2.0.0", 2);
        using var session = standIn.Session();
        var second = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        // Sequence 2 replaces the latest pointer, so the new session installs 2.0.0, and a second
        // check then finds nothing newer.
        Assert.Equal((SessionOutcome.Updated, "2.0.0"), (second.Outcome, second.Installed!.Manifest.Version));
        Assert.Equal(SessionOutcome.UpToDate, (await session.CheckAndUpdateAsync(null, CancellationToken.None)).Outcome);

        // Another launcher on the same installation waits its turn.
        using (var other = standIn.Session())
            Assert.Equal(FailureKind.Busy, (await other.CheckAndUpdateAsync(null, CancellationToken.None)).Error?.Kind);

        // Sequence 3 is signed with a fresh key that EVNEVIO_DEV_KEY does not name, so its
        // manifest fails verification.
        standIn.PublishGame("3.0.0", 3, keyDir: Path.Combine(standIn.Dir, "otra-clave"));
        var forged = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        Assert.Equal((SessionOutcome.RecoverableFailure, FailureKind.BadMarker), (forged.Outcome, forged.Error!.Kind));

        // Republishing sequence 1 moves the latest pointer back below the installed 2, which is
        // refused.
        standIn.PublishGame("1.0.0", 1);
        var older = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        Assert.Equal((SessionOutcome.RecoverableFailure, FailureKind.Downgrade), (older.Outcome, older.Error!.Kind));

        // With the server gone the check falls back to the installed 2.0.0, which shows that
        // neither refused release replaced it.
        standIn.StopServer();
        var offline = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        Assert.Equal((SessionOutcome.OfflineOk, "2.0.0"), (offline.Outcome, offline.Installed!.Manifest.Version));
    }

    [Fact]
    public async Task WithNothingPublished_TheFirstStartFails()
    {
        // The store stays empty, so the latest pointer gets a 404, and with nothing installed this
        // is a plain failure.
        using var standIn = new StandIn();
        using var session = standIn.Session();
        var result = await session.CheckAndUpdateAsync(null, CancellationToken.None);
        Assert.Equal((SessionOutcome.Failed, FailureKind.NoVersionPublished), (result.Outcome, result.Error!.Kind));
    }

    [Fact]
    public void WithoutTheSetting_TheCompiledServerAndKeysStay()
    {
        // Runs without a StandIn, so it relies on the development variables being unset, as every
        // disposed StandIn leaves them.
        var config = LauncherConfig.FromCompiled();
        Assert.Equal("https://downloads.launcher.example/", config.BaseUri.ToString());
        Assert.Equal(2, config.TrustedKeys.Count);
    }
}
