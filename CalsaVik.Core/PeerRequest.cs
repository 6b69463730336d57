namespace CalsaVik.Core;

/// <summary>A viewer's request to be connected to. <c>PeerAddress</c> is the viewer's endpoint as the relay
/// observed it.
/// <para><see cref="BindingId"/> / <see cref="OperatorName"/> are the attended-access grant the viewer presented (set
/// only for a bound connect) so the host can show who is asking.
/// <see cref="Mode"/> tells the host whether this is a screen session or a typed command shell.</para></summary>
public sealed record PeerRequest(
    string Ticket, string PeerAddress, string BindingId = "", string OperatorName = "",
    string ViewerLang = "", string BrandingGrant = "", SessionMode Mode = SessionMode.Screen)
{
    /// <summary>True for a bound (attended) connect.</summary>
    public bool IsBound => BindingId.Length > 0;
}
