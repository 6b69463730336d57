/*
 * Defines the byte-sized vocabulary of the relay conversation. It covers opcodes for requests and
 * replies, the capability flags a host advertises, the connection states and the error reasons the
 * relay returns. Opcodes and errors are byte-backed, so their numeric values are the wire contract
 * and must not be renumbered.
 */
namespace CalsaVik.Core;

/// <summary>Relay control-message identifiers. Separate from both the direct channel's <see cref="MsgType"/> and the relay header magic.</summary>
public enum RelayOpcode : byte
{
    Register = 1, Connect = 2, Join = 3, Ping = 4, Presence = 5, Locate = 6, UpdateCheck = 7, UpdateDownload = 8, PortalLink = 9,
    Metrics = 10,
    ChatPost = 11, Mailbox = 12,
    // Observations about the machine a helper runs on, which the portal shows for the relationship
    // with it; nothing in them is acted on, and none of them drives a session.
    Inventory = 13, HostInfoRequest = 14,
    // Assigns a helper to an organization.
    OrgUpdate = 15,
    Assigned = 16,
    PeerRequest = 17,
    /// <summary>
    /// The numbering continues without gaps from the requests above. A new opcode takes the next
    /// unused value, because reusing one would make two names read as the same byte.
    /// </summary>
    Ready = 18, Error = 19, Pong = 20, PresenceResult = 21, Located = 22, UpdateInfo = 23, UpdateData = 24, PortalLinkResult = 25, ChatDelivery = 26, ChatPosted = 27, MailboxReady = 28, InventoryRequest = 29, HostDirectory = 30, HostInfo = 31,
    BrandingRequest = 32, BrandingResult = 33,
    // Wake-on-LAN across networks. An organization member asks the relay to switch a helper on from
    // its directory; the relay reaches the helper through a neighbour that shares its network.
    WakeRequest = 34, WakeResult = 35,
    // Sent to a neighbouring relay, which wakes one of its own helpers.
    Wake = 36,
}

/// <summary>What a host supports beyond the base relay conversation.</summary>
[Flags]
public enum HostCapabilities
{
    /// <summary>
    /// Each capability takes its own bit so they can be combined; a host with mailbox and wake
    /// support reports 1 | 8 = 9.
    /// </summary>
    None = 0,
    Mailbox = 1 << 0,
    Inventory = 1 << 1,
    Branding = 1 << 2,
    Wake = 1 << 3,
}

public enum RelayState { Offline, Connecting, Ready, InSession }

/// <summary>The reasons the relay gives for refusing or failing a request.</summary>
public enum RelayError : byte
{
    /// <summary>
    /// Codes start at 1, so a zero error byte matches no named reason.
    /// </summary>
    UnknownId = 1, Busy = 2, HostTimeout = 3, RateLimited = 4, BadRequest = 5, VersionMismatch = 6,
    Unauthorized = 7,
    LoginRequired = 8,
    License = 9,
}
