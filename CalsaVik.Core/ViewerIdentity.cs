namespace CalsaVik.Core;

/// <summary>Who an operator says they are: their user id and display name (ViewerHello).</summary>
public sealed record ViewerIdentity(string UserId, string Name);

/// <summary>What the host tells about itself after HostHello's features: the signed-in user and the domain.</summary>
public sealed record HostDetails(string UserName, string Domain);

/// <summary>
/// A binding the host granted an identified operator (BindGranted): the binding id and its secret,
/// with the session id and host name the operator keeps it under.
/// </summary>
public sealed record BindGrant(string BindingId, string Secret, string SessionId, string HostName);

/// <summary>One chat line: when it arrived, who wrote it, the text, and whether it is a notice.</summary>
public sealed record ChatEntry(DateTimeOffset At, string From, string Text, bool Notice = false);
