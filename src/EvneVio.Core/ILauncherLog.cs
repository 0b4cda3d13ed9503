using System.Globalization;

namespace EvneVio.Core;

/// <summary>La bitácora del launcher.</summary>
public interface ILauncherLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

/// <summary>Implementación silenciosa de la bitácora.</summary>
public sealed class NullLog : ILauncherLog
{
    public static readonly NullLog Instance = new();

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
}

/// <summary>Bitácora en archivo UTF-8 con rotación simple: al superar 1 MiB el
/// archivo pasa a un respaldo .1. La escritura falla en silencio: la bitácora no
/// interrumpe la actualización.</summary>
public sealed class FileLog(string path) : ILauncherLog
{
    private readonly object _gate = new();
    private const long MaxBytes = 1_048_576;

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                var line = $"{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(path, line);
            }
            catch (IOException)
            {
                // La bitácora no debe impedir la actualización.
            }
            catch (UnauthorizedAccessException)
            {
                // Ídem.
            }
        }
    }
}
