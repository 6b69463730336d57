/*
 * Checks that each install problem, with its detail text or exit code, becomes the expected
 * English message, and that an outcome with no problem gives an empty message.
 */
using CalsaVik.Core.Localization;
using CalsaVik.Host;

namespace CalsaVik.Tests;

public class InstallOutcomeTests
{
    [Theory]
    [InlineData((int)InstallProblem.Cancelled, "", 0, "Installation cancelled: administrator rights are needed.")]
    [InlineData((int)InstallProblem.ExitCode, "", 5, "Installation failed: the installer exited with code 5")]
    [InlineData((int)InstallProblem.Failed, "disk full", 0, "Installation failed: disk full")]
    [InlineData((int)InstallProblem.None, "", 0, "")]
    public void MessageSaysWhyInTheViewersLanguage(int problem, string detail, int code, string expected)
    {
        // Success is set only when the problem value is 0.
        var outcome = new InstallOutcome(problem == 0, (InstallProblem)problem, detail, code);
        Assert.Equal(expected, outcome.Message(Lang.En));
    }
}
