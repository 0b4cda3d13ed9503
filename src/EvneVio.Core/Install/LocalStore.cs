using System.Text.Json;

namespace EvneVio.Core.Install;

/// <summary>La versión del juego vigente.</summary>
public sealed class CurrentPointer
{
    public long Sequence { get; init; }
    public string Version { get; init; } = "";
}

/// <summary>Lo que el launcher recuerda entre arranques.</summary>
public sealed class LauncherState
{
    public long AppliedLauncherSequence { get; set; }
    /// <summary>Las secuencias más altas ya aceptadas: el servidor no puede volver atrás.</summary>
    public long HighestGameSequence { get; set; }
    public long HighestLauncherSequence { get; set; }
}

/// <summary>El puntero a la versión vigente y el estado, en JSON bajo state/.</summary>
public sealed class LocalStore(InstallLayout layout)
{
    private string CurrentFile => Path.Combine(layout.StateDir, "current.json");
    private string StateFile => Path.Combine(layout.StateDir, "state.json");

    public CurrentPointer? LoadCurrent()
    {
        var current = Load<CurrentPointer>(CurrentFile);
        return current is { Sequence: > 0 } ? current : null;
    }

    public void SaveCurrent(CurrentPointer current) => Save(CurrentFile, current);

    public LauncherState LoadState() => Load<LauncherState>(StateFile) ?? new LauncherState();

    public void SaveState(LauncherState state) => Save(StateFile, state);

    private T? Load<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Sin archivo, o ilegible: como si no hubiera nada guardado.
            return null;
        }
    }

    private void Save<T>(string path, T value)
    {
        layout.EnsureDirectory(layout.StateDir);
        FileOps.WriteAtomic(layout.Root, path, JsonSerializer.SerializeToUtf8Bytes(value));
    }
}
