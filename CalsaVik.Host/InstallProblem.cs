namespace CalsaVik.Host;

/// <summary>Why an installation asked by a viewer did not complete.</summary>
internal enum InstallProblem
{
    None,
    NotStarted,
    Cancelled,
    Failed,
    ExitCode,
}
