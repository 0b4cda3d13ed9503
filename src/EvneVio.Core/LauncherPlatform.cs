namespace EvneVio.Core;

/// <summary>
/// Plataforma de destino. Debe coincidir exactamente con el campo platform del
/// manifest: un paquete windows-x64 jamás corre en otro OS.
/// </summary>
public static class LauncherPlatform
{
    public const string WindowsX64 = "windows-x64";
    public const string LinuxX64 = "linux-x64";
    public const string MacosUniversal = "macos-universal";

    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        [WindowsX64, LinuxX64, MacosUniversal];

    public static bool IsKnown(string platform) => All.Contains(platform, StringComparer.Ordinal);

    /// <summary>Plataforma en ejecución. Usa nombres conceptuales del SO y la arquitectura.</summary>
    public static string Current()
    {
        if (OperatingSystem.IsMacOS())
        {
            // RuntimeInformation puede reportar x64 en Apple Silicon bajo Rosetta.
            return MacosUniversal;
        }

        if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
            != System.Runtime.InteropServices.Architecture.X64)
        {
            throw new LauncherException(FailureKind.Configuration,
                $"Arquitectura no soportada: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}. El juego sale para x64.");
        }

        if (OperatingSystem.IsWindows())
            return WindowsX64;
        if (OperatingSystem.IsLinux())
            return LinuxX64;

        throw new LauncherException(FailureKind.Configuration,
            "Sistema operativo no soportado.");
    }

    /// <summary>
    /// Directorio de instalación por defecto propiedad del usuario:
    /// Windows %LOCALAPPDATA%\Galroto, Linux ~/.local/share/Galroto,
    /// macOS ~/Library/Application Support/Galroto.
    /// </summary>
    public static string DefaultInstallRoot()
    {
        string? baseDir;
        if (OperatingSystem.IsWindows())
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        else if (OperatingSystem.IsMacOS())
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support");
        else
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");

        if (string.IsNullOrEmpty(baseDir) || !Path.IsPathFullyQualified(baseDir))
            throw new LauncherException(FailureKind.Configuration,
                "No se pudo ubicar la carpeta de datos del usuario.");

        return Path.Combine(baseDir, "Galroto");
    }
}
