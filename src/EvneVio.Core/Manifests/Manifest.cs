/*
 * Immutable result types for update descriptions: a Manifest carries metadata and, for each file,
 * its relative path, size, lowercase SHA-256 and exec flag, while LatestPointer holds the sequence
 * and path of the current manifest.
 */
namespace EvneVio.Core.Manifests;

public sealed record ManifestFile(string Path, long Size, string Sha256, bool Exec);

/// <summary>
/// Manifiesto verificado: ya paso la firma, el formato y la validacion de rutas. Todo lo que viene
/// de aca es confiable para el resto del pipeline.
/// </summary>
public sealed class Manifest
{
    public required int Format { get; init; }
    public required string Product { get; init; }
    public required string Channel { get; init; }
    public required string Platform { get; init; }
    public required string Version { get; init; }
    public required long Sequence { get; init; }
    public required long MinLauncherSequence { get; init; }
    public required string Entry { get; init; }
    public required IReadOnlyList<ManifestFile> Files { get; init; }

    /// <summary>
    /// First throws if no file matches Entry; the parser rejects any manifest whose entry is not
    /// listed.
    /// </summary>
    public ManifestFile EntryFile => Files.First(f => f.Path == Entry);

    /// <summary>
    /// The constructor is internal, so code outside this assembly cannot create a Manifest.
    /// </summary>
    internal Manifest()
    {
    }
}

/// <summary>Puntero latest.json: apunta a qué manifiesto inmutable está vigente.</summary>
public sealed record LatestPointer(long Sequence, string ManifestPath);
