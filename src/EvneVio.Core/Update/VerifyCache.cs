using System.Text.Json;
using EvneVio.Core.Install;

namespace EvneVio.Core.Update;

public sealed class VerifyCacheEntry
{
    public long Size { get; init; }
    public long MtimeTicks { get; init; }
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Lo que la última verificación dio por bueno (tamaño, fecha y huella) para no volver a hashear
/// los archivos que no son código.
/// </summary>
public sealed class VerifyCache
{
    public long Sequence { get; init; }
    public Dictionary<string, VerifyCacheEntry> Files { get; init; } = new(StringComparer.Ordinal);

    private static string PathIn(InstallLayout layout) => Path.Combine(layout.StateDir, "verify-cache.json");

    /// <summary>La cache de esa secuencia; vacía si no hay, no se lee o es de otra.</summary>
    public static VerifyCache Load(InstallLayout layout, long sequence)
    {
        try
        {
            var cache = JsonSerializer.Deserialize<VerifyCache>(File.ReadAllBytes(PathIn(layout)));
            if (cache is not null && cache.Sequence == sequence)
                return cache;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new VerifyCache { Sequence = sequence };
    }

    public void TrySave(InstallLayout layout)
    {
        try
        {
            layout.EnsureDirectory(layout.StateDir);
            FileOps.WriteAtomic(layout.Root, PathIn(layout), JsonSerializer.SerializeToUtf8Bytes(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or LauncherException)
        {
            // La cache es solo un atajo: si no se guarda, la próxima vez se hashea todo.
        }
    }
}
