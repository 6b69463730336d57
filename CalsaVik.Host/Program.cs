using CalsaVik.Core.Localization;
using CalsaVik.Ui;

namespace CalsaVik.Host;

internal static class Program
{
    /// <summary>
    ///     No switch: the window a person starts. --agent: the copy the service
    ///     starts in the console session. --service, --install and --update: the
    ///     service itself, the elevated install run and the system's update task.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            HostService.RunService();
            return 0;
        }
        if (args.Contains("--install"))
            return Installation.Install();
        if (args.Contains("--update"))
            return Installation.Update();

        bool agent = args.Contains("--agent");
        HostBindingStore.Machine = agent;
        ApplicationConfiguration.Initialize();

        /* The agent waits for an ad-hoc copy in its session to close; a restart
           after an update waits for the copy it replaces; a second start by hand
           shows the running window and leaves. */
        TimeSpan wait = agent ? Timeout.InfiniteTimeSpan
            : args.Contains("--window") ? TimeSpan.FromSeconds(10) : TimeSpan.Zero;
        SingleInstance? instance;
        try { instance = SingleInstance.TryAcquire("CalsaVik.Host", wait); }
        catch (UnauthorizedAccessException) { return 0; } // the lock belongs to the installed agent
        if (instance is null)
            return 0;

        using (instance)
        {
            UserActivity.Install();
            CurrentLang.Value = ClientLanguage.SavedChoice() ?? CurrentLang.Value;
            using MainForm form = new(agent);
            RestartPlacement.Apply(form, args);
            instance.OnShowRequested(form, form.ShowRequested);
            Application.Run(form);
        }
        return 0;
    }
}
