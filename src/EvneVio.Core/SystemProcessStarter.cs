/*
 * Starts an executable directly, without the shell, in a given working directory and returns
 * without waiting for it to exit.
 */
using System.Diagnostics;

namespace EvneVio.Core;

/// <summary>Abre un programa sin esperarlo; detrás de una interfaz para las pruebas.</summary>
public interface IProcessStarter
{
    void Start(string executable, string workingDirectory);
}

public sealed class SystemProcessStarter : IProcessStarter
{
    public static readonly SystemProcessStarter Instance = new();

    public void Start(string executable, string workingDirectory)
    {
        var psi = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
        };
        // The Process handle is disposed at once, which leaves the child running. A null result
        // becomes an Io error.
        using var process = Process.Start(psi)
            ?? throw new LauncherException(FailureKind.Io,
                "No se pudo abrir el proceso.");
    }
}
