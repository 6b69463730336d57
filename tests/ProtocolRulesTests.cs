/*
 * Tests the rules relay clients share: reading claims from sign-in tokens, parsing the relay
 * setting from the environment, framing and bounded reading of relay messages, normalizing session
 * ids and pins, and round-tripping host metrics within their limits. Each case writes with
 * MsgWriter or the protocol helpers and reads back with MsgReader, so a change to one side shows
 * up as a mismatch. The test that sets the environment variable restores it in finally.
 */
using System.Buffers.Binary;
using CalsaVik.Core;

namespace CalsaVik.Tests;

public class ProtocolRulesTests
{
    /// <summary>
    /// Builds an unsigned token of header, payload and an empty signature after the final dot,
    /// which is enough for Parse to read the payload.
    /// </summary>
    private static string Jwt(string payload) =>
        $"{PlankClaims.EncodeSegment("{\"alg\":\"none\"}")}.{PlankClaims.EncodeSegment(payload)}.";

    /// <summary>
    /// The rows show name winning over given_name, given and family names joined with a space, and
    /// preferred_username or plank_userid used when no name is present. Permissions may be an
    /// array, an object whose true or 1 values count, a string split on semicolons, commas and
    /// spaces, or a JSON array inside a string. email_verified is read from a boolean or from the
    /// text "true".
    /// </summary>
    [Theory]
    [InlineData("""{"name":"Anna B","given_name":"x"}""", "Anna B", "", null)]
    [InlineData("""{"given_name":"Anna","family_name":"Bianchi","plank_permissions":["a","b"]}""", "Anna Bianchi", "a|b", null)]
    [InlineData("""{"preferred_username":"anna","plank_permissions":{"a":true,"b":false,"c":1}}""", "anna", "a|c", null)]
    [InlineData("""{"plank_userid":42,"plank_permissions":"a; b,c d","email_verified":"true"}""", "42", "a|b|c|d", true)]
    [InlineData("""{"plank_userid":"u","plank_permissions":"[\"a\"]","email_verified":false}""", "u", "a", false)]
    public void ClaimsFallBackForNamesAndReadEveryPermissionShape(string payload, string name, string permissions, bool? verified)
    {
        var claims = PlankClaims.Parse(Jwt(payload));
        Assert.Equal(name, claims.Name);
        Assert.Equal(permissions, string.Join("|", claims.Permissions));
        Assert.Equal(verified, claims.EmailVerified);
    }

    /// <summary>
    /// Too few segments, or a payload that is not valid base64url, throws FormatException.
    /// </summary>
    [Theory]
    [InlineData("a.b")]
    [InlineData("a.!!!.c")]
    public void MalformedTokenThrowsFormatException(string jwt) =>
        Assert.Throws<FormatException>(() => PlankClaims.Parse(jwt));

    /// <summary>
    /// The setting reads as host, then port, then notls: whitespace is trimmed, an unparsable port
    /// falls back to 443, TLS stays on unless the third part is notls (TLS in any case keeps it
    /// on), and an empty host stays empty.
    /// </summary>
    [Theory]
    [InlineData("relay.example:8443:notls", "relay.example", 8443, false)]
    [InlineData(" relay.example ", "relay.example", 443, true)]
    [InlineData("relay.example:abc", "relay.example", 443, true)]
    [InlineData("relay.example:9000:TLS", "relay.example", 9000, true)]
    [InlineData(":::", "", 443, true)]
    [InlineData("  ", "", 443, true)]
    public void RelaySettingReadsHostPortAndNotls(string value, string host, int port, bool tls)
    {
        // The environment is process-wide, so the old value is put back even when an assertion
        // fails.
        var saved = Environment.GetEnvironmentVariable("CALSAVIK_RELAY");
        try
        {
            Environment.SetEnvironmentVariable("CALSAVIK_RELAY", value);
            Assert.Equal(new RelayEndpoint(host, port, tls), RelayConfig.Load());
        }
        finally { Environment.SetEnvironmentVariable("CALSAVIK_RELAY", saved); }
    }

    [Fact]
    public async Task FramesRoundTripAndBadLengthsAreRefused()
    {
        using var stream = new MemoryStream();
        // Writes one frame with a Ping opcode, a string and an int, then rewinds so the same
        // stream can be read back.
        await RelayProtocol.SendAsync(stream, new MsgWriter((byte)RelayOpcode.Ping).Str("hi").Int(7), CancellationToken.None);
        stream.Position = 0;
        var reader = await RelayProtocol.ReceiveAsync(stream, CancellationToken.None);
        Assert.Equal((byte)RelayOpcode.Ping, reader!.Opcode);
        Assert.Equal("hi", reader.Str());
        Assert.Equal(7, reader.Int());
        // At the end of the stream ReceiveAsync returns null instead of throwing.
        Assert.Null(await RelayProtocol.ReceiveAsync(stream, CancellationToken.None));

        // The stream holds only an 8-byte header whose leading little-endian length is one past
        // MaxControlFrame, so the exception comes from the length check, not from a short read.
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, RelayProtocol.MaxControlFrame + 1);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => RelayProtocol.ReceiveAsync(new MemoryStream(header), CancellationToken.None));
    }

    [Fact]
    public void ReaderBoundsBlobsAndEndOfMessage()
    {
        var reader = new MsgReader(new MsgWriter(1).Blob([1, 2, 3]).Int(5).Byte(9).ToArray());
        // A limit of 2 refuses the 3-byte blob; a fresh reader is built so the next checks start
        // at the blob again.
        Assert.Throws<InvalidDataException>(() => RelayProtocol.ReadBlob(reader, 2));
        reader = new MsgReader(new MsgWriter(1).Blob([1, 2, 3]).Int(5).Byte(9).ToArray());
        Assert.Equal([1, 2, 3], RelayProtocol.ReadBlob(reader, 3));
        // After the blob, the int 5 lies as bytes 5,0,0,0: Raw(2) takes 5,0, and Raw(100) returns
        // only the 3 bytes left, 0,0,9, instead of throwing.
        Assert.Equal([5, 0], reader.Raw(2));
        Assert.Equal([0, 0, 9], reader.Raw(100));
        Assert.False(reader.HasMore);
        Assert.Throws<EndOfStreamException>(() => reader.Byte());
        // A blob length of 4 with one byte after it, and a string length of 2 with no bytes, both
        // end in EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => RelayProtocol.ReadBlob(new MsgReader(new MsgWriter(1).Int(4).Byte(1).ToArray()), 10));
        Assert.Throws<EndOfStreamException>(() => new MsgReader(new MsgWriter(1).Int(2).ToArray()).Str());
    }

    [Fact]
    public void SessionIdsAndPinsKeepDigitsAndIdsGroupByThree()
    {
        // Spaces and dashes are dropped and nine digits are grouped by three; after the
        // eight-digit input is refused, formatting the out value gives the eight digits ungrouped.
        Assert.True(RelayProtocol.TryNormalizeSessionId("123 456-789", out var id));
        Assert.Equal("123 456 789", RelayProtocol.FormatSessionId(id));
        Assert.False(RelayProtocol.TryNormalizeSessionId("12345678", out id));
        Assert.Equal("12345678", RelayProtocol.FormatSessionId(id));
        // Pins drop separators the same way; six digits are accepted, five refused.
        Assert.True(RelayProtocol.TryNormalizePin("12 34-56", out var pin) && pin == "123456");
        Assert.False(RelayProtocol.TryNormalizePin("12345", out _));
    }

    [Fact]
    public void MetricsAndSnapshotRoundTripWithinBounds()
    {
        // The inputs hit each bound: CPU rounds to one decimal (37.46 to 37.5), the disk name
        // loses its control character, the disk's third value is capped at its second (150 to
        // 100), process CPU rounds to one decimal and is floored at -1, and the last process field
        // is floored at 0.
        var metrics = new HostMetrics(37.46, 1000, 2000, [new DiskUsage("C:\u0001", 100, 150)], 60, "Linux", 12);
        var snapshot = new SystemSnapshot(metrics, [new ProcessSample(5, "dotnet", 12.34, 99), new ProcessSample(6, "x", -3, -1)]);
        var read = SystemSnapshot.ReadFrom(new MsgReader(snapshot.WriteTo(new MsgWriter((byte)RelayOpcode.Metrics)).ToArray()));

        Assert.Equal(37.5, read.Metrics.CpuPercent);
        Assert.Equal(1000, read.Metrics.MemoryUsedBytes);
        Assert.Equal(new DiskUsage("C:", 100, 100), Assert.Single(read.Metrics.Disks));
        Assert.Equal((60L, "Linux", 12), (read.Metrics.UptimeSeconds, read.Metrics.OsDescription, read.Metrics.ProcessCount));
        Assert.Equal([new ProcessSample(5, "dotnet", 12.3, 99), new ProcessSample(6, "x", -1, 0)], read.Processes);

        // Builds a metrics payload by hand whose disk count is one over MaxDisks, so ReadFrom
        // rejects the count with InvalidDataException rather than running out of bytes.
        var tooMany = new MsgWriter(1).Byte(HostMetrics.FormatVersion).Int(0).Long(0).Long(0).Int(HostMetrics.MaxDisks + 1).ToArray();
        Assert.Throws<InvalidDataException>(() => HostMetrics.ReadFrom(new MsgReader(tooMany)));
        // A two-byte payload is refused with InvalidDataException as well.
        Assert.Throws<InvalidDataException>(() => HostMetrics.ReadFrom(new MsgReader([1, 2])));
    }
}
