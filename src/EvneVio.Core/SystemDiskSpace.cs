namespace EvneVio.Core;

/// <summary>Bytes libres en el disco de una ruta.</summary>
public interface IDiskSpace
{
    long AvailableBytes(string path);
}

/// <summary>Volumen disponible real por raíz del sistema (DriveInfo.AvailableFreeSpace).
/// Está detrás de una interfaz para que las pruebas simulen disco insuficiente.</summary>
public sealed class SystemDiskSpace : IDiskSpace
{
    public static readonly SystemDiskSpace Instance = new();

    public long AvailableBytes(string path)
    {
        // La raíz del disco como clave del DriveInfo real. En Linux/macOS no
        // puede ser '/' fija: con /home en otro disco mediría el incorrecto.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(root)) return long.MaxValue;
        var drive = new DriveInfo(OperatingSystem.IsWindows() ? root : Path.GetFullPath(path));
        return drive.AvailableFreeSpace;
    }
}
