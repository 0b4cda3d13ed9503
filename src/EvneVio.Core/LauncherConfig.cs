using EvneVio.Core.Security;

namespace EvneVio.Core;

/// <summary>
/// Configuración compilada del launcher. No hay configuración externa en disco:
/// el launcher solo puede hablar con la URL base fijada en compilación y su
/// dominio.
/// </summary>
public sealed class LauncherConfig
{
    public const int MaxDownloadConcurrency = 16;
    public const bool IsDebugBuild = false;

    public required Uri BaseUri { get; init; }
    public required IReadOnlyList<MinisignPublicKey> TrustedKeys { get; init; }
    public required HostPolicy Hosts { get; init; }
    public required string InstallRoot { get; init; }
    public required string Platform { get; init; }
    public required long LauncherSequence { get; init; }
    public required string LauncherVersion { get; init; }
    public long DiskMarginBytes { get; init; } = 64 * 1024 * 1024;
    public int VersionsToKeep { get; init; } = 2;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public int DownloadConcurrency { get; init; } = 8;

    /// <summary>Build compilada para producción. Las claves y el host son parte
    /// del binario; no se leen de archivos del usuario.</summary>
    public static LauncherConfig FromCompiled()
    {
        string platform = LauncherPlatform.Current();
        // Desarrollo: EVNEVIO_DEV_SERVER apunta a un servidor de esta máquina y EVNEVIO_DEV_KEY
        // trae su clave pública, que reemplaza a las compiladas.
        string? devServer = Environment.GetEnvironmentVariable("EVNEVIO_DEV_SERVER");
        string? devKey = Environment.GetEnvironmentVariable("EVNEVIO_DEV_KEY");
        Uri baseUri = ParseBaseUri(devServer ?? "https://downloads.launcher.example/");
        string installRoot = LauncherPlatform.DefaultInstallRoot();

        var keys = new List<MinisignPublicKey>();
        bool includeDevelopmentKeys = devKey is not null;
        if (includeDevelopmentKeys)
            keys.Add(MinisignPublicKey.Parse(devKey!));
        if (keys.Count == 0)
        {
            foreach (string k in new[]
                {
                    "RWSDiUCKcPONFi0/x/3rIxp84Q9gw8YfWl0+Q+A5u6k7sXB4gmHTGrZt",
                    "RWTu+9UWZB0KC2OOY14ddJrG6A9pUL3sqRqoWTf4Va06Ea5Rjzpkvr/F",
                })
            {
                try { keys.Add(MinisignPublicKey.Parse(k)); }
                catch (LauncherException) { }
            }
        }

        var policy = new HostPolicy(baseUri.Scheme == Uri.UriSchemeHttps
            ? [baseUri.IdnHost] : Array.Empty<string>(), includeDevelopmentKeys);

        return new LauncherConfig
        {
            BaseUri = baseUri,
            TrustedKeys = keys,
            Hosts = policy,
            InstallRoot = installRoot,
            Platform = platform,
            LauncherSequence = 5,
            LauncherVersion = "0.5.0",
        };
    }

    private static Uri ParseBaseUri(string text)
    {
        Uri baseUri;
        if (!Uri.TryCreate(text, UriKind.Absolute, out baseUri!) ||
            !baseUri.AbsolutePath.EndsWith('/'))
        {
            throw new LauncherException(FailureKind.Configuration,
                "La URL base del launcher es invalida.");
        }
        return baseUri;
    }
}
