/*
 * File work on installed content: hashing, exact-match checks, hard links with a copy fallback,
 * atomic writes, and deletes and replacements that never leave the installation.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using EvneVio.Core.Security;

namespace EvneVio.Core.Install;

public static class FileOps
{
    /// <summary>Crea un archivo nuevo (falla si existe) con el modo de archivo o de ejecutable.</summary>
    public static FileStream CreateNew(string path, bool exec)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
            Options = FileOptions.Asynchronous,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = FileModes.For(exec);
        return new FileStream(path, options);
    }

    /// <summary>SHA-256 del archivo en hex minúscula.</summary>
    public static string Sha256OfFile(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 16];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Si es un archivo regular, sin enlace, del tamaño y la huella dados.</summary>
    public static bool MatchesExactly(string path, long size, string sha256, CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.LinkTarget is null && info.Length == size && Sha256OfFile(path, ct) == sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static void SetMode(string path, bool exec)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, FileModes.For(exec));
    }

    /// <summary>Deja en target el contenido de source: por hardlink si se puede, si no copiando.</summary>
    public static void LinkOrCopy(string source, string target, bool exec, bool overwrite = false)
    {
        if (overwrite && File.Exists(target))
            File.Delete(target);
        if (!TryHardLink(source, target))
            File.Copy(source, target, overwrite: false);
        SetMode(target, exec);
    }

    /// <summary>Escribe a un temporal al lado y lo mueve encima: nunca queda un archivo a medias.</summary>
    public static void WriteAtomic(string root, string path, byte[] bytes)
    {
        PathPolicy.EnsureNoLinks(root, path);
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Borra un archivo, un enlace (no lo que apunta) o una carpeta entera dentro de la raíz.</summary>
    public static void DeleteOwnedTree(InstallLayout layout, string path)
    {
        PathPolicy.EnsureContained(layout.Root, path);
        var info = new FileInfo(path);
        if (info.LinkTarget is not null || info.Exists)
            info.Delete();
        else if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }

    public static void DeleteInsideVersion(InstallLayout layout, string versionDir, string full)
    {
        PathPolicy.EnsureContained(versionDir, full);
        DeleteOwnedTree(layout, full);
    }

    /// <summary>
    /// Copia source a un temporal .urgrepair junto al destino, controla el tamaño y lo mueve encima
    /// de lo que haya (una carpeta en su lugar se borra antes).
    /// </summary>
    public static void ReplaceInsideVersion(InstallLayout layout, string versionDir, string full, string source, bool exec, long size)
    {
        PathPolicy.EnsureContained(versionDir, full);
        layout.EnsureDirectory(Path.GetDirectoryName(full));
        var tmp = full + ".urgrepair";
        DeleteOwnedTree(layout, tmp);
        File.Copy(source, tmp);
        SetMode(tmp, exec);
        if (new FileInfo(tmp).Length != size)
        {
            File.Delete(tmp);
            throw new LauncherException(FailureKind.Integrity, "La copia para reparar no tiene el tamano esperado.");
        }
        var info = new FileInfo(full);
        if (info.LinkTarget is null && Directory.Exists(full))
            DeleteOwnedTree(layout, full);
        File.Move(tmp, full, overwrite: true);
    }

    private static bool TryHardLink(string source, string target)
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? CreateHardLink(target, source, IntPtr.Zero)
                : link(source, target) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    [DllImport("kernel32", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);
}
