/*
 * Turns downloaded bytes into Manifest and LatestPointer objects without touching the disk.
 * ParseVerified checks the size, then the signature over the raw bytes, then parses the JSON and
 * checks each field, each file entry and the path set. ParsePointer requires the pointer to name
 * exactly prefix plus sequence plus ".json". The field readers are strict about JSON kinds.
 * Failures are LauncherExceptions of kind Manifest, except rejected paths, which are UnsafePath.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

using EvneVio.Core.Security;

namespace EvneVio.Core.Manifests;

/// <summary>
/// Parser del manifiesto (contrato v1). Orden obligatorio: verificar la firma sobre los bytes
/// crudos, y recien entonces interpretar el JSON. Nada de esto toca el disco.
/// </summary>
public static partial class ManifestParser
{
    public const string Product = "galroto";
    public const string ChannelStable = "stable";
    public const string ChannelLauncher = "launcher";
    /// <summary>
    /// The limit is 16 MiB (16,777,216 bytes) and is checked before signature verification.
    /// </summary>
    public const int MaxManifestBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The limit is 4 KiB (4096 bytes).
    /// </summary>
    public const int MaxPointerBytes = 4 * 1024;
    public const int MaxFiles = 20_000;

    /// <summary>
    /// Only lowercase is accepted, exactly 64 characters, so equal hashes are always equal strings
    /// and map to a single blob name.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();

    /// <summary>
    /// A version is 1 to 40 characters of digits, letters, dot, plus or minus; for example,
    /// "1.2.0-beta+3" passes, while "1.2 beta" fails on the space.
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z.+-]{1,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    public static bool IsSha256(string s) => Sha256Regex().IsMatch(s);

    /// <summary>
    /// Parsea un manifiesto firmado. Falla si la firma no verifica, si el formato no se entiende, si
    /// el producto/canal/plataforma no son los esperados o si aparece una ruta peligrosa.
    /// </summary>
    public static Manifest ParseVerified(byte[] bytes, string signatureFile, IReadOnlyList<MinisignPublicKey> trustedKeys, string expectedChannel, string expectedPlatform)
    {
        if (bytes.Length > MaxManifestBytes)
            throw Bad("El manifiesto es demasiado grande.");

        // Verification runs before parsing, so bytes that fail it never reach the JSON parser;
        // Verify throws on failure.
        MinisignVerifier.Verify(bytes, signatureFile, trustedKeys);

        JsonDocument doc;
        try
        {
            // MaxDepth 8 leaves room for the expected shape of root object, files array and file
            // object.
            doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8, AllowTrailingCommas = false });
        }
        catch (JsonException e)
        {
            throw Bad("El manifiesto firmado no es JSON valido.", e);
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Bad("El manifiesto no es un objeto JSON.");

            // The format is read and checked before the other fields, so a newer format fails with
            // this message instead of a missing-field error.
            int format = GetInt(root, "format");
            if (format != 1)
                throw Bad($"Formato de manifiesto {format} no soportado (este launcher entiende el 1).");

            var product = GetString(root, "product");
            var channel = GetString(root, "channel");
            var platform = GetString(root, "platform");
            var version = GetString(root, "version");
            var sequence = GetLong(root, "sequence");
            var minLauncher = GetLong(root, "minLauncherSequence");
            var entry = GetString(root, "entry");

            if (product != Product)
                throw Bad("El manifiesto es de otro producto.");
            if (channel != expectedChannel)
                throw Bad($"El manifiesto es del canal '{channel}' y se esperaba '{expectedChannel}'.");
            if (platform != expectedPlatform)
                throw Bad($"El manifiesto es de '{platform}' y esta maquina es '{expectedPlatform}'.");
            if (!VersionRegex().IsMatch(version))
                throw Bad("La version del manifiesto tiene un formato invalido.");
            // The sequence must be at least 1, while minLauncherSequence may be 0.
            if (sequence <= 0)
                throw Bad("El sequence tiene que ser positivo.");
            if (minLauncher < 0)
                throw Bad("minLauncherSequence negativo.");

            if (!root.TryGetProperty("files", out var files) || files.ValueKind is not JsonValueKind.Array)
                throw Bad("El manifiesto no tiene la lista 'files'.");
            // At least one file is required, because the entry must be among them, and at most
            // MaxFiles.
            if (files.GetArrayLength() is 0 || files.GetArrayLength() > MaxFiles)
                throw Bad("Cantidad de archivos fuera de rango.");

            var list = new List<ManifestFile>(files.GetArrayLength());
            foreach (var f in files.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object)
                    throw Bad("Un archivo del manifiesto no es un objeto.");
                var path = GetString(f, "path");
                var size = GetLong(f, "size");
                var sha = GetString(f, "sha256");
                bool exec = false;
                // The exec field is optional and defaults to false; when present it must be a JSON
                // boolean, so the string "true" is rejected.
                if (f.TryGetProperty("exec", out var ex))
                {
                    if (ex.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        throw Bad("'exec' tiene que ser booleano.");
                    exec = ex.GetBoolean();
                }
                // A size of 0 is allowed; only negative sizes are rejected.
                if (size < 0)
                    throw Bad("Un archivo tiene size negativo.");
                if (!IsSha256(sha))
                    throw Bad("Un sha256 no es hex minuscula de 64 caracteres.");

                list.Add(new ManifestFile(path, size, sha, exec));
            }

            // Control de rutas del archivo entero: Windows, macOS y Linux a la vez.
            var reason = PathPolicy.ValidateSet(list.Select(x => x.Path));
            if (reason is not null)
                throw new LauncherException(FailureKind.UnsafePath, "Ruta rechazada en el manifiesto: " + reason);

            // The entry is matched to a file path by exact, case-sensitive string equality.
            var entryFile = list.FirstOrDefault(x => x.Path == entry)
                ?? throw Bad("El 'entry' no figura en la lista de archivos.");
            // The entry must be marked exec on every platform except windows-x64.
            if (platform != LauncherPlatform.WindowsX64 && !entryFile.Exec)
                throw Bad("El 'entry' no esta marcado como ejecutable.");

            return new Manifest
            {
                Format = format,
                Product = product,
                Channel = channel,
                Platform = platform,
                Version = version,
                Sequence = sequence,
                MinLauncherSequence = minLauncher,
                Entry = entry,
                Files = list,
            };
        }
    }

    public static LatestPointer ParsePointer(byte[] bytes, string expectedManifestPrefix)
    {
        if (bytes.Length > MaxPointerBytes)
            throw Bad("El puntero latest es demasiado grande.");

        try
        {
            // MaxDepth 4 is enough for the flat pointer object.
            using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Bad("El puntero latest no es un objeto.");

            long sequence = GetLong(root, "sequence");
            string manifest = GetString(root, "manifest");

            if (sequence <= 0)
                throw Bad("El puntero latest tiene un sequence invalido.");
            // El puntero debe apuntar exactamente a la ruta del contrato, no a cualquier cosa.
            string expected = $"{expectedManifestPrefix}{sequence}.json";
            // For example, the prefix "manifests/windows-x64/" with sequence 42 requires exactly
            // "manifests/windows-x64/42.json"; any other value is rejected.
            if (manifest != expected)
                throw Bad("El puntero latest apunta a una ruta que no es la del contrato.");

            return new LatestPointer(sequence, manifest);
        }
        catch (JsonException e)
        {
            // Only JSON syntax errors are wrapped here; the LauncherExceptions from the checks
            // above are not JsonExceptions and propagate unchanged.
            throw Bad("El puntero latest no es JSON valido.", e);
        }
    }

    private static string GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            throw Bad($"Falta '{name}' o no es texto.");
        // The value cannot be null because its kind was checked to be String.
        return v.GetString()!;
    }

    private static long GetLong(JsonElement el, string name)
    {
        // TryGetInt64 fails for fractions such as 2.5 and for values beyond the range of long, so
        // both are reported as not an integer.
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n))
            throw Bad($"Falta '{name}' o no es un entero.");
        return n;
    }

    private static int GetInt(JsonElement el, string name)
    {
        long n = GetLong(el, name);
        // For example, 3000000000 parses as a long but is rejected here.
        if (n is < int.MinValue or > int.MaxValue)
            throw Bad($"'{name}' fuera de rango.");
        return (int)n;
    }

    /// <summary>
    /// This returns the exception rather than throwing it, so callers write throw Bad(...) and the
    /// compiler sees that the path ends.
    /// </summary>
    private static LauncherException Bad(string message, Exception? inner = null) =>
        new(FailureKind.Manifest, message, inner);
}
