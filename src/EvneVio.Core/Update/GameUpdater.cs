/*
 * Installs a verified release by reusing files already on disk, downloading only the missing
 * content, assembling a candidate version in a build directory and moving it into place.
 * ApplyAsync drives the sequence: it indexes reusable files, plans downloads, fetches them, links
 * or copies each file into the build directory, stores the manifest, moves the directory and
 * updates the current pointer. It then prunes old versions and empties staging. Stored manifests
 * and their signatures are re-verified whenever they are read back, so a version directory only
 * counts if its local manifest still checks out.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Security;

namespace EvneVio.Core.Update;

public sealed record RepairedFile(string Path, string Reason, bool Downloaded);
public sealed record DeletedEntry(string Path, string Reason);

public sealed record VerifyReport(
    int FilesChecked,
    IReadOnlyList<string> Hashed,
    long BytesHashed,
    IReadOnlyList<RepairedFile> Repaired,
    IReadOnlyList<DeletedEntry> Deleted,
    IReadOnlyList<string> UnknownKept,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Total corrections: repaired files plus deleted entries.
    /// </summary>
    public int Fixed => Repaired.Count + Deleted.Count;
}

/// <summary>
/// Bajar, armar (por hardlinks) y aplicar la version. El swap es atomico y queda
/// una version anterior a mano para volver sin descargar nada: el paracaidas.
/// </summary>
public sealed partial class GameUpdater
{
    private readonly LauncherConfig _config;
    private readonly InstallLayout _layout;
    private readonly LocalStore _store;
    private readonly BlobFetcher _blobs;
    private readonly ILauncherLog _log;

    /// <summary>
    /// Accepts 1 to 18 digits with no leading zero, so the largest match (999,999,999,999,999,999)
    /// still fits in a long and long.Parse in InstalledSequences cannot overflow.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{0,17}$", RegexOptions.CultureInvariant)]
    private static partial Regex SequenceDirRegex();

    public GameUpdater(LauncherConfig config, InstallLayout layout, LocalStore store, BlobFetcher blobs, ILauncherLog log)
    {
        _config = config;
        _layout = layout;
        _store = store;
        _blobs = blobs;
        _log = log;
    }

    // ---- lo instalado ----

    /// <summary>La version instalada, con su manifiesto ya verificado; null si no hay.</summary>
    public InstalledGame? GetInstalled()
    {
        // Returns null if there is no pointer, if the stored manifest is missing or fails
        // verification, or if the version directory is gone.
        var current = _store.LoadCurrent();
        if (current is null)
        {
            return null;
        }
        var manifest = TryLoadStored(current.Sequence);
        if (manifest is null)
        {
            return null;
        }
        var dir = _layout.VersionDir(current.Sequence);
        return Directory.Exists(dir) ? new InstalledGame(manifest, dir) : null;
    }

    public bool IsUpToDate(VerifiedRelease release)
    {
        var installed = GetInstalled();
        return installed is not null && installed.Manifest.Sequence == release.Manifest.Sequence;
    }

    /// <summary>Baja y aplica la version del manifiesto (ya verificado). Idempotente.</summary>
    public async Task<GameUpdateResult> ApplyAsync(VerifiedRelease release, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var manifest = release.Manifest;
        var installed = GetInstalled();
        // Already on this sequence: nothing is touched and Applied is false, so calling again
        // after success is harmless.
        if (installed is not null && installed.Manifest.Sequence == manifest.Sequence)
        {
            return new GameUpdateResult(installed, Applied: false, DownloadedBlobs: 0, ReusedBlobs: 0);
        }

        _layout.EnsureCreated();
        progress?.Report(new UpdateProgress(UpdatePhase.Checking, 0, manifest.Files.Count, "Comparando archivos"));

        // 1. Que blobs ya hay en disco.
        var reusable = IndexReusableFiles(ct);

        // 2. Que bajar; y de los que ya hay, de donde copiar.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        var toDownload = new List<ManifestFile>();
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            // Each hash is resolved once; later paths with the same content reuse the same source
            // entry.
            if (!wanted.Add(file.Sha256))
            {
                continue;
            }
            string? local = null;
            if (reusable.TryGetValue(file.Sha256, out var candidates))
            {
                foreach (var candidate in candidates)
                {
                    // Takes the first candidate that passes the size and hash check;
                    // IndexReusableFiles lists the current version's copies first.
                    if (FileOps.MatchesExactly(candidate, file.Size, file.Sha256, ct))
                    {
                        local = candidate;
                        break;
                    }
                }
            }
            if (local is not null)
            {
                sources[file.Sha256] = local;
            }
            else
            {
                toDownload.Add(file);
            }
        }

        var reusedCount = sources.Count;
        // Summed per manifest path, not per hash, so two 10-byte paths sharing one reused hash add
        // 20.
        var reusedBytes = manifest.Files.Where(f => sources.ContainsKey(f.Sha256)).Sum(f => f.Size);
        var downloadBytes = toDownload.Sum(f => f.Size);
        // The space check counts reused bytes as well as bytes to download.
        _blobs.EnsureDiskSpace(downloadBytes + reusedBytes);

        _log.Info($"Update a {manifest.Sequence}: {toDownload.Count} blobs a bajar ({downloadBytes} bytes), {sources.Count} reutilizados.");

        // 3. Bajar lo que falta.
        var downloaded = await _blobs.FetchAsync(toDownload, progress, ct).ConfigureAwait(false);
        // After this, sources holds an entry for every hash in the manifest, which the indexer in
        // the assembly loop depends on.
        foreach (var file in toDownload)
        {
            sources[file.Sha256] = _layout.StagedBlob(file.Sha256);
        }

        // 4. Armar la version candidata: cada archivo, su copia exacta, por hardlink.
        progress?.Report(new UpdateProgress(UpdatePhase.Assembling, 0, manifest.Files.Count, "Armando la version"));
        var building = _layout.BuildDir(manifest.Sequence);
        // Whatever already sits at the build path, file or directory, is removed so assembly
        // starts from an empty directory.
        if (Directory.Exists(building) || File.Exists(building))
        {
            FileOps.DeleteOwnedTree(_layout, building);
        }
        _layout.EnsureDirectory(building);

        var assembled = 0;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = PathPolicy.ResolveInside(building, file.Path);
            var targetParent = Path.GetDirectoryName(target)!;
            _layout.EnsureDirectory(targetParent);
            // Checked after creating parents and before writing, so the target path does not pass
            // through a link.
            PathPolicy.EnsureNoLinks(_layout.Root, target);
            FileOps.LinkOrCopy(sources[file.Sha256], target, file.Exec, overwrite: true);

            var info = new FileInfo(target);
            // Only the length is rechecked here; any mismatch aborts the whole update before
            // anything is moved.
            if (info.Length != file.Size)
            {
                throw new LauncherException(FailureKind.Integrity, $"El archivo armado {file.Path} no tiene el tamano esperado.");
            }
            progress?.Report(new UpdateProgress(UpdatePhase.Assembling, ++assembled, manifest.Files.Count, "Armando la version"));
        }

        // 5. Guardar el manifiesto aceptado, y partir.
        progress?.Report(new UpdateProgress(UpdatePhase.Applying, 0, 1, "Aplicando"));
        // Written before the move so the version directory never appears without a stored
        // manifest; GetInstalled and IndexReusableFiles ignore directories that lack one.
        StoreManifest(release);

        var versionDir = _layout.VersionDir(manifest.Sequence);
        if (Directory.Exists(versionDir) || File.Exists(versionDir))
        {
            FileOps.DeleteOwnedTree(_layout, versionDir);   // una version vieja con el mismo numero
        }
        PathPolicy.EnsureNoLinks(_layout.Root, _layout.VersionsDir);
        // The pointer is saved only after the move succeeds, so it never names a sequence whose
        // directory is missing.
        Directory.Move(building, versionDir);
        _store.SaveCurrent(new CurrentPointer { Sequence = manifest.Sequence, Version = manifest.Version });
        _log.Info($"current -> {manifest.Sequence} ({manifest.Version}).");

        Prune(manifest.Sequence);
        CleanStaging();
        progress?.Report(new UpdateProgress(UpdatePhase.Done, 1, 1, "Listo"));
        return new GameUpdateResult(new InstalledGame(manifest, versionDir), Applied: true, DownloadedBlobs: downloaded, ReusedBlobs: reusedCount);
    }

    private void StoreManifest(VerifiedRelease release)
    {
        var sequence = release.Manifest.Sequence;
        var path = _layout.StoredManifest(ManifestParser.ChannelStable, sequence);
        _layout.EnsureDirectory(Path.GetDirectoryName(path)!);
        // Manifest bytes and signature are written separately; TryLoadStored requires both and
        // re-verifies them together.
        FileOps.WriteAtomic(_layout.Root, path, release.ManifestBytes);
        FileOps.WriteAtomic(_layout.Root, _layout.StoredSignature(ManifestParser.ChannelStable, sequence), System.Text.Encoding.UTF8.GetBytes(release.Signature));
    }

    private Manifest? TryLoadStored(long sequence)
    {
        var path = _layout.StoredManifest(ManifestParser.ChannelStable, sequence);
        var signaturePath = _layout.StoredSignature(ManifestParser.ChannelStable, sequence);
        if (!File.Exists(path) || !File.Exists(signaturePath))
        {
            return null;
        }
        try
        {
            PathPolicy.EnsureNoLinks(_layout.Root, path);
            PathPolicy.EnsureNoLinks(_layout.Root, signaturePath);
            // Beyond signature verification, the manifest's own sequence must equal the one in its
            // file name, otherwise it is treated as absent.
            var manifest = ManifestParser.ParseVerified(File.ReadAllBytes(path), File.ReadAllText(signaturePath), _config.TrustedKeys, ManifestParser.ChannelStable, _config.Platform);
            return manifest.Sequence == sequence ? manifest : null;
        }
        catch (LauncherException ex)
        {
            _log.Warn($"La copia local del manifiesto {sequence} no verifica: {ex.Message}");
            return null;
        }
    }

    // ---- lo reutilizable ----

    /// <summary>
    /// Blobs ya en disco, por sha256: la version instalada
    /// primero, y de las anteriores las que aun conserven su manifiesto local.
    /// </summary>
    internal Dictionary<string, List<string>> IndexReusableFiles(CancellationToken ct)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var current = _store.LoadCurrent()?.Sequence ?? 0L;
        // The current sequence sorts first (true before false in descending order), then the rest
        // newest first: with current 7 and directories 5, 7, 9 the order is 7, 9, 5.
        var sequences = InstalledSequences().OrderByDescending(s => s == current).ThenByDescending(s => s);
        foreach (var sequence in sequences)
        {
            ct.ThrowIfCancellationRequested();
            var manifest = TryLoadStored(sequence);
            if (manifest is null)
            {
                continue;
            }
            var dir = _layout.VersionDir(sequence);
            foreach (var file in manifest.Files)
            {
                string physical;
                try
                {
                    physical = PathPolicy.ResolveInside(dir, file.Path);
                    PathPolicy.EnsureNoLinks(_layout.Root, physical);
                }
                catch (LauncherException)
                {
                    continue;
                }
                if (!index.TryGetValue(file.Sha256, out var list))
                {
                    index[file.Sha256] = list = new List<string>();
                }
                list.Add(physical);
            }
        }
        return index;
    }

    private IEnumerable<long> InstalledSequences()
    {
        if (!Directory.Exists(_layout.VersionsDir))
        {
            yield break;
        }
        foreach (var child in new DirectoryInfo(_layout.VersionsDir).EnumerateDirectories())
        {
            // Links, reparse points and names that are not plain sequence numbers are not treated
            // as versions.
            if (child.LinkTarget is not null || child.Attributes.HasFlag(FileAttributes.ReparsePoint) || !SequenceDirRegex().IsMatch(child.Name))
            {
                continue;
            }
            yield return long.Parse(child.Name, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// La actual y hasta <c>VersionsToKeep</c> - 1 anteriores; lo demas se borra.
    /// Dejar la actual no es opcional.
    /// </summary>
    public void Prune(long currentSequence)
    {
        var sequences = InstalledSequences().ToList();
        var keep = new HashSet<long> { currentSequence };
        // With VersionsToKeep 3, current 10 and directories 6, 8, 9, 10, 12, the kept set is 10,
        // 9, 8; 6 and 12 are deleted, since sequences above the current one are never kept. A
        // value of 1 or less keeps only the current one.
        var previous = sequences.Where(s => s < currentSequence).OrderByDescending(s => s).Take(Math.Max(0, _config.VersionsToKeep - 1));
        foreach (var sequence in previous)
        {
            keep.Add(sequence);
        }
        foreach (var sequence in sequences.Where(s => !keep.Contains(s)))
        {
            // A failure on one version is logged and pruning continues with the next.
            try
            {
                FileOps.DeleteOwnedTree(_layout, _layout.VersionDir(sequence));
                DeleteIfExists(_layout.StoredManifest(ManifestParser.ChannelStable, sequence));
                DeleteIfExists(_layout.StoredSignature(ManifestParser.ChannelStable, sequence));
                _log.Info($"Version {sequence} borrada (se conservan {string.Join(", ", keep.OrderBy(k => k))}).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"No se pudo borrar la version {sequence}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Deletes the staging blob directory and recreates it empty; IO or permission errors are only
    /// logged, so a failed cleanup does not fail the update.
    /// </summary>
    internal void CleanStaging()
    {
        try
        {
            if (Directory.Exists(_layout.StagingBlobsDir))
            {
                FileOps.DeleteOwnedTree(_layout, _layout.StagingBlobsDir);
            }
            _layout.EnsureDirectory(_layout.StagingBlobsDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"No se pudo limpiar staging: {ex.Message}");
        }
    }

    private void DeleteIfExists(string path)
    {
        // Containment is checked before any deletion.
        PathPolicy.EnsureContained(_layout.Root, path);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
