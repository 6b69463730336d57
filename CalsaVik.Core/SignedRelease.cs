using System.Security.Cryptography;
using System.Text.Json;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>The exact bytes of the manifest plus its signature: all the trust
/// lives here.</summary>
public sealed record SignedRelease(string Manifest, string Signature)
{
    public const string FileName = "release.json";

    /// <summary>Publishing: needs the private key.</summary>
    public static SignedRelease Sign(UpdateManifest manifest, ECDsa key)
    {
        // The signature covers these exact serialized bytes. They are stored as base64 so Verify
        // checks them, not a re-serialization.
        var bytes = manifest.ToBytes();
        // Verify must use the same SHA-256 and IEEE P1363 format, or genuine signatures fail.
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(signature));
    }

    /// <summary>The only path from a declared manifest to a valid one: if the
    /// signature fails, the content is not read.</summary>
    public UpdateManifest Verify(string publicKey)
    {
        byte[] bytes, signature;
        try
        {
            bytes = Convert.FromBase64String(Manifest);
            signature = Convert.FromBase64String(Signature);
        }
        catch (FormatException)
        { throw new UpdateException(L.T("core.update.unknown_format")); }
        using (var key = ECDsa.Create())
        {
            try
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            { throw new UpdateException(L.T("core.update.bad_key")); }
            // The signature is checked before parsing, so unsigned bytes never reach the JSON
            // parser.
            if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new UpdateException(L.T("core.update.bad_signature"));
        }
        // A validly signed but malformed manifest is still refused, as UpdateException.
        try { return UpdateManifest.Parse(bytes); }
        catch (InvalidDataException exception) { throw new UpdateException(L.T("core.update.rejected", ("error", exception.Message))); }
    }

    /// <summary>Only to read the declared version of an already signed release:
    /// do not trust or apply it without Verify.</summary>
    public UpdateManifest ReadUnverified() => UpdateManifest.Parse(Convert.FromBase64String(Manifest));

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A null result or a missing field throws InvalidDataException, not UpdateException.
    /// </summary>
    public static SignedRelease FromJson(string json) =>
        JsonSerializer.Deserialize<SignedRelease>(json, Json) is { } release && release.Manifest is not null && release.Signature is not null
            ? release
            : throw new InvalidDataException("release.json incompleto.");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
