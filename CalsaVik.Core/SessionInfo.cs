namespace CalsaVik.Core;

/// <summary>Per-session values the operator UI shows: peer endpoint, start time
/// of the current session, the session id, whether the session is identified,
/// and the session mode.</summary>
public sealed record SessionInfo(
    string Peer,
    DateTimeOffset StartedAt,
    Guid Id = default,
    bool Identified = false,
    SessionMode Mode = SessionMode.Screen);
