/*
 * Classifies game-relative paths, separated by '/', as code or as mod-loader injection, using
 * fixed name sets that compare case-insensitively. IsCode looks at the exec flag, the file name
 * and macOS bundle folders; the injection checks look at a directory's last segment and how deep
 * it is, or at a bare file name.
 */
using EvneVio.Core.Manifests;
using EvneVio.Core.Security;

namespace EvneVio.Core.Update;

/// <summary>
/// Reglas sobre archivos del juego: que es codigo y que es inyeccion de mods.
/// </summary>
public static class GameFileRules
{
    /// <summary>
    /// Matched case-insensitively at the end of the file name, so "App.exe.config" counts through
    /// ".config".
    /// </summary>
    private static readonly string[] CodeExtensions = [".exe", ".dll", ".so", ".dylib", ".config"];

    /// <summary>
    /// Carpetas de cargadores de mods, a cualquier nivel.
    /// </summary>
    private static readonly HashSet<string> InjectionDirsAnywhere = new(StringComparer.OrdinalIgnoreCase)
    {
        "BepInEx",
        "MelonLoader",
        "doorstop_libs",
    };
    private static readonly HashSet<string> InjectionDirsAtRoot = new(StringComparer.OrdinalIgnoreCase)
    {
        "Mods",           // MelonLoader pone sus Mods a nivel del juego
        "Plugins",
        "UserLibs",
        "UserData",
    };

    private static readonly HashSet<string> InjectionFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "doorstop_config.ini",
        ".doorstop_version",
        "run_bepinex.sh",
    };

    /// <summary>
    /// Si el archivo es codigo: ejecutable, biblioteca, configuracion o metadatos.
    /// </summary>
    public static bool IsCode(string relativePath, bool exec)
    {
        // An executable flag alone is enough, whatever the name.
        if (exec)
        {
            return true;
        }
        // Takes the last segment; a path without '/' is its own file name.
        var fileName = relativePath.Split('/')[^1];

        foreach (var extension in CodeExtensions)
        {
            if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // Catches versioned shared libraries such as "libfoo.so.1", which the ".so" suffix check
        // misses.
        if (fileName.Contains(".so.", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (fileName.Equals("global-metadata.dat", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("config", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // macOS: los binarios viven dentro de Contents/MacOS y Contents/Frameworks.
        var segments = relativePath.Split('/');
        // Needs at least one segment after the matched pair, so "Game.app/Contents/MacOS/Game"
        // matches (i = 1, 1 + 2 < 4) but "Contents/MacOS" alone does not.
        for (var i = 0; i + 2 < segments.Length; i++)
        {
            if (segments[i].Equals("Contents", StringComparison.OrdinalIgnoreCase)
                && (segments[i + 1].Equals("MacOS", StringComparison.OrdinalIgnoreCase)
                    || segments[i + 1].Equals("Frameworks", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// La carpeta es inyeccion si es de un cargador de mods (BepInEx, MelonLoader...). Las de
    /// nombre generico (Mods, Plugins...) solo cuentan en la raiz del juego.
    /// </summary>
    public static bool IsInjectionDirectory(string relativePath)
    {
        // With no '/', LastIndexOf gives -1, so the slice starts at 0 and takes the whole path.
        var name = relativePath[(relativePath.LastIndexOf('/') + 1)..];
        // "BepInEx" and "x/BepInEx" both match; "Mods" matches, but "Game/Mods" does not, because
        // root-only names require a path with no '/'.
        return InjectionDirsAnywhere.Contains(name)
            || (!relativePath.Contains('/') && InjectionDirsAtRoot.Contains(name));
    }

    /// <summary>Archivos sueltos de un cargador de mods.</summary>
    public static bool IsInjectionFile(string name) => InjectionFiles.Contains(name);

}
