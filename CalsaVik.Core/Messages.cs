using System.Buffers.Binary;
using System.Text;

namespace CalsaVik.Core;

/// <summary>
/// Builds one message body: the opcode byte, then the fields in order. Int and Long are
/// little-endian; Str is an Int byte count followed by UTF-8; Raw is the bytes as they are.
/// </summary>
public sealed class MsgWriter : IDisposable
{
    private readonly MemoryStream _buffer = new();

    public MsgWriter(byte opcode) => _buffer.WriteByte(opcode);

    public MsgWriter(MsgType type) : this((byte)type)
    {
    }

    public MsgWriter Byte(byte value)
    {
        _buffer.WriteByte(value);
        return this;
    }

    public MsgWriter Bool(bool value) => Byte(value ? (byte)1 : (byte)0);

    public MsgWriter Int(int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        _buffer.Write(bytes);
        return this;
    }

    public MsgWriter Long(long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        _buffer.Write(bytes);
        return this;
    }

    public MsgWriter Str(string? value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        return Int(bytes.Length).Raw(bytes, 0, bytes.Length);
    }

    public MsgWriter Raw(byte[] data, int offset, int count)
    {
        _buffer.Write(data, offset, count);
        return this;
    }

    public byte[] ToArray() => _buffer.ToArray();

    public void Dispose() => _buffer.Dispose();
}

/// <summary>
/// Reads one message body written by <see cref="MsgWriter"/>. A read past the end throws
/// <see cref="EndOfStreamException"/>, except <see cref="Raw"/>, which returns what remains.
/// </summary>
public sealed class MsgReader
{
    private readonly byte[] _data;
    private int _position;

    public MsgReader(byte[] payload)
    {
        if (payload.Length == 0) throw new EndOfStreamException();
        _data = payload;
        _position = 1;
    }

    public byte Opcode => _data[0];

    public MsgType Type => (MsgType)_data[0];

    public bool HasMore => _position < _data.Length;

    public byte Byte() => Take(1)[0];

    public bool Bool() => Byte() != 0;

    public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

    public long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

    public string Str()
    {
        var length = Int();
        if (length < 0) throw new InvalidDataException();
        return Encoding.UTF8.GetString(Take(length));
    }

    /// <summary>Up to <paramref name="count"/> bytes: fewer when fewer remain.</summary>
    public byte[] Raw(int count)
    {
        if (count < 0) throw new InvalidDataException();
        var taken = Math.Min(count, _data.Length - _position);
        var bytes = _data.AsSpan(_position, taken).ToArray();
        _position += taken;
        return bytes;
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > _data.Length - _position) throw new EndOfStreamException();
        var span = _data.AsSpan(_position, count);
        _position += count;
        return span;
    }
}
