namespace EvneVio.Core.Security;

/// <summary>
/// Con quién puede hablar el launcher: HTTPS a los hosts compilados y, con las claves de
/// desarrollo, además un servidor de esta máquina (loopback), también por HTTP.
/// </summary>
public sealed class HostPolicy(IReadOnlyCollection<string> hosts, bool allowLoopback)
{
    public void EnsureAllowed(Uri uri)
    {
        bool web = uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;
        if (uri.UserInfo.Length == 0 && web && allowLoopback && uri.IsLoopback)
            return;
        if (uri.UserInfo.Length == 0 && uri.Scheme == Uri.UriSchemeHttps
            && hosts.Contains(uri.IdnHost, StringComparer.OrdinalIgnoreCase))
            return;
        throw new LauncherException(FailureKind.UnsafeHost, $"El launcher no habla con {uri.Scheme}://{uri.Host}.");
    }
}
