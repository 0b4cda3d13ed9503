/*
 * Fetches resources from a single configured download server with plain GET requests and accepts
 * only 200 responses, with no redirects, decompression or cookies. The static helpers build the
 * server-relative paths. GetSmallAsync and DownloadBlobAsync both start with SendAsync, which
 * checks each resolved URI against the host list and turns status codes into LauncherException
 * kinds. Each network phase gets its own timeout source linked to the caller's token. Transport
 * errors are rewrapped as Network failures only when the caller did not cancel. A blob streams
 * into a ".part" file, and that file is checked for size and SHA-256 before it is moved into
 * place.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using EvneVio.Core.Install;
using EvneVio.Core.Manifests;
using EvneVio.Core.Security;

namespace EvneVio.Core.Net;

/// <summary>
/// El cliente HTTP del launcher, con URL base fija y validada. No sigue redirects, no decodifica
/// nada (el contenido se verifica byte a byte por su hash), no manda cookies y valida el tamano
/// durante la propia descarga y el hash de cada archivo bajado antes de aceptarlo.
/// </summary>
public sealed class RemoteRepository : IDisposable
{
    /// <summary>
    /// Supplies the base URI, the host allow-list, the launcher version and the per-request timeout
    /// used by every method below.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// The constructor sets this to true, so Dispose releases the client, and the client also
    /// disposes the handler because of disposeHandler: true.
    /// </summary>
    private readonly bool _ownsClient;

    public RemoteRepository(LauncherConfig config, HttpMessageHandler? handler = null)
    {
        _config = config;
        // A disallowed base host fails at construction, before any request is made; SendAsync
        // checks every resolved request URI again.
        config.Hosts.EnsureAllowed(config.BaseUri);

        if (handler is null)
        {
            // With redirects off, a 3xx reaches SendAsync and is rejected there; with
            // decompression off, the bytes hashed are the bytes sent.
            handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
                UseProxy = true,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                MaxConnectionsPerServer = 18,
            };
        }

        // The client-level timeout is infinite because every phase uses its own linked token from
        // TimeoutToken; a client-wide limit would cap a long blob download as a whole.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvneVio/" + config.LauncherVersion);
        _ownsClient = true;
    }

    // Rutas relativas en el servidor (el contrato de repositorio)---------------------------------------
    public static string GamePrefix(string platform) => "manifests/" + CheckPlatform(platform) + "/";

    /// <summary>
    /// For a platform p that passes CheckPlatform, the result is "launcher/manifests/" + p + "/",
    /// the same prefix ParsePointer compares a pointer against.
    /// </summary>
    public static string LauncherPrefix(string platform) => "launcher/manifests/" + CheckPlatform(platform) + "/";

    public static string GameLatest(string platform) => "latest/" + CheckPlatform(platform) + ".json";

    public static string LauncherLatest(string platform) => "launcher/latest/" + CheckPlatform(platform) + ".json";

    public static string Blob(string sha256)
    {
        // Requiring exactly 64 lowercase hex characters keeps the hash from adding slashes, dots
        // or other path pieces to the URL.
        if (!ManifestParser.IsSha256(sha256))
            throw new LauncherException(FailureKind.Manifest, "Huella invalida.");
        return "blobs/" + sha256;
    }

    private static string CheckPlatform(string platform)
    {
        // Every path helper passes through this check, so an unknown platform fails as a
        // Configuration error before any URL is built.
        if (!LauncherPlatform.IsKnown(platform))
            throw new LauncherException(FailureKind.Configuration, "Plataforma desconocida.");
        return platform;
    }

    /// <summary>Baja un recurso chico (punteros, manifiestos, firmas) con un tope de bytes.</summary>
    public async Task<byte[]> GetSmallAsync(string relative, int maxBytes, CancellationToken ct)
    {
        // Only the headers have been read at this point, so a declared length over the cap is
        // rejected without reading the body.
        using var response = await SendAsync(relative, ct).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength is long length && length > maxBytes)
            throw new LauncherException(FailureKind.Manifest, relative + " es mas grande de lo permitido.");

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buffer = new byte[8192];
            // A single timeout covers the whole body read here, not each chunk separately.
            using (TimeoutToken(ct, out var linked))
            {
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(), linked).ConfigureAwait(false)) > 0)
                {
                    // The cap is checked before the write, so the buffer never exceeds maxBytes;
                    // for example, with maxBytes 4096 and 4000 bytes held, a 200-byte read gives
                    // 4200 and throws. This check also catches a missing or understated
                    // Content-Length.
                    if (ms.Length + read > maxBytes)
                        throw new LauncherException(FailureKind.Manifest, relative + " es mas grande de lo permitido.");
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
        catch (Exception e) when (IsNetwork(e, ct))
        {
            // Only transport failures and timeouts become Network; the size LauncherException and
            // a cancellation by the caller pass through unchanged.
            throw new LauncherException(FailureKind.Network, "Se corto la conexion con el servidor de descargas.", e);
        }
    }

    /// <summary>
    /// Baja un blob a un archivo ".part" junto al destino, controla tamano y huella, y recien
    /// entonces lo mueve al destino final.
    /// </summary>
    public async Task DownloadBlobAsync(string sha256, long size, string root, string destination, Action<long>? onBytes, CancellationToken ct)
    {
        // The hash is validated and the blob path built before anything touches the disk.
        string relative = Blob(sha256);
        string part = destination + ".part";
        // The temporary path must stay under root and must not pass through links, the same rules
        // as for a final file.
        PathPolicy.EnsureContained(root, part);
        PathPolicy.EnsureNoLinks(root, part);
        // Any leftover from an earlier attempt is removed, so each attempt starts writing a fresh
        // file.
        if (File.Exists(part))
            File.Delete(part);

        try
        {
            using var response = await SendAsync(relative, ct).ConfigureAwait(false);
            // Any Content-Encoding is refused, because the bytes are hashed exactly as received
            // and nothing decodes them.
            if (response.Content.Headers.ContentEncoding.Count > 0)
                throw new LauncherException(FailureKind.Integrity, "El servidor mando un archivo comprimido; se esperaba el contenido exacto.");
            // A declared length must equal the manifest size; a response with no Content-Length is
            // allowed and is measured while streaming.
            if (response.Content.Headers.ContentLength is long length && length != size)
                throw new LauncherException(FailureKind.Integrity, "El tamano del archivo en el servidor no coincide con el manifiesto.");

            long total = 0;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = FileOps.CreateNew(part, false);
                var buffer = new byte[65536];
                using (var timeout = TimeoutToken(ct, out var linked))
                {
                    while (true)
                    {
                        int read = await stream.ReadAsync(buffer.AsMemory(), linked).ConfigureAwait(false);
                        if (read == 0)
                            break;
                        // This is checked before the write, so the file never grows past the
                        // manifest size.
                        if (total + read > size)
                            throw new LauncherException(FailureKind.Integrity, "El servidor mando mas bytes que los del manifiesto.");
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        total += read;
                        // The callback receives each chunk's byte count, not a running total, so
                        // the callback must add them up.
                        onBytes?.Invoke(read);
                        // Pushing the deadline back after every chunk turns the timeout into an
                        // idle limit: a slow but steady download continues, while a stalled one is
                        // cut.
                        timeout.CancelAfter(_config.RequestTimeout);
                    }
                    // Flush(true) forces the data to disk before the file is hashed and moved.
                    file.Flush(true);
                }
            }
            catch (Exception e) when (IsNetwork(e, ct))
            {
                throw new LauncherException(FailureKind.Network, "Se corto la descarga a mitad. Se puede reintentar.", e);
            }

            // A stream that ends early, say after 900 of 1000 bytes, finishes with a read of 0
            // rather than an exception, so completeness is checked here and reported as retriable.
            if (total != size)
                throw new LauncherException(FailureKind.Network, "La descarga llego incompleta. Se puede reintentar.");

            // The two hashes are compared as raw bytes in constant time; FromHexString accepts
            // either letter case, so the casing of the computed hex string does not matter.
            var actual = Convert.FromHexString(FileOps.Sha256OfFile(part, ct));
            var expected = Convert.FromHexString(sha256);
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                throw new LauncherException(FailureKind.Integrity, "Un archivo bajado no coincide con su huella (" + sha256.Substring(0, 12) + "...). Se cancela la actualizacion; avisale a Tomas.");

            // With overwrite set to false, an existing destination makes the move throw instead of
            // being replaced.
            File.Move(part, destination, overwrite: false);
        }
        finally
        {
            // This runs on every exit; after a successful move the part file is gone, so only
            // failed attempts leave something to delete.
            if (File.Exists(part))
            {
                try
                {
                    File.Delete(part);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private async Task<HttpResponseMessage> SendAsync(string relative, CancellationToken ct)
    {
        // Relative paths resolve against BaseUri by standard URI rules, so the resulting URI is
        // checked against the host list again.
        var uri = new Uri(_config.BaseUri, relative);
        _config.Hosts.EnsureAllowed(uri);

        HttpResponseMessage response;
        try
        {
            // This timeout covers only connecting and reading headers; it is disposed once the
            // headers arrive, and the body reads create their own timeouts.
            using (TimeoutToken(ct, out var linked))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // ResponseHeadersRead returns before the body is buffered, so callers can stream
                // the body and cap it.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (IsNetwork(e, ct))
        {
            throw new LauncherException(FailureKind.Network, "No se pudo conectar con el servidor de descargas.", e);
        }

        // Only exactly 200 is accepted; for example, a 204 or 206 falls through to the generic
        // Network failure.
        if (response.StatusCode == HttpStatusCode.OK)
            return response;

        int status = (int)response.StatusCode;
        // The response is disposed here because the caller never receives it.
        response.Dispose();
        if (status == 404)
            throw new LauncherException(FailureKind.NotFound, "El servidor no tiene " + relative + " (404).");
        // A 3xx can arrive because the handler does not follow redirects; it is reported as a host
        // problem rather than followed.
        if (status is >= 300 and < 400)
            throw new LauncherException(FailureKind.UnsafeHost, "El servidor pidio una redireccion; el launcher no la sigue.");
        throw new LauncherException(FailureKind.Network, $"El servidor de descargas respondio {status}.");
    }

    /// <summary>
    /// The caller must dispose the returned source; the linked token is cancelled by either the
    /// caller's token or the timeout.
    /// </summary>
    private CancellationTokenSource TimeoutToken(CancellationToken ct, out CancellationToken linked)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(_config.RequestTimeout);
        linked = source.Token;
        return source;
    }

    /// <summary>
    /// A TaskCanceledException that reaches the wrapping comes from the timeout, since the last
    /// check excludes a cancellation by the caller, which is rethrown as is.
    /// </summary>
    private static bool IsNetwork(Exception e, CancellationToken ct) =>
        e is HttpRequestException or IOException or TaskCanceledException
        && e is not LauncherException
        && !ct.IsCancellationRequested;

    public void Dispose()
    {
        // Disposing the client also disposes the handler, including one that was passed to the
        // constructor.
        if (_ownsClient)
            _http.Dispose();
    }
}
