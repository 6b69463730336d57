namespace CalsaVik.Core;

/// <summary>One connected viewer, as seen by the host (read-only).</summary>
/// <param name="Peer">Remote endpoint, e.g. "192.168.0.42:51234".</param>
/// <param name="Identity">Their Hello identity; may be null.</param>
/// <param name="Bound">Whether they came through a binding of this host.</param>
/// <param name="ViewerLang">Their preferred UI language; Italian unless given.</param>
public sealed record ConnectedViewer(
    Guid Id,
    string Peer,
    ViewerIdentity? Identity,
    bool Bound,
    Localization.Lang ViewerLang = Localization.Lang.It);
