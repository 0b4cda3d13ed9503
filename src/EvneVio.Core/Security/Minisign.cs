/*
 * Minisign public keys and signature checks. A key is base64 of "Ed", an 8-byte key id and a
 * 32-byte Ed25519 key. A signature file has four lines: an untrusted comment, base64 of the
 * algorithm ("Ed" over the bytes, "ED" over their BLAKE2b-512), the key id and the 64-byte
 * signature, then the trusted comment and a global signature over signature plus comment.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace EvneVio.Core.Security;

/// <summary>Clave pública minisign de confianza.</summary>
public sealed class MinisignPublicKey
{
    internal byte[] KeyId { get; }
    internal byte[] Key { get; }

    private MinisignPublicKey(byte[] keyId, byte[] key)
    {
        KeyId = keyId;
        Key = key;
    }

    /// <summary>La línea base64 de la clave, o el archivo .pub entero (se toma su última línea).</summary>
    public static MinisignPublicKey Parse(string text)
    {
        var line = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
        byte[] raw;
        try { raw = Convert.FromBase64String(line); }
        catch (FormatException) { raw = []; }
        if (raw.Length != 42 || raw[0] != 'E' || raw[1] != 'd')
            throw new LauncherException(FailureKind.Configuration, "Clave publica minisign invalida.");
        return new MinisignPublicKey(raw[2..10], raw[10..]);
    }
}

/// <summary>Verifica una firma minisign contra las claves de confianza; lanza si no verifica.</summary>
public static class MinisignVerifier
{
    private const string TrustedPrefix = "trusted comment: ";

    public static void Verify(byte[] message, string signatureFile, IReadOnlyList<MinisignPublicKey> trustedKeys)
    {
        var lines = signatureFile.Replace("\r", "").Split('\n');
        if (lines.Length < 4 || !lines[0].StartsWith("untrusted comment:", StringComparison.Ordinal)
            || !lines[2].StartsWith(TrustedPrefix, StringComparison.Ordinal))
            throw Bad("La firma no tiene el formato de minisign.");
        byte[] sig = Base64(lines[1], 74);
        byte[] global = Base64(lines[3], 64);
        bool prehashed = sig[0] == 'E' && sig[1] == 'D';
        if (sig[0] != 'E' || !(prehashed || sig[1] == 'd'))
            throw Bad("Algoritmo de firma desconocido.");

        var key = trustedKeys.FirstOrDefault(k => k.KeyId.AsSpan().SequenceEqual(sig.AsSpan(2, 8)))
            ?? throw Bad("La firma es de una clave que no es de confianza.");
        byte[] signed = prehashed ? Blake2b512(message) : message;
        if (!Ed25519.Verify(sig, 10, key.Key, 0, signed, 0, signed.Length))
            throw Bad("La firma del manifiesto no verifica.");

        // La firma global cubre la firma y el comentario de confianza.
        byte[] comment = Encoding.UTF8.GetBytes(lines[2][TrustedPrefix.Length..]);
        byte[] both = [.. sig.AsSpan(10, 64), .. comment];
        if (!Ed25519.Verify(global, 0, key.Key, 0, both, 0, both.Length))
            throw Bad("El comentario de confianza de la firma no verifica.");
    }

    private static byte[] Base64(string line, int length)
    {
        try
        {
            var raw = Convert.FromBase64String(line.Trim());
            if (raw.Length == length)
                return raw;
        }
        catch (FormatException) { }
        throw Bad("La firma no tiene el formato de minisign.");
    }

    private static byte[] Blake2b512(byte[] message)
    {
        var digest = new Blake2bDigest(512);
        digest.BlockUpdate(message, 0, message.Length);
        var hash = new byte[64];
        digest.DoFinal(hash, 0);
        return hash;
    }

    private static LauncherException Bad(string message) => new(FailureKind.BadMarker, message);
}
