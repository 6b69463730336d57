namespace CalsaVik.Ui;

using System.Threading;
using System.Windows.Forms;

/// The instance lock. Two copies in one session would both answer for the same machine
/// and fight over its identity. A second activation hands the request to the running
/// instance and leaves.
public sealed class SingleInstance : IDisposable
{
    readonly Mutex _mutex;
    readonly EventWaitHandle _show;
    RegisteredWaitHandle? _registration;

    SingleInstance(Mutex mutex, EventWaitHandle show)
    {
        _mutex = mutex;
        _show = show;
    }

    /// Takes the lock, or, if another instance already holds it, asks that instance to
    /// show its window and returns null, for the caller to exit on.
    ///
    /// Local\\, not Global\\: the lock and its show event are per session.
    public static SingleInstance? TryAcquire(string name, TimeSpan wait)
    {
        var mutex = new Mutex(false, "Local\\" + name);

        bool owned;
        // An abandoned mutex still gives this caller ownership, so a holder that exited without
        // releasing it does not block the next launch.
        try     { owned = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { owned = true; }

        if (!owned)
        {
            mutex.Dispose();

            // If the holder has not created the show event yet, nothing is signalled and null is
            // still returned.
            if (EventWaitHandle.TryOpenExisting("Local\\" + name + ".Show", out var show))
                using (show) show.Set();

            return null;
        }

        // AutoReset: each Set wakes the registered wait once, then the event resets itself.
        return new SingleInstance(mutex, new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + name + ".Show"));
    }

    /// Calls back when a later instance asks for the window. BeginInvoke: the
    /// wait runs on a pool thread, which must not touch the form itself.
    public void OnShowRequested(Control target, Action show) => _registration = ThreadPool.RegisterWaitForSingleObject(
        _show, (_, _) => { try { if (target.IsHandleCreated) target.BeginInvoke(show); } catch (InvalidOperationException) { } }, null, Timeout.Infinite, false);

    public void Dispose()
    {
        // Unregister first, so the wait stops before its event is disposed.
        _registration?.Unregister(null);
        _show.Dispose();
        // A mutex can only be released by the thread that acquired it, so dispose on the thread
        // that called TryAcquire.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
