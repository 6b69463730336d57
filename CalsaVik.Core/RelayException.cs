namespace CalsaVik.Core;

/// <summary>A refusal declared by the relay, with the reason it gave.</summary>
public sealed class RelayException(RelayError error, string message) : Exception(message)
{
    /// <summary>
    /// The code callers branch on; the message is only for display.
    /// </summary>
    public RelayError Error { get; } = error;
}
