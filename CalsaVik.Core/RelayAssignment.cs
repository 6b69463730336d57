namespace CalsaVik.Core;

/// <summary>
/// Where an authenticated directory call says a host or session is
/// living right now: the session, its token, the relay address the
/// directory assigned and the ticket to present there.
/// </summary>
public sealed record RelayAssignment(
    string SessionId, string Token, string RelayHost, int RelayPort, string Ticket
) {
    /// <summary>
    /// The directory endpoint with the assigned host substituted. The port
    /// is replaced as well when the assignment carries a positive one that
    /// differs from it.
    /// </summary>
    public RelayEndpoint Apply(RelayEndpoint directory) {
        // The assigned host always replaces the directory's host, even when the directory sends
        // the port only.
        RelayEndpoint fleet = directory.At(RelayHost);
        // A port of zero or below, or one equal to the current port, keeps the endpoint from At.
        return RelayPort > 0 && RelayPort != fleet.Port
            ? fleet with { Port = RelayPort }
            : fleet;
    }
}
