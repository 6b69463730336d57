using System.Security.Cryptography;

namespace CalsaVik.Core;

/// <summary>
/// An operator bound to one of this install's hosts, with the binding's secret.
/// </summary>
public sealed record BoundOperator(string BindingId, string UserId, string Name, string Secret);

/// <summary>Asks the directory where a host or session actually is.</summary>
public static class RelayDirectory {

    /// <summary>
    /// The host asks where it is assigned. <paramref name="identityToken"/>
    /// is the host's own identity token, and the computer name is sent
    /// alongside it.
    /// </summary>
    public static Task<RelayAssignment> LocateHostAsync(
        RelayEndpoint directory, string identityToken, string machineName, CancellationToken ct
    ) {
        return AskAsync(
            directory, LocateKind.Host, identityToken ?? string.Empty, machineName, ct
        );
    }

    /// <summary>
    /// The viewer asks where the relay for a session is.
    /// </summary>
    public static Task<RelayAssignment> LocateSessionAsync(
        RelayEndpoint directory, string sessionId, CancellationToken ct
    ) {
        return AskAsync(
            directory, LocateKind.Viewer, sessionId, string.Empty, ct
        );
    }

    private static async Task<RelayAssignment> AskAsync(
        RelayEndpoint directory, LocateKind kind, string subject,
        string machineName, CancellationToken ct
    ) {
        // Checked before any tunnel opens, so an unconfigured build never attempts a connection.
        if (!directory.IsConfigured) {
            throw new InvalidOperationException(CalsaVik.Core.Localization.L.T("client.relay.not_configured"));
        }
        // One 20-second budget covers opening, sending and the reply together, and the caller's
        // token still cancels through the link.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        using RelayTunnel tunnel = await RelayTunnel.OpenAsync(directory, timeout.Token)
            .ConfigureAwait(false);
        // The request is the version, the kind byte, the subject, then the machine name, which
        // viewers send empty.
        await RelayProtocol.SendAsync(tunnel.Stream,
            new MsgWriter((byte)RelayOpcode.Locate).Byte(RelayProtocol.Version).Byte((byte)kind)
                .Str(subject).Str(machineName),
            timeout.Token).ConfigureAwait(false);

        MsgReader reply = await RelayProtocol.ReceiveAsync(tunnel.Stream, timeout.Token)
            .ConfigureAwait(false) ?? throw new IOException(CalsaVik.Core.Localization.L.T("client.relay.closed"));
        // An Error reply carries an error code byte and then a text.
        if (reply.Opcode == (byte)RelayOpcode.Error) {
            var code = (RelayError)reply.Byte();
            throw new RelayException(code, RelayProtocol.DescribeError(code, reply.Str()));
        }
        if (reply.Opcode != (byte)RelayOpcode.Located) {
            throw new InvalidDataException(CalsaVik.Core.Localization.L.T("client.relay.unexpected_reply"));
        }
        // Arguments are evaluated left to right, so the reads follow wire order: session, token,
        // host, port, ticket.
        return new RelayAssignment(reply.Str(), reply.Str(), reply.Str(), reply.Int(), reply.Str());
    }
}
