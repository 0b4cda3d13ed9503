namespace EvneVio.Core;

/// <summary>La fase de la actualización que se está mostrando.</summary>
public enum UpdatePhase { Checking, Downloading, Assembling, Applying, Verifying, Done }

/// <summary>Progreso público: los internos (blobs, entradas del zip) no se exponen.
/// <see cref="Done"/> y <see cref="Total"/> tienen como unidad bytes o archivos
/// según la fase; cuando <see cref="Total"/> es 0 el progreso es indeterminado.</summary>
public sealed record UpdateProgress(
    UpdatePhase Phase, long Done, long Total, string Message)
{
    /// <summary>Fracción 0..1; 0 cuando el total es desconocido o no hay avance.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0.0, 1.0) : 0.0;
}
