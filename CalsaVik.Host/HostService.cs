/*
 * Runs as a Windows service that keeps one agent process alive in whichever session owns the
 * console; the agent is this same executable started with --agent. A five-second watchdog timer
 * and the session-change notification both call EnsureAgent. Under _sync, EnsureAgent compares the
 * running agent and its session with the active console, and restarts the agent when either
 * differs. Stop and shutdown set _stopping, halt the timer and kill the agent. Every step is
 * written to a rolling service log in the machine folder.
 */
using CalsaVik.Core;
using CalsaVik.Windows;
using System.ComponentModel;
using System.ServiceProcess;

namespace CalsaVik.Host
{
    internal sealed class HostService : ServiceBase
    {
        public const string Name = "CalsaVik Service";

        /// <summary>
        /// The timer is created disabled. OnStart arms it to fire at once and then every 5 seconds,
        /// and StopAgent disarms it.
        /// </summary>
        private readonly System.Threading.Timer _watchdog;
        private volatile bool _stopping;
        private readonly object _sync = new();
        private System.Diagnostics.Process? _agent;
        /// <summary>
        /// uint.MaxValue marks that no agent is running.
        /// </summary>
        private uint _agentSession = uint.MaxValue;

        public HostService()
        {
            ServiceName = Name;

            /* Ask Windows to tell us about lock/unlock, user switches and
               remote sessions: the agent has to run in whichever session
               currently owns the console, and that changes without notice. */
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;

            _watchdog = new System.Threading.Timer(_ =>
            {
                try { EnsureAgent(); }
                catch (Exception ex) { Log("watchdog: " + ex.Message); }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        protected override void OnStart(string[] args)
        {
            _stopping = false;
            Log("Servizio avviato (versione " + AppUpdate.VersionText + ").");
            _watchdog.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        protected override void OnSessionChange(SessionChangeDescription change)
        {
            Log($"Cambio sessione: {change.Reason} (sessione {change.SessionId}).");
            try { EnsureAgent(); }
            catch (Exception ex) { Log("cambio sessione: " + ex.Message); }
        }

        protected override void OnStop() => StopAgent("servizio in arresto");

        protected override void OnShutdown() => StopAgent("spegnimento del computer");

        /// <summary>
        ///     Launches the agent in the session that currently owns the console,
        ///     relaunching it in the new session after a lock/unlock, a user switch
        ///     or a remote session, and relaunching it after a crash either way.
        /// </summary>
        private void EnsureAgent()
        {
            if (_stopping)
                return;
            // Without an active console session there is nowhere to start the agent, so the check
            // simply waits for a later tick.
            if (SystemSession.ActiveConsole is not { } session)
                return; // nobody has logged on yet

            // The timer thread and the session-change callback can call this at the same time, and
            // the lock keeps them from starting two agents.
            lock (_sync)
            {
                /* Read again under the lock: StopAgent may have stopped the agent meanwhile. */
                if (_stopping)
                    return;
                // An agent that has already exited counts as not running, whatever its session.
                bool running = _agent is { HasExited: false };
                if (running && _agentSession == session)
                    return;
                if (running)
                    Log($"La console è passata alla sessione {session}: riavvio l'agente.");
                else if (_agent is not null)
                    Log("L'agente si è chiuso: lo riavvio.");

                // This always runs, even when no agent is alive, so an exited process is disposed
                // and the session is reset before the new start. A reason is passed only when a
                // live agent is about to be killed.
                StopAgentLocked(reason: running ? "cambio di sessione" : null);
                StartAgentLocked(session);
            }
        }

        private void StartAgentLocked(uint session)
        {
            // On failure, _agent stays null after StopAgentLocked, so the next tick tries again.
            try
            {
                _agent = SystemSession.StartAsSystemIn(
                    session, Environment.ProcessPath!, "--agent");
                _agentSession = session;
                Log($"Agente avviato nella sessione {session} (PID {_agent.Id}).");
            }
            catch (Win32Exception ex)
            {
                Log($"Avvio dell'agente nella sessione {session} non riuscito: {ex.Message} (codice {ex.NativeErrorCode}).");
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                Log("Avvio dell'agente non riuscito: " + ex.Message);
            }
        }

        private void StopAgent(string reason)
        {
            // _stopping is set before the lock is taken, so a concurrent EnsureAgent that already
            // passed its first check still returns inside the lock.
            _stopping = true;
            _watchdog.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_sync)
                StopAgentLocked(reason);
            Log("Servizio fermato: " + reason + ".");
        }

        private void StopAgentLocked(string? reason)
        {
            if (_agent is null)
                return;
            try
            {
                if (!_agent.HasExited)
                {
                    if (reason is not null)
                        Log($"Chiudo l'agente della sessione {_agentSession}: {reason}.");
                    // Kills the whole process tree and waits at most 4 seconds, so stop and
                    // shutdown are not held up indefinitely.
                    _agent.Kill(entireProcessTree: true);
                    _agent.WaitForExit(4_000);
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                /* Already gone, or protected in a way only its session can read. */
            }
            finally
            {
                // This runs whether the kill worked or failed, so the next start always begins
                // with no agent recorded.
                _agent.Dispose();
                _agent = null;
                _agentSession = uint.MaxValue;
            }
        }

        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.MachineFolder);
                string path = Path.Combine(AppPaths.MachineFolder, "service.log");
                // The log keeps the last 499 lines and adds one, so it holds at most 500. For
                // example, at 500 lines the oldest one is dropped.
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).TakeLast(499).ToList() : [];
                lines.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}");
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                /* The log is diagnostics; losing a line must not stop the service. */
            }
        }

        /// <summary>Entry point for the Service Control Manager.</summary>
        public static void RunService() => Run(new HostService());
    }
}
