/*
 * Defines the relay wire format: fixed limits, length-prefixed framing over a stream, and helpers
 * for session IDs, PINs, binding lists, blobs and relay-supplied text. SendAsync writes a 4-byte
 * little-endian length followed by the payload. ReceiveAsync reads it back into a MsgReader and
 * returns null if the stream ends partway. Bindings and Blob write a count or length first, and
 * ReadBindings and ReadBlob check that value before reading anything else.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>Relay protocol: constants, framing and small helpers.</summary>
public static class RelayProtocol
{
    public const byte Version = 2;
    public const int DefaultPort = 443;
    /// <summary>
    /// 32 × 1024 = 32768 bytes. ReceiveAsync rejects any frame declaring a larger payload, so
    /// nothing bigger can be sent to a peer that reads through it.
    /// </summary>
    public const int MaxControlFrame = 32 * 1024;
    public const int SessionIdDigits = 9;
    public const int PinDigits = 6;

    /// <summary>Join timeout in seconds (25 seconds).</summary>
    public const int JoinTimeoutSeconds = 25;

    /// <summary>Keep-alive interval on idle connections (45 s).</summary>
    public const int KeepAliveSeconds = 45;

    /// <summary>Maximum registrations returned by one presence query.</summary>
    public const int MaxPresenceQuery = 50;

    /// <summary>Maximum bindings carried in one message.</summary>
    public const int MaxBindings = 32;

    /// <summary>
    /// Groups the 9 digits as 3 + 3 + 3 for reading aloud.
    /// </summary>
    public static string FormatSessionId(string id)
    {
        // For example, "123456789" becomes "123 456 789". Any other length is returned unchanged.
        return id.Length == SessionIdDigits
            ? $"{id[..3]} {id.Substring(3, 3)} {id[6..]}"
            : id;
    }

    public static bool TryNormalizeSessionId(string input, out string id)
    {
        // Non-digits are dropped, so the spaced form from FormatSessionId round-trips: "123 456
        // 789" gives "123456789" and true. Null becomes empty and yields false.
        id = new string((input ?? string.Empty).Where(char.IsDigit).ToArray());
        return id.Length == SessionIdDigits;
    }

    public static bool TryNormalizePin(string input, out string pin)
    {
        // "12-34-56" gives "123456" and true. The out value is filled even when the result is
        // false.
        pin = new string((input ?? string.Empty).Where(char.IsDigit).ToArray());
        return pin.Length == PinDigits;
    }

    // -------- Framing --------

    public static async Task SendAsync(Stream stream, MsgWriter writer, CancellationToken ct)
    {
        // The writer is disposed after sending, so the caller must not use it again once it has
        // been passed here.
        using (writer)
        {
            var payload = writer.ToArray();
            var frame = new byte[4 + payload.Length];
            // Frame layout is the length, then the payload. A 10-byte payload gives a 14-byte
            // frame starting 0A 00 00 00.
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
            // Flushing makes sure a buffering stream does not hold the frame back.
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An error message carries the Error opcode, then one byte for the RelayError code, then the
    /// text.
    /// </summary>
    public static Task SendErrorAsync(Stream stream, RelayError error, string message, CancellationToken ct)
        => SendAsync(stream, new MsgWriter((byte)RelayOpcode.Error).Byte((byte)error).Str(message), ct);

    /// <summary>
    /// Reads one message; returns null when the connection is closed cleanly.
    /// The caller owns the reader and must dispose it.
    /// </summary>
    public static async Task<MsgReader?> ReceiveAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        // If the stream ends before 4 header bytes arrive, the connection is treated as closed.
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false))
        {
            return null;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A length below 1 throws before any allocation, and so does one above MaxControlFrame.
        // This covers zero and negative values, which appear when the top bit is set.
        if (length < 1 || length > MaxControlFrame)
        {
            throw new InvalidDataException(L.T("core.error.bad_frame"));
        }
        var payload = new byte[length];
        // A stream that ends in the middle of the payload also returns null, just like a clean
        // close.
        if (!await ReadExactAsync(stream, payload, ct).ConfigureAwait(false))
        {
            return null;
        }
        return new MsgReader(payload);
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may deliver fewer bytes than requested, so the loop keeps accumulating. A
            // zero-byte read means the stream has ended.
            var n = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                return false;
            }
            read += n;
        }
        return true;
    }

    /// <summary>Description of a relay refusal, shown to the user.</summary>
    public static string DescribeError(RelayError error, string message) => error switch
    {
        RelayError.UnknownId => L.T("core.error.unknown_id"),
        RelayError.Busy => L.T("core.error.busy"),
        RelayError.HostTimeout => L.T("core.error.host_timeout"),
        RelayError.RateLimited => L.T("core.error.rate_limited"),
        RelayError.VersionMismatch => L.T("core.error.version_mismatch"),
        RelayError.Unauthorized => string.IsNullOrWhiteSpace(message) ? L.T("core.error.unauthorized") : message,
        RelayError.LoginRequired => string.IsNullOrWhiteSpace(message) ? L.T("core.error.login_required") : message,
        RelayError.License => string.IsNullOrWhiteSpace(message) ? L.T("core.error.license") : message,
        _ => string.IsNullOrWhiteSpace(message) ? L.T("core.error.refused") : message
    };

    // -------- Small helpers --------
    public static MsgWriter Bindings(this MsgWriter writer, IReadOnlyList<HostBinding> bindings)
    {
        // Only the first MaxBindings (32) entries are written. The count written always matches
        // the pairs that follow, so the reader stays aligned.
        var items = bindings.Take(MaxBindings).ToArray();
        writer.Int(items.Length);
        foreach (var binding in items)
        {
            // Each binding is written as two strings, binding ID first and user ID second, which
            // is the order ReadBindings expects.
            writer.Str(binding.BindingId).Str(binding.UserId);
        }
        return writer;
    }
    /// <summary>
    /// The length is written first, then the raw bytes. ReadBlob reads them back in that order.
    /// </summary>
    public static MsgWriter Blob(this MsgWriter writer, byte[] data) => writer.Int(data.Length).Raw(data, 0, data.Length);
    public static byte[] ReadBlob(MsgReader reader, int max)
    {
        var length = reader.Int();
        // A negative length or one above the caller's max throws before any bytes are read.
        if (length < 0 || length > max)
        {
            throw new InvalidDataException("Blocco troppo lungo.");
        }
        var data = reader.Raw(length);
        // A shorter result means the message ended before the declared length.
        if (data.Length != length)
        {
            throw new EndOfStreamException();
        }
        return data;
    }
    public static IReadOnlyList<HostBinding> ReadBindings(MsgReader reader)
    {
        // If the message has no binding section at all, this returns an empty list instead of
        // failing.
        if (!reader.HasMore)
        {
            return Array.Empty<HostBinding>();
        }
        var count = reader.Int();
        // This uses the same cap as Bindings, so a count over 32 means the message is malformed.
        if (count < 0 || count > MaxBindings)
        {
            throw new InvalidDataException("Elenco delle associazioni non valido.");
        }
        var values = new List<HostBinding>(count);
        for (var i = 0; i < count; i++)
        {
            // Control characters are removed. Binding IDs are cut to 64 characters and user IDs to
            // 128.
            values.Add(new HostBinding(Sanitize(reader.Str(), 64), Sanitize(reader.Str(), 128)));
        }
        return values;
    }

    /// <summary>Removes control characters and limits length — for relay-provided text.</summary>
    public static string Sanitize(string value, int maxLength)
        => new((value ?? string.Empty).Where(c => !char.IsControl(c)).Take(maxLength).ToArray());

    /// <summary>Random token of the given number of bytes, in hexadecimal.</summary>
    public static string RandomToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
}
