namespace CalsaVik.Core;

/// <summary>
/// What became of an install someone asked of a remote machine, carried back to the person who asked.
/// </summary>
public enum InstallState : byte { WaitingForUser, Completed, Failed }
