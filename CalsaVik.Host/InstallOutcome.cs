/*
 * Holds the result of a setup attempt and turns its problem kind into a localized message in the
 * given language.
 */
using CalsaVik.Core.Localization;

namespace CalsaVik.Host;

internal sealed record InstallOutcome(
    bool Ok,
    InstallProblem Problem = InstallProblem.None,
    string Detail = "",
    int ExitCode = 0)
{
    /// <summary>
    /// None, or any kind not listed, yields an empty string; ExitCode puts the localized exit-code
    /// text in as the detail of the general failure message.
    /// </summary>
    public string Message(Lang lang) => Problem switch
    {
        InstallProblem.NotStarted => L.T(lang, "host.setup.start_failed"),
        InstallProblem.Cancelled => L.T(lang, "host.setup.not_admin"),
        InstallProblem.Failed => L.T(lang, "host.setup.failed", ("detail", Detail)),
        InstallProblem.ExitCode => L.T(lang, "host.setup.failed", ("detail", L.T(lang, "host.setup.exit_code", ("code", ExitCode)))),
        _ => string.Empty,
    };
}
