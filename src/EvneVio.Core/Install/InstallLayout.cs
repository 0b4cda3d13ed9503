using EvneVio.Core.Security;

namespace EvneVio.Core.Install;

/// <summary>
/// Dónde vive cada cosa dentro de la carpeta de instalación: el launcher, las versiones del juego,
/// el staging, los manifiestos guardados y el estado. Todas las rutas son completas.
/// </summary>
public sealed class InstallLayout(string root)
{
    public string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    public string LauncherDir => Path.Combine(Root, "launcher");
    public string VersionsDir => Path.Combine(Root, "versions");
    public string StagingBlobsDir => Path.Combine(Root, "staging", "blobs");
    public string StateDir => Path.Combine(Root, "state");
    public string LockFile => Path.Combine(Root, "launcher.lock");

    public string VersionDir(long sequence) => Path.Combine(VersionsDir, sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string BuildDir(long sequence) => Path.Combine(Root, "staging", "build", sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string StagedBlob(string sha256) => Path.Combine(StagingBlobsDir, sha256 + ".blob");
    public string StoredManifest(string channel, long sequence) => Path.Combine(Root, "manifests", channel, $"{sequence}.json");
    public string StoredSignature(string channel, long sequence) => StoredManifest(channel, sequence) + ".minisig";

    /// <summary>Crea la raíz y las carpetas fijas.</summary>
    public void EnsureCreated()
    {
        CreateDirectory(Root);
        foreach (var dir in new[] { VersionsDir, StagingBlobsDir, StateDir })
            EnsureDirectory(dir);
    }

    /// <summary>Crea una carpeta dentro de la raíz, sin pasar por enlaces.</summary>
    public void EnsureDirectory(string? dir)
    {
        if (dir is null)
            return;
        PathPolicy.EnsureNoLinks(Root, dir);
        CreateDirectory(dir);
    }

    private static void CreateDirectory(string dir)
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(dir);
        else
            Directory.CreateDirectory(dir, FileModes.Directory);
    }
}
