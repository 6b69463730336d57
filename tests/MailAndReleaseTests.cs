/*
 * Exercises two sealing schemes from the core library: mailbox letters sealed with a shared
 * secret, a binding id and a direction, and update releases signed with an ECDSA P-256 key. Each
 * test first builds a valid case, then shows which changes make opening, verification or parsing
 * fail. The Manifest helper gives a valid manifest whose fields the theory changes one at a time.
 */
using System.Security.Cryptography;
using System.Text;
using CalsaVik.Core;

namespace CalsaVik.Tests;

public class MailAndReleaseTests
{
    [Fact]
    public void SealedLettersOpenOnlyForTheirSecretBindingAndDirection()
    {
        var sent = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);
        var id = Guid.NewGuid();
        // Sealing normalizes text: CRLF becomes LF and the control character is dropped, as the
        // expected letter shows.
        var text = ChatMailbox.Seal("s3cret", "b1", toHost: true, "ciao\r\nmondo\u0007", sent, id);
        var letter = ChatMailbox.Open("s3cret", "b1", true, text);
        Assert.Equal(new MailLetter(id, sent, "ciao\nmondo"), letter);

        // Binary data sealed in the non-host direction opens with the same flag and keeps its kind
        // and bytes.
        var data = ChatMailbox.SealData("s3cret", "b1", toHost: false, MailKind.Preview, [1, 2, 3]);
        var opened = ChatMailbox.Open("s3cret", "b1", false, data);
        Assert.Equal(MailKind.Preview, opened?.Kind);
        Assert.Equal([1, 2, 3], opened?.Data);

        // A letter sealed toward the host does not open when read as the other direction.
        Assert.Null(ChatMailbox.Open("s3cret", "b1", false, text));
        var reformatted = (byte[])text.Clone();
        // A changed first byte, and a letter cut to 20 bytes, both make Open return null instead
        // of throwing.
        reformatted[0] = 2;
        Assert.Null(ChatMailbox.Open("s3cret", "b1", true, reformatted));
        Assert.Null(ChatMailbox.Open("s3cret", "b1", true, text[..20]));
    }

    /// <summary>
    /// The defaults parse; the default hash of 64 'a' characters is well-formed hex for a SHA-256
    /// digest.
    /// </summary>
    private static UpdateManifest Manifest(string version = "1.2", string product = "viewer-linux-x64",
        string name = "CalsaVik", long size = 10, string? sha = null) =>
        new(version, DateTimeOffset.UnixEpoch, [new UpdateFile(product, name, size, sha ?? new string('a', 64))]);

    [Fact]
    public void ReleaseVerifiesOnlyWithItsKeyAndUnchangedManifest()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // Going through JSON means the signature is verified on the parsed release, not only on
        // the object just signed.
        var release = SignedRelease.FromJson(SignedRelease.Sign(Manifest(), key).ToJson());

        var manifest = release.Verify(publicKey);
        // The two-part version text 1.2 is read as 1.2.0.0.
        Assert.Equal(new Version(1, 2, 0, 0), manifest.ParsedVersion);
        // Product lookup ignores case: VIEWER-linux-x64 finds the viewer-linux-x64 entry.
        Assert.Equal(10, manifest.For("VIEWER-linux-x64")?.Size);
        Assert.Null(manifest.For("host-linux-x64"));

        // A different key, unparsable key text, release JSON without its signature, and truncated
        // manifest bytes each throw.
        Assert.Throws<UpdateException>(() => release.Verify(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        Assert.Throws<UpdateException>(() => release.Verify("not a key"));
        Assert.Throws<InvalidDataException>(() => SignedRelease.FromJson("{\"manifest\":\"x\"}"));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(Encoding.UTF8.GetBytes("{")));
    }

    [Theory]
    [InlineData("1.2", "p", "CalsaVik", 10, null, true)]
    [InlineData("uno", "p", "CalsaVik", 10, null, false)]
    [InlineData("1.2", " ", "CalsaVik", 10, null, false)]
    [InlineData("1.2", "p", "../CalsaVik", 10, null, false)]
    [InlineData("1.2", "p", ".CalsaVik", 10, null, false)]
    [InlineData("1.2", "p", "CalsaVik", 0, null, false)]
    [InlineData("1.2", "p", "CalsaVik", 10, "abc", false)]
    [InlineData("1.2", "p", "CalsaVik", 10, "zzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzz", false)]
    public void ManifestParseRefusesBadVersionsProductsNamesSizesAndHashes(
        string version, string product, string name, long size, string? sha, bool valid)
    {
        // The version goes in as text: a manifest with a bad version cannot be serialized.
        var bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Manifest("1.2", product, name, size, sha).ToBytes())
            .Replace("\"version\": \"1.2\"", $"\"version\": \"{version}\""));
        // Only the first row parses; each other row breaks one rule: a non-numeric version, a
        // blank product, a name with a path or a leading dot, a zero size, or a hash that is too
        // short or not hex.
        if (valid) Assert.Equal(name, UpdateManifest.Parse(bytes).Files[0].Name);
        else Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(bytes));
    }
}
