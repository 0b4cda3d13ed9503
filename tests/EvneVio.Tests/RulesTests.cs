/*
 * Checks the security rules in isolation: minisign verification against a fixed key and fixed
 * signatures, the path rules for a release's file set, and the host rules for download addresses.
 * Where a kind is asserted, a refusal must surface as that LauncherException Kind, not just as any
 * throw.
 */
using System.Text;
using EvneVio.Core;
using EvneVio.Core.Security;
using Xunit;

namespace EvneVio.Tests;

public class RulesTests
{
    private const string Pub = "RWSWPxNHSnFkt1TWjc0FmmqXmXRBn3+2OlAauQ7y5SGAy7aSQwWw6kfC";
    private static readonly byte[] Message = Encoding.UTF8.GetBytes("hola minisign\n");

    /// <summary>
    /// Builds the four-line signature text (untrusted comment, signature line, trusted comment,
    /// global signature), each line ending in a newline.
    /// </summary>
    private static string Sig(string sig, string comment, string global) =>
        $"untrusted comment: firma\n{sig}\ntrusted comment: {comment}\n{global}\n";

    /// <summary>
    /// Two signatures over Message by the key Pub, one for each algorithm the test covers. Both
    /// must verify, so replacing them needs that key's secret.
    /// </summary>
    private static readonly string Prehashed = Sig(
        "RUSWPxNHSnFkt1yHZFnsDSBMUtPW18rmqdy7Y+niNDN7thi8UYhIYdfhl6JxtNQeWrybXbGEFnY8etDm91vviHXkIHEic+91TAY=", "prueba",
        "I8qDsQ7CMYYaSaU53+09fQ5rPTlfkdWQD2m30O8zxHMQg5hgiZWnGKmmCpwP8hBKDg/IjGPkABSuMwmQmQClBQ==");
    private static readonly string Legacy = Sig(
        "RWSWPxNHSnFkt5w7+3WKj5ds9LQDwpXzJObJGOosjUbjGZq2NyWshltWd+XLxFb/c4BdMMXDDMPXs7WJ65Fe/f9bGyEyUU7OWQM=", "legacy",
        "lR+t0AugmAKr1SYC6hEyFhpkvKcmxjNWkMArzu9KSn2Qd5cURQlVjsBAtDFq9NWgUQPyTxWt6akMN5d+oD+ZBQ==");

    [Fact]
    public void Minisign_AcceptsBothAlgorithms_AndRefusesAnyChange()
    {
        var keys = new[] { MinisignPublicKey.Parse("untrusted comment: clave\n" + Pub + "\n") };
        MinisignVerifier.Verify(Message, Prehashed, keys);
        MinisignVerifier.Verify(Message, Legacy, keys);

        var other = new[] { MinisignPublicKey.Parse("RWQAAAAAAAAAAFTWjc0FmmqXmXRBn3+2OlAauQ7y5SGAy7aSQwWw6kfC") };
        // Each case changes exactly one thing: the message, the trusted comment (covered by the
        // global signature), the key, or the signature text itself. Every case must end as
        // BadMarker.
        foreach (var (message, signature, trusted) in new[]
        {
            (Encoding.UTF8.GetBytes("hola minisign!\n"), Prehashed, keys),
            (Message, Prehashed.Replace("prueba", "prueba2"), keys),
            (Message, Prehashed, other),
            (Message, "untrusted comment: x\nRWQ=\ntrusted comment: y\nAA==\n", keys),
        })
            Assert.Equal(FailureKind.BadMarker,
                Assert.Throws<LauncherException>(() => MinisignVerifier.Verify(message, signature, trusted)).Kind);
        Assert.Throws<LauncherException>(() => MinisignPublicKey.Parse("no es una clave"));
    }

    [Fact]
    public void PathPolicy_RefusesPathsThatLeaveTheInstallOrClash()
    {
        Assert.Null(PathPolicy.ValidateSet(["run.sh", "data/a.pak", "data/b.pak"]));
        // Null means the set is accepted. Each set here breaks one rule: a parent step, an
        // absolute path, a backslash, a dot segment, a Windows device name, a trailing dot, names
        // equal but for case, or a file also used as a folder.
        foreach (string[] set in new string[][]
        {
            ["../fuera"], ["/abs"], ["a\\b"], ["data/./x"], ["CON.txt"], ["nombre."],
            ["A.txt", "a.txt"], ["data", "data/x"],
        })
            Assert.NotNull(PathPolicy.ValidateSet(set));

        var root = Path.Combine(Path.GetTempPath(), "evnevio-rules");
        Assert.Equal(Path.Combine(root, "data", "a.pak"), PathPolicy.ResolveInside(root, "data/a.pak"));
        Assert.Equal(FailureKind.UnsafePath,
            Assert.Throws<LauncherException>(() => PathPolicy.ResolveInside(root, "../x")).Kind);
    }

    [Fact]
    public void HostPolicy_AllowsOnlyHttpsToTheCompiledHosts_AndLoopbackInDevelopment()
    {
        // Only https to the listed host passes; plain http, another host, user info in the address
        // and loopback all throw.
        var production = new HostPolicy(["downloads.launcher.example"], allowLoopback: false);
        production.EnsureAllowed(new Uri("https://downloads.launcher.example/latest/x.json"));
        foreach (var uri in new[] { "http://downloads.launcher.example/", "https://otro.example/",
                     "https://u:p@downloads.launcher.example/", "http://127.0.0.1:8765/" })
            Assert.Throws<LauncherException>(() => production.EnsureAllowed(new Uri(uri)));

        var development = new HostPolicy([], allowLoopback: true);
        development.EnsureAllowed(new Uri("http://127.0.0.1:8765/"));
        Assert.Throws<LauncherException>(() => development.EnsureAllowed(new Uri("http://10.0.0.1/")));
    }
}
