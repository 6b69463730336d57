using System;
using System.Drawing;
using System.Windows.Forms;
using CalsaVik.Core;

namespace CalsaVik.Ui;

public sealed record ChatLabels(string Placeholder, string Send, string You, string Empty);

/// A chat thread above a text box and its send button. It clears the text box
/// on use and puts the caret back.
public sealed class ChatPanel : Panel
{
    private readonly RichTextBox _log = new();
    private readonly PlankTextBox _input = new();
    private readonly PlankButton _send;
    private ChatLabels _labels;
    /// <summary>
    /// True while the log shows the Empty label instead of entries.
    /// </summary>
    private bool _empty = true;

    public event Action<string>? Send;

    public ChatPanel(ChatLabels labels)
    {
        _labels = labels;
        BackColor = PlankTheme.Surface;
        Padding = new Padding(12, 8, 12, 12);

        _send = PlankTheme.Button(labels.Send, PlankTheme.Magenta, filled: true);
        _send.Height = 40;
        _send.MinWidth = 96;
        _send.AutoWidth = true;
        _send.Click += (_, _) => Commit();

        // Enter sends, shift-enter breaks the line.
        _input.Accent = PlankTheme.Blue;
        // Multiline is needed so that Shift+Enter can insert a line break.
        _input.Inner.Multiline = true;
        _input.Inner.PlaceholderText = labels.Placeholder;
        _input.Height = 40;
        _input.Inner.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || e.Shift) return;
            // Without this, Enter would also put a newline into the box.
            e.SuppressKeyPress = true;
            Commit();
        };

        // The text box takes the width the button leaves it - measured, so a
        // wide label (ru/de) keeps its space instead of being drawn at a
        // fixed 96px over the text box's right edge.
        var bottom = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = PlankTheme.Surface,
        };
        bottom.Controls.Add(_input);
        bottom.Controls.Add(_send);
        bottom.Resize += (_, _) =>
        {
            _send.Location = new Point(bottom.ClientSize.Width - _send.Width, 8);
            // The box fills the space left of the button, with a 10px gap and at least 40px. For
            // example, a 400px bar and a 120px button put the button at x=280 and make the box
            // 270px wide.
            _input.Bounds = new Rectangle(0, 8, Math.Max(40, _send.Left - 10), 40);
        };

        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = PlankTheme.Surface;
        _log.Font = PlankTheme.Font(9.5f);
        _log.ReadOnly = true;
        _log.TabStop = false;
        _log.WordWrap = true;
        _log.ScrollBars = RichTextBoxScrollBars.Vertical;
        _log.DetectUrls = false;
        _log.Text = labels.Empty;
        _log.ForeColor = PlankTheme.Muted;

        // The log is added before the bottom bar so the bar docks first and the log fills the
        // rest.
        Controls.Add(_log);
        Controls.Add(bottom);
    }

    public void FocusInput() => _input.Focus();

    /// Relabels the empty state in place while there is nothing to say.
    public void SetEmptyText(string text)
    {
        // The new text shows now only while the thread is empty. Otherwise it appears at the next
        // Clear.
        _labels = _labels with { Empty = text };
        if (_empty) _log.Text = text;
    }

    /// Starts over with an empty thread and an empty text box.
    public void Clear()
    {
        _log.Clear();
        _log.Text = _labels.Empty;
        _log.ForeColor = PlankTheme.Muted;
        _empty = true;
        _input.Text = string.Empty;
    }

    public void Append(ChatEntry entry, bool mine)
    {
        if (_empty)
        {
            // The Empty label is removed before the first real line.
            _log.Clear();
            _empty = false;
        }
        // The caret goes to the end so the selection colour and font apply to the appended text,
        // wherever a click left it.
        _log.SelectionStart = _log.TextLength;

        _log.SelectionColor = PlankTheme.Muted;
        _log.SelectionFont = PlankTheme.Font(8f);
        _log.AppendText($"{entry.At:HH:mm}  ");

        _log.SelectionColor = mine ? PlankTheme.Magenta : PlankTheme.Blue;
        _log.SelectionFont = PlankTheme.Font(9.5f, FontStyle.Bold);
        _log.AppendText((mine ? _labels.You : entry.From) + Environment.NewLine);

        _log.SelectionColor = PlankTheme.Blue;
        _log.SelectionFont = PlankTheme.Font(9.5f);
        _log.AppendText(entry.Text + Environment.NewLine + Environment.NewLine);
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    /// A line from the app, set apart from both sides of the conversation.
    public void AppendNotice(string text)
    {
        if (_empty)
        {
            _log.Clear();
            _empty = false;
        }
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = PlankTheme.Muted;
        _log.SelectionFont = PlankTheme.Font(8.5f, FontStyle.Italic);
        _log.AppendText(text + Environment.NewLine + Environment.NewLine);
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    private void Commit()
    {
        // The box is cleared and refocused even when the cleaned text is empty. Only non-empty
        // text raises Send.
        var text = ChatText.Clean(_input.Text);
        _input.Text = string.Empty;
        _input.Focus();
        if (text.Length > 0) Send?.Invoke(text);
    }
}
