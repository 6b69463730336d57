/*
 * Shows a top-most modal prompt that asks the local user to allow or decline an incoming session.
 * Its title and warning text depend on the peer's mode, on whether the peer is bound, and on how
 * many sessions are already connected. The constructor builds the controls, stacks them using
 * measured text heights, then sizes the window to fit. A one-second timer counts down from 45 and
 * answers No when it runs out, and OnFormClosed disposes the timer.
 */
using CalsaVik.Core;
using CalsaVik.Core.Localization;
using CalsaVik.Ui;

namespace CalsaVik.Host;

/// <summary>
///     Final local confirmation required before a session is allowed.
/// </summary>
public sealed class ConsentForm : Form
{
    private const int TimeoutSeconds = 45;
    private readonly Label _countdown;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private int _remaining = TimeoutSeconds;

    public ConsentForm(SessionPeer peer, int alreadyConnected = 0)
    {
        Text = L.T("host.consent.window_title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        BackColor = PlankTheme.Surface;
        Icon = PlankTheme.AppIcon();
        ClientSize = new Size(480, 310);

        // Commands mode takes precedence: it picks its own title and warning regardless of Bound
        // or alreadyConnected.
        bool commands = peer.Mode == SessionMode.Commands;
        string title = commands
            ? L.T("host.consent.title_commands", ("name", peer.OperatorName ?? peer.Address))
            : peer.Bound
                ? L.T("host.consent.title_bound", ("name", peer.OperatorName ?? peer.Address))
                : alreadyConnected > 0 ? L.T("host.consent.title_another")
                : L.T("host.consent.title");

        /* A bound operator was already recognized by the secure protocol: say
           who they claim to be without flattening that into a generic link. */
        string origin = peer.Bound
            ? L.T("host.consent.origin_bound", ("address", peer.Address))
            : L.T("host.consent.origin", ("address", peer.Address));
        // When sessions are already open, a pluralised count replaces the usual warning and advice
        // text.
        string warning = commands
            ? L.T("host.consent.warning_commands") + " " + L.T("host.consent.advice_bound")
            : alreadyConnected > 0
                ? L.Plural("host.consent.already_connected", alreadyConnected)
                : L.T("host.consent.warning") + " " + (peer.Bound ? L.T("host.consent.advice_bound") : L.T("host.consent.advice"));

        // Items are laid out explicitly (not a TableLayoutPanel) so translations
        // of any length can grow the form instead of being cut off; the width is
        // fixed, the heights follow the actual text.
        Label label = new()
        {
            Text = title,
            Font = PlankTheme.Font(13, FontStyle.Bold),
            ForeColor = PlankTheme.Blue,
            AutoEllipsis = true
        };
        Label details = new()
        {
            Text = $"{origin}\n\n{warning}",
            Font = PlankTheme.Font(9.5F),
            ForeColor = Color.DimGray
        };
        _countdown = new Label
        {
            Font = PlankTheme.Font(8.5F),
            ForeColor = PlankTheme.Muted
        };
        // Fills the countdown before the first tick, so the label shows the full time from the
        // moment the form appears.
        UpdateCountdown();
        PlankButton decline = PlankTheme.Button(L.T("host.consent.decline"), PlankTheme.Blue, false);
        decline.DialogResult = DialogResult.No;
        PlankButton allow = PlankTheme.Button(L.T("host.consent.allow"), PlankTheme.Magenta, true);
        allow.DialogResult = DialogResult.Yes;

        Card card = new();
        card.Controls.Add(label);
        card.Controls.Add(details);
        card.Controls.Add(_countdown);
        Controls.Add(card);
        Controls.Add(decline);
        Controls.Add(allow);

        // The card is inner + 2 * pad = 448 wide at x 16, which leaves 16 pixels on either side of
        // the 480-wide client area.
        const int inner = 400; // text column inside the card
        const int pad = 24; // left/right padding of the card contents
        label.Bounds = new Rectangle(pad, 22, inner, TitleHeight(label, inner));
        details.Bounds = new Rectangle(pad, label.Bottom + 4, inner,
            Math.Max(112, MainForm.TextHeight(details.Text, details.Font, inner)));
        // The height is measured with the text for the full timeout, so it is set once and stays
        // fixed as the number shrinks.
        _countdown.Bounds = new Rectangle(pad, details.Bottom + 4, inner,
            Math.Max(20, MainForm.TextHeight(L.Plural("host.consent.countdown", TimeoutSeconds),
                _countdown.Font, inner)));
        card.Bounds = new Rectangle(16, 14, inner + 2 * pad, _countdown.Bottom + 20);
        // This must come after the buttons are added to Controls, because LayoutButtons finds the
        // form through them; 206 is the narrowest button width allowed.
        int buttonsTop = LayoutButtons(decline, allow, card.Bottom + 18, 206);
        ClientSize = new Size(480, buttonsTop + 22);
        // Enter and Escape both decline, so only a click on allow grants the session.
        AcceptButton = decline;
        CancelButton = decline;

        _timer.Tick += (_, _) =>
        {
            _remaining--;
            UpdateCountdown();
            // Reaching zero answers No, the same as decline: after 45 ticks _remaining goes from 1
            // to 0, the label shows 0, and then the form closes.
            if (_remaining <= 0)
            {
                DialogResult = DialogResult.No;
                Close();
            }
        };
        _timer.Start(); // see OnFormClosed for disposal
    }

    /// <summary>
    ///     Height of the headline so it never clips a descender, with room for
    ///     two lines when the translation needs them (autosize can truncate
    ///     descenders with AutoEllipsis).
    /// </summary>
    internal static int TitleHeight(Label title, int width)
    {
        int lineHeight = TextRenderer.MeasureText("Ag", title.Font).Height;
        // The height is clamped between 30 pixels and two lines plus 4. With a 23-pixel line the
        // cap is 50, so a title measured at 72 gets 50 and is ellipsised, while one measured at 23
        // is raised to 30.
        return Math.Max(30, Math.Min(MainForm.TextHeight(title.Text, title.Font, width), 2 * lineHeight + 4));
    }

    /// <summary>
    ///     One row when both captions fit, two stacked otherwise, so no
    ///     language can cut a caption. Returns the next free y position.
    /// </summary>
    internal static int LayoutButtons(PlankButton left, PlankButton right, int top, int minWidth)
    {
        Form form = left.FindForm()!;
        int available = form.ClientSize.Width - 40;
        int width = Math.Max(minWidth, Math.Max(left.PreferredTextWidth(), right.PreferredTextWidth()));
        // Both buttons plus a 28-pixel gap must fit between 20-pixel margins. In a 480-wide form,
        // two 206-wide buttons need exactly 440 and fit on one row, while 220-wide ones need 468
        // and are stacked.
        if (2 * width + 28 <= available)
        {
            left.Bounds = new Rectangle(20, top, width, 44);
            right.Bounds = new Rectangle(form.ClientSize.Width - 20 - width, top, width, 44);
            return top + 44;
        }
        // Stacked buttons share one width, capped at the available space, and are placed 52 pixels
        // apart vertically.
        width = Math.Min(width, available);
        left.Bounds = new Rectangle(20, top, width, 44);
        right.Bounds = new Rectangle(20, top + 52, width, 44);
        return top + 96;
    }

    private void UpdateCountdown()
    {
        _countdown.Text = L.Plural("host.consent.countdown", _remaining);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer first keeps the Tick handler from running against a closed form.
        _timer.Stop();
        _timer.Dispose();
        base.OnFormClosed(e);
    }
}
