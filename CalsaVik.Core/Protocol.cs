/*
 * Fixes the frame header constants that both ends share: the four-character magic, the version
 * byte that follows it, and the tile size.
 */
namespace CalsaVik.Core;

/// <summary>
/// <para>The leading four bytes are the fixed constant "PLKH". They identify the start of a
/// genuine CalsaVik! frame. They are not encryption, entitlement proof or a secret. The explicit
/// protocol version, 2, follows that magic.</para>
/// </summary>
public static class Protocol
{
    public const string Magic = "PLKH";
    public const byte Version = 2;
    public const int TileSize = 96;
}
