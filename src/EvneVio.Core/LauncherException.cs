namespace EvneVio.Core;

/// <summary>Qué salió mal, para decidir el texto y si se puede reintentar.</summary>
public enum FailureKind
{
    Network, Busy, Io, Configuration, Manifest, UnsafePath, UnsafeHost, NotFound, Integrity,
    DiskSpace, LauncherTooOld, RepairFailed, Symlink, BadMarker, Downgrade, DigestMismatch,
    Forbidden, EmptyAfterSanitize, NoVersionPublished, VersionLinked,
}

/// <summary>
/// Error del launcher como excepción: un fallo aborta con un mensaje claro.
/// </summary>
public sealed class LauncherException(FailureKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public FailureKind Kind { get; } = kind;

    public bool IsRetryable => Kind is FailureKind.Network or FailureKind.Busy;
}
