using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>A client connection to the relay: the socket (with Nagle disabled) and its optional TLS wrapper.
/// Encrypted when the endpoint asks for TLS.</summary>
public sealed class RelayTunnel : IDisposable
{
    private readonly TcpClient _client;

    internal RelayTunnel(TcpClient client, Stream stream)
    {
        _client = client;
        Stream = stream;
    }

    public Stream Stream { get; }

    public void Dispose()
    {
        // With TLS, leaveInnerStreamOpen is false, so this also closes the network stream. A
        // failure here is swallowed so the TcpClient is still disposed.
        try { Stream.Dispose(); } catch { /* already closed */ }
        _client.Dispose();
    }

    public static async Task<RelayTunnel> OpenAsync(RelayEndpoint endpoint, CancellationToken ct)
    {
        if (!endpoint.IsConfigured) throw new InvalidOperationException(L.T("client.relay.not_configured"));
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 20-second budget covers both the TCP connect and the TLS handshake. The caller's
            // token still cancels sooner through the link.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await client.ConnectAsync(endpoint.Host, endpoint.Port, timeout.Token).ConfigureAwait(false);
            Stream stream = client.GetStream();
            if (endpoint.UseTls)
            {
                var tls = new SslStream(stream, leaveInnerStreamOpen: false,
                    (_, certificate, _, errors) => ValidateCertificate(endpoint, certificate, errors));
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = endpoint.Host,
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                }, timeout.Token).ConfigureAwait(false);
                stream = tls;
            }
            return new RelayTunnel(client, stream);
        }
        catch
        {
            // Any failure, including the timeout or a rejected certificate, disposes the socket
            // before rethrowing, so the caller never owns a half-open client.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Certificate validation. With a configured thumbprint the connection is accepted only when the
    /// server's certificate is the one the client was provisioned for; otherwise it falls back to the platform
    /// chain validation.</summary>
    private static bool ValidateCertificate(
        RelayEndpoint endpoint, X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (string.IsNullOrWhiteSpace(endpoint.CertificateThumbprint))
        {
            // Without a pin, any chain or name error rejects the relay.
            return errors == SslPolicyErrors.None;
        }
        if (certificate is null) return false;
        // Spaces and colons are stripped and case is ignored, so "AB:CD:…" and "abcd…" both match.
        // With a pin, chain errors are not consulted; only the SHA-1 hex hash must match.
        var expected = endpoint.CertificateThumbprint.Replace(" ", "").Replace(":", "");
        return string.Equals(certificate.GetCertHashString(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
