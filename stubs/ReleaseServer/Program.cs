/*
 * STAND-IN for the launcher's download server, which can't be had here. It publishes a folder as
 * a signed game or launcher release in the repository layout the launcher reads (latest pointer,
 * manifest with a minisign signature, content-addressed blobs), signed with a key of its own, and
 * serves that store over HTTP on 127.0.0.1.
 *
 *   keygen  <keydir>
 *   publish <store> <keydir> <folder> <channel: stable|launcher> <platform> <version> <sequence> <entry>
 *   serve   <store> <keydir> <port>
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace EvneVio.Stubs;

public static class ReleaseServer
{
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "keygen" when args.Length == 2:
                Console.WriteLine(Keygen(args[1]));
                return 0;
            case "publish" when args.Length == 9:
                Publish(args[1], args[2], args[3], args[4], args[5], args[6], long.Parse(args[7]), args[8]);
                return 0;
            case "serve" when args.Length == 4:
                using (var server = Serve(args[1], int.Parse(args[3])))
                {
                    Console.WriteLine($"export EVNEVIO_DEV_SERVER={server.Prefix}");
                    Console.WriteLine($"export EVNEVIO_DEV_KEY={PublicKey(args[2])}");
                    Thread.Sleep(Timeout.Infinite);
                }
                return 0;
            default:
                Console.Error.WriteLine("uso: keygen <keydir> | publish <store> <keydir> <folder> <channel> <platform> <version> <sequence> <entry> | serve <store> <keydir> <port>");
                return 2;
        }
    }

    /// <summary>Crea una clave Ed25519 (seed y key id en stub.key) y devuelve la pública en formato minisign.</summary>
    public static string Keygen(string keyDir)
    {
        Directory.CreateDirectory(keyDir);
        var secret = RandomNumberGenerator.GetBytes(8 + Ed25519.SecretKeySize);
        File.WriteAllText(Path.Combine(keyDir, "stub.key"), Convert.ToBase64String(secret));
        return PublicKey(keyDir);
    }

    public static string PublicKey(string keyDir)
    {
        var secret = Secret(keyDir);
        var pk = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(secret, 8, pk, 0);
        return Convert.ToBase64String([(byte)'E', (byte)'d', .. secret.AsSpan(0, 8), .. pk]);
    }

    /// <summary>Publica folder como la entrega sequence del canal y mueve el puntero latest a ella.</summary>
    public static void Publish(string store, string keyDir, string folder, string channel, string platform,
        string version, long sequence, string entry)
    {
        var files = new List<object>();
        Directory.CreateDirectory(Path.Combine(store, "blobs"));
        foreach (var full in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(folder, full).Replace(Path.DirectorySeparatorChar, '/');
            var bytes = File.ReadAllBytes(full);
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            File.WriteAllBytes(Path.Combine(store, "blobs", sha), bytes);
            bool exec = path == entry || (!OperatingSystem.IsWindows()
                && (File.GetUnixFileMode(full) & UnixFileMode.UserExecute) != 0);
            files.Add(new { path, size = bytes.Length, sha256 = sha, exec });
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, product = "galroto", channel, platform, version, sequence,
            minLauncherSequence = 0, entry, files,
        });
        var root = channel == "launcher" ? "launcher/" : "";
        var manifestPath = $"{root}manifests/{platform}/{sequence}.json";
        Write(store, manifestPath, manifest);
        Write(store, manifestPath + ".minisig", Encoding.UTF8.GetBytes(Sign(keyDir, manifest, $"{sequence}.json")));
        Write(store, $"{root}latest/{platform}.json",
            JsonSerializer.SerializeToUtf8Bytes(new { sequence, manifest = manifestPath }));
    }

    /// <summary>Firma minisign con prehash BLAKE2b-512 ("ED") y la firma global del comentario.</summary>
    public static string Sign(string keyDir, byte[] message, string fileName)
    {
        var secret = Secret(keyDir);
        var digest = new Blake2bDigest(512);
        digest.BlockUpdate(message, 0, message.Length);
        var hash = new byte[64];
        digest.DoFinal(hash, 0);
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(secret, 8, hash, 0, hash.Length, sig, 0);
        var comment = $"timestamp:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\tfile:{fileName}\thashed";
        byte[] both = [.. sig, .. Encoding.UTF8.GetBytes(comment)];
        var global = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(secret, 8, both, 0, both.Length, global, 0);
        return "untrusted comment: signature from the evnevio stub key\n"
            + Convert.ToBase64String([(byte)'E', (byte)'D', .. secret.AsSpan(0, 8), .. sig]) + "\n"
            + "trusted comment: " + comment + "\n" + Convert.ToBase64String(global) + "\n";
    }

    /// <summary>Sirve la carpeta store por HTTP en 127.0.0.1:port (0 elige un puerto libre) hasta Dispose.</summary>
    public static Server Serve(string store, int port)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new Server(Path.GetFullPath(store), $"http://127.0.0.1:{port}/");
    }

    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Prefix { get; }

        internal Server(string store, string prefix)
        {
            Prefix = prefix;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                    var file = Path.GetFullPath(Path.Combine(store, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
                    using var response = context.Response;
                    if (context.Request.HttpMethod != "GET" || !file.StartsWith(store + Path.DirectorySeparatorChar) || !File.Exists(file))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var bytes = await File.ReadAllBytesAsync(file);
                    response.ContentLength64 = bytes.Length;
                    try { await response.OutputStream.WriteAsync(bytes); }
                    catch (HttpListenerException) { }
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private static void Write(string store, string relative, byte[] bytes)
    {
        var path = Path.Combine(store, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private static byte[] Secret(string keyDir) =>
        Convert.FromBase64String(File.ReadAllText(Path.Combine(keyDir, "stub.key")));
}
