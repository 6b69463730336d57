using System.Net;
using System.Net.Sockets;

namespace CalsaVik.Core;

/// <summary>
/// The relay's order to wake a machine on this host's network (Wake): the target's name, its MAC
/// address and the broadcast address of the network they share.
/// </summary>
public sealed record WakeOrder(string TargetName, string Mac, string Broadcast)
{
    public MsgWriter WriteTo(MsgWriter writer) => writer.Str(TargetName).Str(Mac).Str(Broadcast);

    public static WakeOrder ReadFrom(MsgReader reader) =>
        new(RelayProtocol.Sanitize(reader.Str(), 96), RelayProtocol.Sanitize(reader.Str(), 32), RelayProtocol.Sanitize(reader.Str(), 45));
}

/// <summary>Sends Wake-on-LAN magic packets.</summary>
public static class WakeOnLan
{
    /// <summary>Each order goes out this many times, to ports 9 and 7, since UDP may drop one.</summary>
    private const int Repeats = 3;

    /// <summary>
    /// Sends the magic packet (six 0xFF bytes, then the MAC sixteen times) to the order's broadcast
    /// address and returns how many packets went out. A MAC or address that does not parse sends nothing.
    /// </summary>
    public static async Task<int> SendAsync(WakeOrder order, CancellationToken ct)
    {
        var mac = ParseMac(order.Mac);
        if (mac is null || !IPAddress.TryParse(order.Broadcast, out var broadcast)) return 0;
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var i = 0; i < 16; i++) mac.CopyTo(packet, 6 + i * 6);
        using var socket = new UdpClient(broadcast.AddressFamily) { EnableBroadcast = true };
        var sent = 0;
        for (var i = 0; i < Repeats; i++)
        {
            foreach (var port in new[] { 9, 7 })
            {
                await socket.SendAsync(packet, new IPEndPoint(broadcast, port), ct).ConfigureAwait(false);
                sent++;
            }
        }
        return sent;
    }

    /// <summary>Six hexadecimal pairs separated by ':' or '-', or none; null otherwise.</summary>
    public static byte[]? ParseMac(string text)
    {
        var hex = new string((text ?? string.Empty).Where(c => c is not (':' or '-')).ToArray());
        if (hex.Length != 12) return null;
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }
}
