/*
 * Defines the identifiers and status codes used on the direct screen and control channels. These
 * include frame types, the features a host offers, session modes, and outcomes for commands,
 * process ends, previews, capture, transfers, offline mail and wake requests. Most are
 * byte-backed, so their numeric values are what the frames carry and must stay fixed once in use.
 */
namespace CalsaVik.Core;

/// <summary>The frame identifiers the screen channel and the control channel carry.</summary>
public enum MsgType : byte
{
    /// <summary>
    /// Values start at 1, so a zero type byte names no frame.
    /// </summary>
    ScreenInfo = 1,
    TileBatch = 2,
    Info = 3,
    Bye = 4,
    HostClipboard = 5,
    InputPolicy = 6,
    HostHello = 7,
    InstallStatus = 8,
    BindGranted = 9,
    /// <summary>
    /// Input and the requests that follow start at 20, leaving 10 to 19 unassigned between them and
    /// the frames numbered 1 to 9.
    /// </summary>
    MouseMove = 20,
    MouseButton = 21,
    MouseWheel = 22,
    KeyEvent = 23,
    SetQuality = 24,
    ViewerClipboard = 25,
    Ping = 26,
    ReleaseAllKeys = 27,
    ViewerHello = 28,
    InstallRequest = 29,
    // The files. A transfer is raw frames between FileStart and FileEnd.
    FileStart = 30,
    FileChunk = 31,
    FileEnd = 32,
    FileCancel = 33,
    FileProgress = 34,
    FileDone = 35,
    ListRequest = 36,
    ListResponse = 37,
    DownloadRequest = 38,
    /// <summary>
    /// DownloadStart to DownloadDone mirror FileStart to FileDone one for one, in the same order:
    /// start, chunk, end, cancel, progress, done.
    /// </summary>
    DownloadStart = 39,
    DownloadChunk = 40,
    DownloadEnd = 41,
    DownloadCancel = 42,
    DownloadProgress = 43,
    DownloadDone = 44,
    // A conversation between the operators.
    ChatMessage = 45,
    // The session's own view of the machine. A request asks for a fresh snapshot; a snapshot
    // carries one machine's state, never a range.
    SystemRequest = 46,
    SystemSnapshot = 47,
    // Ending one process. The reply says whether it ended and, when it did not, why.
    EndProcess = 48,
    ProcessResult = 49,
    // A command shell beside the screen one. The request opens a shell, the output and the exit are
    // the host's; the cancel ends one that is still running.
    CommandRun = 50,
    CommandCancel = 51,
    CommandOutput = 52,
    CommandExit = 53,
    // Ctrl+Alt+Del for the machine, which no ordinary input can send, so it is its own request.
    SecureAttention = 54,
}

/// <summary>
/// What a host offers in a session. It is a policy and never a proof that the account is entitled
/// to it: a host trusts its own setting, not this word.
/// </summary>
[Flags]
public enum HostFeatures : byte
{
    None = 0,
    /// <summary>
    /// Each feature is one bit of a single byte, so seven bits are used and only 1 &lt;&lt; 7
    /// remains; a host offering Installable and Chat sends 1 | 4 = 5.
    /// </summary>
    Installable = 1 << 0,
    Installed = 1 << 1,
    Chat = 1 << 2,
    SystemInfo = 1 << 3,
    Unattended = 1 << 4,
    Commands = 1 << 5,
    System = 1 << 6,
}

public enum SessionMode : byte
{
    /// <summary>
    /// Screen is 0, so default(SessionMode) is a screen session.
    /// </summary>
    Screen = 0,
    Commands = 1,
}

/// <summary>
/// The outcome, said on every end of an existing command.  One that exits with a failure is still
/// <see cref="Completed"/>; the other endings say what the host did and did not do.
/// </summary>
public enum CommandOutcome : byte
{
    Completed = 0,
    TimedOut = 1,
    Cancelled = 2,
    FailedToStart = 3,
    Refused = 4,
    Busy = 5,
}

public enum CommandShell : byte
{
    /// <summary>
    /// Cmd is 0, so default(CommandShell) selects it.
    /// </summary>
    Cmd = 0,
    PowerShell = 1,
}

/// <summary>
/// The outcome of ending one process, so that the operator is told one distinct reason.
/// </summary>
public enum ProcessEndOutcome
{
    Ended = 0,
    NotFound = 1,
    Protected = 2,
    Denied = 3,
    Failed = 4,
}

/// <summary>
/// Why a preview was not given. <see cref="NotCapturable"/> is only what this operating system is
/// able to capture at all, which is not the account's choice.
/// </summary>
public enum PreviewRefusal : byte
{
    /// <summary>
    /// Numbering starts at 1, so zero names no refusal reason.
    /// </summary>
    Disabled = 1,
    NotCapturable = 2,
    /// <summary>An image was captured but is larger than a letter can carry.</summary>
    Captured = 3,
}

public enum CaptureProblem
{
    /// <summary>
    /// Unexpected is the catch-all beside the specific capture problems listed before it.
    /// </summary>
    NoScreen,
    DisplayContext,
    ScreenCopy,
    ScreenRecordingPermission,
    ImageRead,
    Unexpected,
}

public enum TransferState { InCorso, Completato, Annullato, Errore }

public enum DirectoryPart : byte { Snapshot, SnapshotEnd, Update }

/// <summary>How a message for someone offline was handled — said to the person sending it, never inferred.</summary>
public enum MailStatus : byte
{
    Held = 0,      // Accepted and waiting for the person's program to collect it.
    Delivered = 1, // Their program is there and has it now.
    Refused = 2,   // They stopped their program collecting — not something to queue against.
    Full = 3,      // Too many messages already waiting for the people there.
    Offline = 4,   // The server could not be reached to learn any of this.
}

/// <summary>What kind of message it is, so a program that does not know the kind says so rather than guessing.</summary>
public enum MailKind : byte
{
    /// <summary>
    /// Text is 0, so a kind byte left at its default reads as plain text.
    /// </summary>
    Text = 0,
    /// <summary>A request for a preview of what the helper's machine is showing.</summary>
    PreviewRequest = 1,
    /// <summary>What their preview said: the window it named and whether it was in front.</summary>
    Preview = 2,
    /// <summary>The preview was not available; see <see cref="PreviewRefusal"/> for which.</summary>
    PreviewUnavailable = 3,
}

/// <summary>
/// What became of a request to wake a helper, named as a reason rather than left as a number the
/// viewer has to look up.
/// </summary>
public enum WakeStatus : byte
{
    /// <summary>The magic packet went out; whether it reached anything was not observed.</summary>
    Sent = 0,
    /// <summary>Already connected, so waking it would do nothing.</summary>
    Online = 1,
    /// <summary>No neighbour sharing its network is connected, so nothing on the server can reach it.</summary>
    NoHelper = 2,
    /// <summary>The helper has no network address recorded — it has never sent one — so there is nothing to address the packet to.</summary>
    NoAddress = 3,
    /// <summary>The wake was refused.</summary>
    Refused = 4,
    /// <summary>The request could not be carried out: the address is not usable, or the packet did not leave. Not distinguished, because the operator's answer is the same.</summary>
    Unavailable = 5,
}
