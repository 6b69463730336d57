/*
 * Holds the product's two display names as constants, so every title, dialog and message takes
 * them from one place. The only difference between them is the trailing exclamation mark on the
 * title form.
 */
namespace CalsaVik.Core;

/// <summary>
/// The one place the product's names live. Every program that shows or opens a window must take
/// these from here rather than typing them: when a program had its own copy it showed a stale
/// window title after the brand was corrected.
///
/// <para><see cref="Name"/> is the application title — the main window, the title bar, the
/// notification tag and the dialogs that open outside its handler. <see cref="PlainName"/> is what
/// it is referred to as in ordinary prose: a support message, a notification body.</para>
/// </summary>
public static class Brand
{
    public const string Name = "CalsaVik!";
    public const string PlainName = "CalsaVik";
}
