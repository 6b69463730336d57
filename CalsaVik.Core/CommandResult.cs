namespace CalsaVik.Core;

/// <summary>Terminal snapshot of a command.</summary>
public sealed record CommandResult(
    int Id, CommandOutcome Outcome, int ExitCode, TimeSpan Elapsed,
    bool Truncated, string Message);
