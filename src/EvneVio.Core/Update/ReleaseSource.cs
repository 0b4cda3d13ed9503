/*
 * Fetches the current release of a channel: the latest pointer, then the manifest it names and
 * that manifest's ".minisig" signature. The manifest is accepted only after its signature
 * verifies, and a sequence below the highest one already accepted is refused as a downgrade.
 */
using System.Text;
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Net;

namespace EvneVio.Core.Update;

/// <summary>Lo que termina la sesión, visto desde el usuario.</summary>
public enum SessionOutcome { UpToDate, Updated, OfflineOk, RecoverableFailure, Failed, LauncherRestartRequired }

/// <summary>Un manifiesto ya verificado, con los bytes y la firma tal como llegaron.</summary>
public sealed record VerifiedRelease(Manifest Manifest, byte[] ManifestBytes, string Signature);

public sealed class ReleaseSource(LauncherConfig config, RemoteRepository remote, LocalStore store, ILauncherLog log)
{
    public async Task<VerifiedRelease> FetchGameAsync(CancellationToken ct)
    {
        try
        {
            return await FetchAsync(RemoteRepository.GameLatest(config.Platform),
                RemoteRepository.GamePrefix(config.Platform), ManifestParser.ChannelStable, ct).ConfigureAwait(false);
        }
        catch (LauncherException e) when (e.Kind == FailureKind.NotFound)
        {
            throw new LauncherException(FailureKind.NoVersionPublished, "Todavia no hay una version publicada.", e);
        }
    }

    public Task<VerifiedRelease> FetchLauncherAsync(CancellationToken ct) =>
        FetchAsync(RemoteRepository.LauncherLatest(config.Platform),
            RemoteRepository.LauncherPrefix(config.Platform), ManifestParser.ChannelLauncher, ct);

    private async Task<VerifiedRelease> FetchAsync(string latest, string prefix, string channel, CancellationToken ct)
    {
        var pointer = ManifestParser.ParsePointer(
            await remote.GetSmallAsync(latest, ManifestParser.MaxPointerBytes, ct).ConfigureAwait(false), prefix);
        var bytes = await remote.GetSmallAsync(pointer.ManifestPath, ManifestParser.MaxManifestBytes, ct).ConfigureAwait(false);
        var signature = Encoding.UTF8.GetString(
            await remote.GetSmallAsync(pointer.ManifestPath + ".minisig", ManifestParser.MaxPointerBytes, ct).ConfigureAwait(false));
        var manifest = ManifestParser.ParseVerified(bytes, signature, config.TrustedKeys, channel, config.Platform);
        if (manifest.Sequence != pointer.Sequence)
            throw new LauncherException(FailureKind.Manifest, "El puntero latest y el manifiesto no coinciden en el sequence.");

        var state = store.LoadState();
        bool game = channel == ManifestParser.ChannelStable;
        long highest = game
            ? Math.Max(state.HighestGameSequence, store.LoadCurrent()?.Sequence ?? 0)
            : state.HighestLauncherSequence;
        if (manifest.Sequence < highest)
            throw new LauncherException(FailureKind.Downgrade,
                $"El servidor ofrece {channel} {manifest.Sequence} y ya se acepto el {highest}.");
        if (manifest.Sequence > highest)
        {
            if (game)
                state.HighestGameSequence = manifest.Sequence;
            else
                state.HighestLauncherSequence = manifest.Sequence;
            store.SaveState(state);
        }
        log.Info($"Canal {channel}: {manifest.Version} ({manifest.Sequence}).");
        return new VerifiedRelease(manifest, bytes, signature);
    }
}
