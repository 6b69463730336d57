namespace CalsaVik.Ui;

/// A window that draws chrome from PlankTheme, so a palette change repaints it
/// without a restart.
public interface IBrandingAware
{
    /// <summary>
    /// Each implementing window repaints its own chrome when this is called.
    /// </summary>
    void RefreshTheme();
}
