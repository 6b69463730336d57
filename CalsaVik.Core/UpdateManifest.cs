/*
 * Manifest records that serialize to UTF-8 JSON for signing and parse back with strict checks.
 * Parse rejects unreadable JSON, a missing or unparsable version, absent files, and any entry that
 * is not a plain file name with positive size, a 64-hex-digit hash and a product.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

public sealed record UpdateFile(string Product, string Name, long Size, string Sha256);

/// <summary>The signed claim about which files make up this version. It is not
/// trusted by itself: SignedRelease checks the signature over the exact bytes
/// and accepts it only when the signature matches.</summary>
public sealed record UpdateManifest(string Version, DateTimeOffset Published, IReadOnlyList<UpdateFile> Files)
{
    public Version ParsedVersion => AppUpdate.Normalize(System.Version.Parse(this.Version));

    /// <summary>
    /// Case-insensitive; the first match wins if products repeat, and null means this runtime has
    /// no file.
    /// </summary>
    public UpdateFile? For(string product) => Files.FirstOrDefault(file => string.Equals(file.Product, product, StringComparison.OrdinalIgnoreCase));

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    public static UpdateManifest Parse(byte[] data)
    {
        UpdateManifest? manifest;
        try
        { manifest = JsonSerializer.Deserialize<UpdateManifest>(data, Json); }
        catch (JsonException exception)
        { throw new InvalidDataException(L.T("core.update.manifest_unreadable", ("error", exception.Message))); }
        if (manifest is null || !System.Version.TryParse(manifest.Version, out _) || manifest.Files is null)
            throw new InvalidDataException(L.T("core.update.manifest_incomplete"));
        // A path such as "../x" fails because GetFileName returns "x"; names starting with a dot
        // are refused too.
        foreach (var file in manifest.Files)
            if (string.IsNullOrWhiteSpace(file.Name) || file.Name != Path.GetFileName(file.Name) ||
                file.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.Name.StartsWith('.') ||
                file.Size <= 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit) ||
                string.IsNullOrWhiteSpace(file.Product))
                throw new InvalidDataException(L.T("core.update.manifest_bad_file"));
        return manifest;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
