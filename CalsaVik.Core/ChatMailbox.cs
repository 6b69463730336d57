using System.Security.Cryptography;
using System.Text;

namespace CalsaVik.Core;

/// <summary>A Mailbox item: the binding it belongs to, when it arrived and its
/// sealed content.</summary>
public sealed record MailItem(string BindingId, DateTimeOffset ReceivedUtc, byte[] Sealed);

/// <summary>What one letter is: text, or binary data of another
/// <see cref="MailKind"/>.</summary>
public sealed record MailLetter(Guid Id, DateTimeOffset SentUtc, string Text, MailKind Kind = MailKind.Text,
    byte[]? Data = null);

/// <summary>Sealed letters exchanged through a binding's Mailbox.</summary>
public static class ChatMailbox
{
    /// <summary>Payload limits.</summary>
    public const int MaxSealed = 30 * 1024;
    public const int MaxPreview = 28 * 1024;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    /// <summary>Limit of pending items.</summary>
    public const int MaxPending = 200;

    private static readonly byte[] Info = Encoding.UTF8.GetBytes("CalsaVik.ChatMailbox.v1");
    /// <summary>
    /// The format value becomes the first byte of each sealed item. It tells text items (1) from
    /// kind items (2).
    /// </summary>
    private const byte Format = 1, KindFormat = 2;
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>Seals a text item. <paramref name="toHost"/> = true goes from
    /// the viewer to the host.</summary>
    public static byte[] Seal(string secret, string bindingId, bool toHost,
        string text, DateTimeOffset? sentUtc = null, Guid? id = null)
    {
        byte[] plain;
        using (var body = new MsgWriter(Format))
        {
            // Body layout: the 16-byte id, then the send time in Unix milliseconds, then the
            // cleaned text.
            var idBytes = (id ?? Guid.NewGuid()).ToByteArray();
            body.Raw(idBytes, 0, idBytes.Length)
                .Long((sentUtc ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds())
                .Str(ChatText.Clean(text));
            plain = body.ToArray();
        }
        return SealPlain(secret, bindingId, toHost, Format, plain);
    }

    /// <summary>Seals a binary item (a preview) of the given kind.</summary>
    public static byte[] SealData(string secret, string bindingId, bool toHost, MailKind kind, byte[] data)
    {
        byte[] plain;
        using (var body = new MsgWriter(KindFormat))
        {
            var idBytes = Guid.NewGuid().ToByteArray();
            RelayProtocol.Blob(
                body.Raw(idBytes, 0, idBytes.Length).Long(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Byte((byte)kind),
                data);
            plain = body.ToArray();
        }
        return SealPlain(secret, bindingId, toHost, KindFormat, plain);
    }

    /// <summary>
    /// Opens an item sealed by <see cref="Seal"/> or <see cref="SealData"/> for the same binding and
    /// direction; null for damaged bytes or bytes sealed with another secret.
    /// </summary>
    public static MailLetter? Open(string secret, string bindingId, bool toHost, byte[] sealedBytes)
    {
        if (sealedBytes.Length < 1 + NonceSize + TagSize) return null;
        var format = sealedBytes[0];
        if (format is not (Format or KindFormat)) return null;
        var plain = new byte[sealedBytes.Length - 1 - NonceSize - TagSize];
        try
        {
            using (var gcm = new AesGcm(Key(secret, bindingId), TagSize))
            {
                gcm.Decrypt(sealedBytes.AsSpan(1, NonceSize), sealedBytes.AsSpan(1 + NonceSize + TagSize),
                    sealedBytes.AsSpan(1 + NonceSize, TagSize), plain, Aad(bindingId, toHost));
            }
            // The body repeats the format as its first byte.
            var body = new MsgReader(plain);
            if (body.Opcode != format) return null;
            var id = new Guid(body.Raw(16));
            var sent = DateTimeOffset.FromUnixTimeMilliseconds(body.Long());
            if (format == Format) return new MailLetter(id, sent, ChatText.Clean(body.Str()));
            var kind = (MailKind)body.Byte();
            return new MailLetter(id, sent, string.Empty, kind, RelayProtocol.ReadBlob(body, MaxSealed));
        }
        catch (Exception e) when (e is CryptographicException or EndOfStreamException or InvalidDataException
            or ArgumentException)
        {
            return null;
        }
    }

    private static byte[] SealPlain(string secret, string bindingId, bool toHost, byte format, byte[] plain)
    {
        // Layout: [format 1][nonce 12][tag 16][ciphertext]. GCM ciphertext has the plain length,
        // so 100 plain bytes give 129.
        var result = new byte[1 + NonceSize + TagSize + plain.Length];
        result[0] = format;
        var nonce = result.AsSpan(1, NonceSize);
        // A fresh random nonce for every seal, because the key stays the same for every item of a
        // binding.
        RandomNumberGenerator.Fill(nonce);
        using (var gcm = new AesGcm(Key(secret, bindingId), TagSize))
        {
            gcm.Encrypt(nonce, plain, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize),
                Aad(bindingId, toHost));
            // The caller-invisible plaintext buffer is wiped once encrypted.
            CryptographicOperations.ZeroMemory(plain);
            return result;
        }
    }

    /// <summary>
    /// HKDF-SHA256 uses the secret as input, the binding id as salt and the fixed Info. It yields a
    /// 32-byte AES-256 key, distinct per binding.
    /// </summary>
    private static byte[] Key(string secret, string bindingId) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(secret), 32, Encoding.UTF8.GetBytes(bindingId), Info);

    private static byte[] Aad(string bindingId, bool toHost) =>
        Encoding.UTF8.GetBytes("CalsaVik.ChatMailbox|" + bindingId + "|" + (toHost ? "host" : "viewer"));
}
