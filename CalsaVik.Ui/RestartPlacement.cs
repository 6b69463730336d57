/*
 * Builds a command-line switch recording a visible form's top-left corner and whether it is
 * minimized, and `Apply` reads that switch back to place a new form. The position is used only if
 * it would land on some monitor.
 */
using System.Globalization;

namespace CalsaVik.Ui;

/// <summary>Moves an upgraded window back to the same monitor and minimized state.</summary>
public static class RestartPlacement
{
    private const string Switch = "--window";

    public static string Arguments(Form form)
    {
        if (!form.Visible) return string.Empty;
        bool minimized = form.WindowState == FormWindowState.Minimized;
        Point location = form.WindowState == FormWindowState.Normal
            ? form.Location : form.RestoreBounds.Location;
        // Gives text such as " --window 100,-8,1". The leading space lets it be appended to other
        // arguments, and invariant culture keeps the numbers parseable by `Apply`.
        return string.Create(CultureInfo.InvariantCulture,
            $" {Switch} {location.X},{location.Y},{(minimized ? 1 : 0)}");
    }

    public static void Apply(Form form, string[] args)
    {
        int switchIndex = Array.IndexOf(args, Switch);
        // A missing switch, or one with no value after it, leaves the default placement.
        if (switchIndex < 0 || switchIndex + 1 >= args.Length) return;
        string[] value = args[switchIndex + 1].Split(',');
        if (value.Length != 3 || !int.TryParse(value[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int x) ||
            !int.TryParse(value[1], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int y)) return;

        // The 120x40 box stands in for the title bar. Coordinates from a monitor that is no longer
        // attached are ignored.
        var titleBar = new Rectangle(x, y, 120, 40);
        if (Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(titleBar)))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(x, y);
        }
        // The minimized flag is applied even when the position was rejected.
        if (value[2] == "1") form.WindowState = FormWindowState.Minimized;
    }
}
