namespace EvneVio.Core;

/// <summary>
/// Error del launcher como excepción: un fallo aborta con un mensaje claro.
/// </summary>
public sealed class LauncherException(FailureKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public FailureKind Kind { get; } = kind;

    public bool IsRetryable => Kind is FailureKind.Network or FailureKind.Busy;
}
