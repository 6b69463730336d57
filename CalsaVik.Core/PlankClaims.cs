/*
 * Turns a login JWT into a read-only identity: Parse splits the token, DecodeSegment turns the
 * base64url payload into bytes, and FromPayload reads each claim through Text, TryReadBool and
 * ReadPermissions. A missing claim, or one of an unexpected JSON kind, becomes an empty string,
 * null or an empty list instead of an error. Instances come only from these factories, because the
 * constructor is private and every property is init-only. EncodeSegment does the reverse base64url
 * encoding.
 */
using System.Security.Cryptography;
using System.Text.Json;

using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>
/// Identity decoded from the login JWT: name + given_name + family_name + preferred_username,
/// email + verified flag, nonce, plank_userid, particella_azienda and plank_permissions
/// (list, object, or ';', ',' or ' ' separated text).
/// </summary>
public sealed class PlankClaims
{
  public string UserId { get; private init; } = string.Empty;
  public string Name { get; private init; } = string.Empty;
  /// <summary>Value of the particella_azienda claim.</summary>
  public string Company { get; private init; } = string.Empty;
  /// <summary>OpenID Connect email claim, when present.</summary>
  public string Email { get; private init; } = string.Empty;
  /// <summary>OpenID Connect email_verified claim, when present.</summary>
  public bool? EmailVerified { get; private init; }
  public string Nonce { get; private init; } = string.Empty;
  public DateTimeOffset Expires { get; private init; }
  /// <summary>Permissions granted to the viewer.</summary>
  public IReadOnlyList<string> Permissions { get; private init; } = Array.Empty<string>();

  private PlankClaims()
  {
  }

  /// <summary>
  /// Matching ignores case, so "Admin" in the token grants "admin".
  /// </summary>
  public bool HasPermission(string permission) =>
    Permissions.Any(p => string.Equals(p, permission, StringComparison.OrdinalIgnoreCase));

  public ViewerIdentity ToIdentity() => new(UserId, Name);

  /// <summary>Reads the claims from a JWT (3 dot-separated base64url segments, payload second).</summary>
  public static PlankClaims Parse(string jwt)
  {
    string[] parts = jwt.Split('.');
    // The header and signature segments are only counted here; nothing else reads them.
    if (parts.Length != 3) throw new FormatException(L.T("core.login.bad_token"));
    using JsonDocument document = JsonDocument.Parse(DecodeSegment(parts[1]));
    // FromPayload copies every value into new strings and arrays, so the result stays valid after
    // the document is disposed.
    return FromPayload(document.RootElement);
  }

  public static PlankClaims FromPayload(JsonElement payload)
  {
    string userId = Text(payload, "plank_userid");
    string given = Text(payload, "given_name");
    string family = Text(payload, "family_name");
    string name = Text(payload, "name");
    // With no "name", the given and family names are joined and trimmed: given "Anna" and no
    // family name gives "Anna", not "Anna ".
    if (name.Length == 0) name = (given + " " + family).Trim();
    if (name.Length == 0) name = Text(payload, "preferred_username");
    if (name.Length == 0) name = userId;
    // A missing or non-integer exp gives 0, so Expires falls back to the Unix epoch.
    long exp = payload.TryGetProperty("exp", out JsonElement expElement)
               && expElement.TryGetInt64(out long parsed) ? parsed : 0;
    bool? emailVerified = payload.TryGetProperty("email_verified", out JsonElement verified) &&
                          TryReadBool(verified, out bool value)
      ? value
      : null;
    return new PlankClaims
    {
      UserId = userId,
      Name = name,
      Company = Text(payload, "particella_azienda"),
      Email = Text(payload, "email"),
      EmailVerified = emailVerified,
      Nonce = Text(payload, "nonce"),
      Expires = DateTimeOffset.FromUnixTimeSeconds(exp),
      Permissions = payload.TryGetProperty("plank_permissions", out JsonElement permissions)
        ? ReadPermissions(permissions)
        : Array.Empty<string>(),
    };
  }

  private static IReadOnlyList<string> ReadPermissions(JsonElement value)
  {
    switch (value.ValueKind)
    {
    case JsonValueKind.Array:
      return value.EnumerateArray()
        .Where(item => item.ValueKind == JsonValueKind.String)
        .Select(item => item.GetString()!)
        .ToArray();
    case JsonValueKind.Object:
      // Keys count as granted unless their value is false or null: {"read":true,"write":false}
      // gives ["read"].
      return value.EnumerateObject()
        .Where(property => property.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null))
        .Select(property => property.Name)
        .ToArray();
    case JsonValueKind.String:
      string raw = value.GetString() ?? string.Empty;
      // Text that looks like a JSON array or object is parsed again, and the result is read by the
      // same rules.
      if (raw.TrimStart().StartsWith('[') || raw.TrimStart().StartsWith('{'))
      {
        try
        {
          using JsonDocument document = JsonDocument.Parse(raw);
          // Clone gives an element that does not depend on the document disposed when this block
          // ends; invalid JSON falls through to plain splitting.
          return ReadPermissions(document.RootElement.Clone());
        }
        catch (JsonException)
        {
        }
      }
      // "read; write,admin" gives ["read", "write", "admin"]: empty pieces are dropped and each
      // piece is trimmed.
      return raw.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    default:
      return Array.Empty<string>();
    }
  }

  private static string Text(JsonElement payload, string name)
  {
    if (payload.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
      return value.GetString() ?? string.Empty;
    // A numeric claim keeps its JSON text, so a plank_userid of 42 becomes "42".
    if (payload.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Number)
      return value.GetRawText();
    return string.Empty;
  }

  private static bool TryReadBool(JsonElement value, out bool result)
  {
    switch (value.ValueKind)
    {
    case JsonValueKind.True:
      result = true;
      return true;
    case JsonValueKind.False:
      result = false;
      return true;
    case JsonValueKind.String:
      // bool.TryParse ignores case ("True", "false"); any other string leaves EmailVerified null.
      return bool.TryParse(value.GetString(), out result);
    default:
      result = false;
      return false;
    }
  }

  private static byte[] DecodeSegment(string segment)
  {
    string padded = segment.Replace('-', '+').Replace('_', '/');
    // Restores the '=' padding that base64url drops: a 6-character segment gets (4 - 2) % 4 = 2
    // signs, and an 8-character one gets none.
    padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
    return Convert.FromBase64String(padded);
  }

  public static string EncodeSegment(byte[] data) =>
    Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  public static string EncodeSegment(string text) => EncodeSegment(System.Text.Encoding.UTF8.GetBytes(text));
}
