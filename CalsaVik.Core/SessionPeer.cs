using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>Active operator connection: address, optional operator name and id,
/// viewer language, branding grant and session mode.
///
/// Empty id = an anonymous connection, which is titled by its address alone.</summary>
public sealed record SessionPeer(
    string Address,
    string? OperatorName = null,
    string? OperatorId = null,
    Lang ViewerLang = Lang.It,
    string BrandingGrant = "",
    SessionMode Mode = SessionMode.Screen)
{
    /// <summary>True when the operator's id is known.</summary>
    public bool Bound => !string.IsNullOrEmpty(OperatorId);

    /// <summary>Name for the window title: the operator's name followed by the
    /// address in parentheses, or just the address for an anonymous session.</summary>
    public string Description => string.IsNullOrWhiteSpace(OperatorName)
        ? Address
        : $"{OperatorName} ({Address})";

    /// <summary>The private-chat window title: the operator's name alone, with
    /// the address as the fallback.</summary>
    public string ChatName => string.IsNullOrWhiteSpace(OperatorName) ? Address : OperatorName!;
}
