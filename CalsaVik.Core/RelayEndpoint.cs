namespace CalsaVik.Core;

/// <summary>Rendezvous server the host keeps a long-lived control connection to.</summary>
/// <param name="CertificateThumbprint">Optional thumbprint of the relay's TLS certificate. When set, the
/// connection is accepted only if the server presents exactly that certificate — verification no longer rests on
/// the public CA chain alone. Empty keeps the default CA-chain validation.</param>
public sealed record RelayEndpoint(string Host, int Port, bool UseTls, string? CertificateThumbprint = null)
{
    /// <summary>
    /// A blank or whitespace host counts as unconfigured: OpenAsync throws for it and
    /// QueryPresenceAsync returns an empty list.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);

    /// <summary>A copy using <paramref name="host"/>, or this endpoint when no host is supplied.</summary>
    public RelayEndpoint At(string? host) =>
        string.IsNullOrWhiteSpace(host) || host == Host ? this : this with { Host = host };

    public override string ToString() => $"{Host}:{Port}{(UseTls ? " (TLS)" : "")}";
}
