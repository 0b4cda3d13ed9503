/*
 * Verifies one installed game version against its manifest and repairs it in place.
 * VerifyAndRepairAsync checks the version directory first, then has ScanExtras walk it to split
 * entries that are not in the manifest into ones to delete and ones merely logged. Each manifest
 * entry then gets a cheap path, type and size check in Inspect, and the entries that pass are
 * hashed in parallel unless a non-code entry matches the previous verify cache. Failed entries and
 * removable extras go to RepairAsync, which takes good content from another installed version or
 * downloads it. A fresh cache and a VerifyReport come out at the end.
 */
namespace EvneVio.Core.Update;

using System.Linq;
using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Security;

/// <summary>
/// Verificacion y reparacion de la version instalada: para cada archivo del manifiesto debe
/// haber un archivo regular, sin enlace, del tamano y el hash que el manifiesto manda. Lo que no
/// esta bien se repara copiando el archivo bueno de otra version instalada o bajandolo de nuevo;
/// lo que la version no deberia tener se borra. El hasheo es en paralelo. Los archivos de mas que
/// no son codigo no se tocan.
/// </summary>
public sealed class GameVerifier
{
    // Reportar el avance cada tantos archivos, no con cada hash.
    private const int ProgressEvery = 16;
    // En Linux los nombres distinguen mayusculas y minusculas; en los demas sistemas no.
    private static readonly System.StringComparer PathComparer = System.OperatingSystem.IsLinux()
        ? System.StringComparer.Ordinal
        : System.StringComparer.OrdinalIgnoreCase;

    private readonly InstallLayout _layout;
    /// <summary>
    /// Used here for two things: indexing reusable files across installed versions, and cleaning
    /// the staging area after a repair download.
    /// </summary>
    private readonly GameUpdater _game;
    private readonly BlobFetcher _blobs;
    private readonly ILauncherLog _log;

    /// <summary>Archivos hasheados a la vez; por defecto los nucleos del equipo, entre 1 y 4.</summary>
    public int HashConcurrency { get; init; } =
        Math.Clamp(Environment.ProcessorCount, 1, 4);

    public GameVerifier(InstallLayout layout, GameUpdater game, BlobFetcher blobs, ILauncherLog log)
    {
        _layout = layout;
        _game = game;
        _blobs = blobs;
        _log = log;
    }

    /// <summary>
    /// Returns a report of what was hashed, repaired, deleted and left alone. It throws
    /// LauncherException (UnsafePath) when the installed directory is not the one its sequence maps
    /// to. Cancellation can stop it during the scan, the checks, the hashing or the repair.
    /// </summary>
    public async Task<VerifyReport> VerifyAndRepairAsync(
        InstalledGame installed, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Manifest manifest = installed.Manifest;
        string versionDir = _layout.VersionDir(manifest.Sequence);
        // Si la version instalada no esta en la carpeta de su secuencia, se corta antes de tocar nada.
        if (!string.Equals(Path.GetFullPath(installed.Directory), versionDir, StringComparison.Ordinal))
            throw new LauncherException(FailureKind.UnsafePath, "La version activa no esta en su carpeta.");
        // This runs before the scan, so nothing is listed, hashed or deleted when the chain from
        // the install root to the version directory fails the link check.
        PathPolicy.EnsureNoLinks(_layout.Root, versionDir);

        // Los archivos del manifiesto y las carpetas que los contienen.
        var wanted = new HashSet<string>(manifest.Files.Select(f => f.Path), PathComparer);
        // Holds every ancestor directory of the manifest files, in the same '/' form that
        // ScanExtras builds. For example, "data/maps/a.pak" adds "data" and "data/maps".
        var manifestDirs = new HashSet<string>(PathComparer);
        foreach (string p in manifest.Files.Select(f => f.Path))
        {
            int slash = p.IndexOf('/');
            while (slash >= 0)
            {
                manifestDirs.Add(p[..slash]);
                slash = p.IndexOf('/', slash + 1);
            }
        }

        // Lo que sobra en la carpeta de la version: temporales de reparacion cortada, enlaces, cosas
        // de cargadores de mods, codigo ajeno y archivos donde va una carpeta se borran; lo demas se
        // deja sin tocar.
        var extras = new List<(string Rel, string Full, string Why)>();
        var unknown = new List<string>();
        // The empty prefix makes the relative paths from the scan directly comparable with
        // manifest paths.
        ScanExtras(new DirectoryInfo(versionDir), "", wanted, manifestDirs, extras, unknown, ct);

        // Lo que falla la revision rapida (nombre, tipo, tamano) ya esta mal; lo demas se hashea,
        // salvo lo que no es codigo y la cache da por bueno con el mismo tamano y fecha.
        var cache = VerifyCache.Load(_layout, manifest.Sequence);
        // The new cache starts empty and gets only entries confirmed in this run, so entries for
        // files that failed or left the manifest drop out.
        var newCache = new VerifyCache { Sequence = manifest.Sequence };
        var bad = new List<(ManifestFile File, string Full, string Why)>();
        var toCheck = new List<(ManifestFile File, string Full, long Mtime, bool Code)>();
        // Guards bad, hashed, bytesHashed, done and newCache, all of which the parallel hashing
        // body writes.
        object gate = new();
        int total = manifest.Files.Count;
        int done = 0;
        progress?.Report(new UpdateProgress(UpdatePhase.Verifying, 0, total, "Verificando"));

        foreach (ManifestFile f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            string full = PathPolicy.ResolveInside(versionDir, f.Path);
            // A non-null reason means the file is already known to be bad without being read. info
            // is set only when the reason is null, which is why the later dereference is safe.
            string? why = Inspect(full, f, out FileInfo? info);
            if (why is not null)
            {
                bad.Add((f, full, why));
                // Files settled without hashing still count toward done, so progress can reach
                // total.
                done++;
                continue;
            }
            bool code = GameFileRules.IsCode(f.Path, f.Exec);
            long mtime = info!.LastWriteTimeUtc.Ticks;
            // The cache is trusted only for non-code files whose size, write time and expected
            // hash all match the cached entry. For example, a texture with the same size and time
            // but a new manifest hash is hashed again, and code files are always hashed.
            if (!code && cache.Files.TryGetValue(f.Path, out var reuse)
                && reuse.Size == f.Size && reuse.MtimeTicks == mtime && reuse.Sha256 == f.Sha256)
            {
                newCache.Files[f.Path] = reuse;
                done++;
            }
            else
                toCheck.Add((f, full, mtime, code));
        }

        // Hasheo en paralelo; las listas, la cache nueva y el avance se tocan bajo el candado.
        var hashed = new List<string>();
        long bytesHashed = 0;
        // This blocks the calling thread until every item is done. A cancelled token surfaces as
        // OperationCanceledException instead of a partial result.
        Parallel.ForEach(toCheck, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, HashConcurrency),
            CancellationToken = ct
        }, item =>
        {
            string? actual;
            try { actual = FileOps.Sha256OfFile(item.Full, ct); }
            catch (UnauthorizedAccessException) { actual = null; }   // sin permiso de lectura
            lock (gate)
            {
                hashed.Add(item.File.Path);
                bytesHashed += item.File.Size;
                // Both a different hash and a null hash go to bad. Only matching non-code files
                // enter the new cache.
                if (actual == item.File.Sha256)
                {
                    if (!item.Code)
                        newCache.Files[item.File.Path] = new VerifyCacheEntry
                        {
                            Size = item.File.Size, MtimeTicks = item.Mtime, Sha256 = actual
                        };
                }
                else
                    bad.Add((item.File, item.Full,
                        actual is null ? "no se puede leer" : "contenido distinto al del manifiesto"));
                // done is shared with the files counted before hashing. For example, if 8 were
                // settled early, reports fire when done reaches 16, 32 and so on.
                if (++done % ProgressEvery == 0)
                    progress?.Report(new UpdateProgress(UpdatePhase.Verifying, done, total, "Verificando"));
            }
        });

        // Fuera de Windows, los ejecutables que no estan mal deben tener modo 0755.
        if (!OperatingSystem.IsWindows())
        {
            // Bad files are skipped because ReplaceInsideVersion receives the Exec flag when it
            // rewrites them.
            var badPaths = new HashSet<string>(bad.Select(b => b.File.Path), StringComparer.Ordinal);
            foreach (ManifestFile f in manifest.Files.Where(f => f.Exec && !badPaths.Contains(f.Path)))
            {
                string full = PathPolicy.ResolveInside(versionDir, f.Path);
                // The comparison is exact, so a mode such as 0775 or 0700 is reset to 0755 as well
                // as a mode with no execute bit.
                if (File.GetUnixFileMode(full) != FileModes.Executable)
                {
                    FileOps.SetMode(full, true);
                    _log.Warn($"Verificacion: {Clean(f.Path)} tenia otro modo; queda en 0755.");
                }
            }
        }

        var repaired = new List<RepairedFile>();
        var deleted = new List<DeletedEntry>();
        // Unknown files are only logged. Neither the report nor the repair removes them.
        foreach (string rel in unknown)
            _log.Info($"Verificacion: archivo de mas que no es codigo, se deja: {Clean(rel)}");

        // RepairAsync runs only when there is something to replace or delete.
        if (bad.Count > 0 || extras.Count > 0)
        {
            foreach (var b in bad) _log.Warn($"Verificacion: {Clean(b.File.Path)}: {b.Why}.");
            await RepairAsync(versionDir, bad, extras, newCache, repaired, deleted, progress, ct)
                .ConfigureAwait(false);
        }

        // The save comes after the repair, so repaired non-code files are already in the cache for
        // the next run.
        newCache.TrySave(_layout);
        clock.Stop();
        var rep = new VerifyReport(total, hashed, bytesHashed, repaired, deleted, unknown, clock.Elapsed);
        // MB uses integer division. For example, 3,500,000 bytes logs as 3 MB.
        _log.Info($"Verificacion de la version {manifest.Sequence}: {total} archivos, {hashed.Count} hasheados " +
                  $"({bytesHashed / (1024 * 1024)} MB), {repaired.Count} reparados, {deleted.Count} borrados, " +
                  $"{unknown.Count} de mas sin tocar, en {clock.Elapsed.TotalMilliseconds:0} ms.");
        // This final report makes the bar end at total, whatever multiple of ProgressEvery the
        // last periodic report reached.
        progress?.Report(new UpdateProgress(UpdatePhase.Verifying, total, total, "Verificando"));
        return rep;
    }

    /// <summary>Borra lo que sobra y copia el contenido correcto sobre lo que esta mal.</summary>
    private async Task RepairAsync(
        string dir,
        List<(ManifestFile File, string Full, string Why)> bad,
        List<(string Rel, string Full, string Why)> extras,
        VerifyCache newCache,
        List<RepairedFile> repaired,
        List<DeletedEntry> deleted,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // La fuente de cada contenido que falta: otra version instalada o, si no hay, se baja.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);   // sha256 -> ruta
        // Records which hashes came from the network, so each RepairedFile can say where its
        // content came from.
        var downloaded = new HashSet<string>(StringComparer.Ordinal);
        var toDownload = new List<ManifestFile>();
        if (bad.Count > 0)
        {
            // The reuse index may list paths inside this same version, and a bad file there must
            // not serve as its own source.
            var badFull = new HashSet<string>(bad.Select(b => b.Full), PathComparer);
            Dictionary<string, List<string>> index = _game.IndexReusableFiles(ct);
            // Content is resolved once per distinct hash. Two bad files with the same hash share
            // one source or one download.
            foreach (var b in bad.GroupBy(x => x.File.Sha256).Select(g => g.First()))
            {
                string? src = null;
                if (index.TryGetValue(b.File.Sha256, out List<string>? candidates))
                {
                    // Each candidate is re-checked for exact size and hash before use, and the
                    // first one that passes wins.
                    src = candidates.FirstOrDefault(c => !badFull.Contains(c)
                                                        && FileOps.MatchesExactly(c, b.File.Size, b.File.Sha256, ct));
                }
                if (src is not null)
                    sources[b.File.Sha256] = src;
                else
                    toDownload.Add(b.File);
            }
        }

        // The finally block cleans staging whenever a download was attempted, including when the
        // fetch or a later step throws.
        try
        {
            if (toDownload.Count > 0)
            {
                _layout.EnsureCreated();
                try
                {
                    // The space check covers the sum of the sizes to download. For example, three
                    // files of 10, 20 and 30 MB need 60 MB.
                    _blobs.EnsureDiskSpace(toDownload.Sum(f => f.Size));
                    await _blobs.FetchAsync(toDownload, progress, ct).ConfigureAwait(false);
                }
                catch (LauncherException ex) when (ex.Kind is FailureKind.Network or FailureKind.NotFound)
                {
                    // Only Network and NotFound failures are turned into RepairFailed here. Other
                    // failure kinds propagate unchanged.
                    _log.Error($"Verificacion: no se pudieron bajar {toDownload.Count} archivos para reparar: {ex.Message}");
                    throw new LauncherException(FailureKind.RepairFailed,
                        "Hay archivos del juego modificados y no se pudieron reparar.", ex);
                }
                foreach (ManifestFile f in toDownload)
                {
                    // After a successful fetch, every downloaded hash points at its staged blob.
                    // As a result, every hash in bad has an entry in sources by the time
                    // replacement starts.
                    sources[f.Sha256] = _layout.StagedBlob(f.Sha256);
                    downloaded.Add(f.Sha256);
                }
            }

            // Lo que sobra se borra sin salir de la carpeta de la version.
            foreach (var e in extras)
            {
                // Extras are deleted before any bad file is replaced. A stray file sitting where a
                // manifest directory belongs is therefore gone before files under that directory
                // are written.
                ct.ThrowIfCancellationRequested();
                FileOps.DeleteInsideVersion(_layout, dir, e.Full);
                deleted.Add(new DeletedEntry(e.Rel, e.Why));
                _log.Warn($"Verificacion: borrado {Clean(e.Rel)} ({e.Why}).");
            }

            // Lo que falta o no cierra se reemplaza con el archivo bueno y, si no es codigo, se
            // anota en la cache.
            foreach (var (f, full, why) in bad)
            {
                ct.ThrowIfCancellationRequested();
                // The lookup cannot miss, because each distinct hash got either a reusable source
                // or a download, and a failed download has already thrown.
                FileOps.ReplaceInsideVersion(_layout, dir, full, sources[f.Sha256], f.Exec, f.Size);
                bool fromNetwork = downloaded.Contains(f.Sha256);
                repaired.Add(new RepairedFile(f.Path, why, fromNetwork));
                _log.Warn($"Verificacion: reparado {Clean(f.Path)} ({why}; {(fromNetwork ? "bajado de nuevo" : "copiado de otra version instalada")}).");
                if (!GameFileRules.IsCode(f.Path, f.Exec))
                {
                    // The write time is read after replacement, so the next run's cache check
                    // matches the file as it now stands.
                    var fi = new FileInfo(full);
                    newCache.Files[f.Path] = new VerifyCacheEntry
                    {
                        Size = f.Size, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256
                    };
                }
            }
        }
        finally
        {
            // Staging is cleaned only when a download was attempted. Repairs done purely by
            // copying leave it alone.
            if (toDownload.Count > 0)
                _game.CleanStaging();
        }
    }

    /// <summary>
    /// Que le pasa a un archivo del manifiesto: null si esta bien, o el motivo por el que no.
    /// Nada de leer su contenido — solo camino, tipo y tamano.
    /// </summary>
    private string? Inspect(string full, ManifestFile f, out FileInfo? info)
    {
        // info stays null on every failure path. The caller relies on this.
        info = null;
        // Only the Symlink failure kind becomes a reason here. Other failures from the path check
        // propagate to the caller.
        try { PathPolicy.EnsureNoLinks(_layout.Root, Path.GetDirectoryName(full)!); }
        catch (LauncherException ex) when (ex.Kind == FailureKind.Symlink) { return "hay un enlace en el camino"; }
        var fi = new FileInfo(full);
        // The link test comes before the existence test, so a link whose target is missing is
        // reported as a link, not as missing.
        if (fi.LinkTarget is not null || (fi.Exists && fi.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            return "es un enlace";
        // FileInfo.Exists is false for a directory, so without this check a directory would be
        // reported as missing.
        if (Directory.Exists(full)) return "en su lugar hay una carpeta";
        if (!fi.Exists) return "falta";
        // A size mismatch fails the file without hashing it.
        if (fi.Length != f.Size) return "tamano distinto al del manifiesto";
        info = fi;
        return null;
    }

    /// <summary>Lo que la carpeta de una version tiene y no va: carpeta por carpeta, sin seguir enlaces.</summary>
    private static void ScanExtras(DirectoryInfo d, string prefix, HashSet<string> manifestPaths,
        HashSet<string> manifestDirs, List<(string Rel, string Full, string Why)> extras, List<string> unknown,
        CancellationToken ct)
    {
        foreach (FileSystemInfo fsi in d.EnumerateFileSystemInfos())
        {
            ct.ThrowIfCancellationRequested();
            string rel = prefix + fsi.Name;
            // Manifest paths are skipped here even when something else stands at them. Inspect
            // reports that case.
            if (manifestPaths.Contains(rel)) continue;
            // Links are flagged and never recursed into, because the link test comes before the
            // directory branch.
            bool link = fsi.LinkTarget is not null || fsi.Attributes.HasFlag(FileAttributes.ReparsePoint);
            // The checks run in order and the first match decides. A leftover ".urgrepair" entry
            // is removed whether or not it is a link or a directory.
            if (fsi.Name.EndsWith(".urgrepair", StringComparison.Ordinal))
                extras.Add((rel, fsi.FullName, "temporal de una reparacion cortada"));
            else if (link)
                extras.Add((rel, fsi.FullName, "enlace que el launcher no crea"));
            else if (fsi is DirectoryInfo sub)
            {
                // Una carpeta de cargador de mods que ningun archivo del manifiesto usa se borra
                // entera; las demas se recorren.
                if (GameFileRules.IsInjectionDirectory(rel) && !manifestDirs.Contains(rel))
                    extras.Add((rel, fsi.FullName, "carpeta de un cargador de mods"));
                else
                    ScanExtras(sub, rel + "/", manifestPaths, manifestDirs, extras, unknown, ct);
            }
            else if (manifestDirs.Contains(rel))
                extras.Add((rel, fsi.FullName, "archivo donde va una carpeta del juego"));
            else if (GameFileRules.IsInjectionFile(fsi.Name))
                extras.Add((rel, fsi.FullName, "archivo de un cargador de mods"));
            else if (GameFileRules.IsCode(rel, false) || HasExecBit(fsi.FullName))
                extras.Add((rel, fsi.FullName, "codigo que no esta en el manifiesto"));
            else
                unknown.Add(rel);
        }
    }

    /// <summary>Un archivo que no va tambien es codigo si fuera de Windows tiene un bit de ejecucion.</summary>
    private static bool HasExecBit(string path)
    {
        // Any one execute bit is enough. For example, mode 0644 returns false, while 0744 returns
        // true.
        if (OperatingSystem.IsWindows()) return false;
        return (File.GetUnixFileMode(path)
                & (System.IO.UnixFileMode.UserExecute | System.IO.UnixFileMode.GroupExecute
                   | System.IO.UnixFileMode.OtherExecute)) != 0;
    }

    /// <summary>
    /// Every control character becomes '?', so a crafted name cannot break or forge log lines.
    /// Names longer than 200 characters are cut to 200 and followed by "...".
    /// </summary>
    private static string Clean(string path)
    {
        string safe = new(path.Select(c => char.IsControl(c) ? '?' : c).ToArray());
        return safe.Length > 200 ? safe[..200] + "..." : safe;
    }
}
