using CalsaVik.Core;
using CalsaVik.Core.Localization;
using CalsaVik.Ui;
using CalsaVik.Windows;
using System.Security.Cryptography;

namespace CalsaVik.Host;

/// <summary>
///     The host's window: what the person reads out to be helped (session ID
///     and PIN), the relay state, the chat with the operator, the switches for
///     paired operators and the log. It creates and runs the session server,
///     the relay agent and the updates.
/// </summary>
public sealed class MainForm : Form
{
    private const int LeftWidth = 300;

    private readonly bool _agentMode;
    private readonly RelayEndpoint _endpoint = RelayConfig.Load();
    private readonly CancellationTokenSource _cts = new();
    private readonly string _pin = RandomNumberGenerator.GetInt32(0, (int)Math.Pow(10, RelayProtocol.PinDigits))
        .ToString(new string('0', RelayProtocol.PinDigits));
    private readonly HostServer _server;
    private readonly RelayHostAgent _relay;
    private readonly HostUpdates _updates;
    private readonly List<SessionPeer> _peers = [];
    private readonly BrandingController _branding;
    private RelayState _state = RelayState.Offline;
    private bool _restartPending;

    private readonly ToolStripMenuItem _language;
    private readonly PlankHeader _header = new();
    private readonly Label _readOut = new();
    private readonly Label _idCaption = new();
    private readonly Label _id = new() { Text = "··· ··· ···" };
    private readonly Label _pinCaption = new();
    private readonly Label _pinText = new();
    private readonly StatusDot _dot = new();
    private readonly Label _stateText = new();
    private readonly CheckBox _allowBound = new();
    private readonly CheckBox _unattended = new();
    private readonly CheckBox _shareActivity = new();
    private readonly CheckBox _allowPreview = new();
    private readonly Label _chatCaption = new();
    private readonly ChatPanel _chat;
    private readonly Label _logCaption = new();
    private readonly ListBox _log = new();

    public MainForm(bool agent)
    {
        _agentMode = agent;
        bool installed = agent || Installation.IsInstalledCopy;

        _server = new HostServer(() => new ScreenCapturer(), new InputInjector())
        {
            Consent = AskConsent,
            Unattended = () => HostBindingStore.Unattended,
            AllowBound = () => HostBindingStore.AllowBound,
            Installed = installed,
            Install = installed ? null : Installation.InstallAsync,
        };
        _relay = new RelayHostAgent(_server)
        {
            PinProvider = () => _pin,
            BindingsProvider = HostBindingStore.Announced,
            BindingLookup = HostBindingStore.Find,
            MetricsProvider = new SystemMonitor().Metrics,
            InventoryProvider = () => InventoryCollector.Collect(HostBindingStore.ShareActivity, HostBindingStore.AllowPreview),
        };
        _server.BindingGranted = bound =>
        {
            HostBindingStore.Add([new PendingBinding(bound.BindingId, bound.UserId, bound.Name, bound.Secret)]);
            _relay.RefreshRegistration(); // announce the new pairing
        };
        _server.SessionId = () => _relay.SessionId ?? string.Empty;
        /* Only LocalSystem may send Ctrl+Alt+Del by default: the agent the service starts does; the
           copy a person starts says it cannot. */
        _server.SecureAttention = () =>
        {
            if (_agentMode)
                SystemSession.SendSecureAttention();
            else
                OnUi(() => AddLine(new LogLine(LogSeverity.Warning, L.T("host.main.sas_unavailable"))));
        };
        _updates = new HostUpdates(_endpoint, installed);
        ApplyProviders();

        Text = L.T("host.main.title");
        Icon = PlankTheme.AppIcon();
        BackColor = PlankTheme.Surface;
        Font = PlankTheme.Font(9.5F);
        ClientSize = new Size(900, 600);
        MinimumSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterScreen;

        _chat = new ChatPanel(new ChatLabels(L.T("host.chat.placeholder"), L.T("host.chat.send"),
            L.T("host.chat.you"), L.T("host.chat.empty"))) { Dock = DockStyle.Fill };
        _language = LanguageMenu.Create(lang =>
        {
            ClientLanguage.Save(lang);
            Relabel();
        });
        MenuStrip menu = new() { BackColor = PlankTheme.Surface };
        menu.Items.Add(_language);
        MainMenuStrip = menu;

        Controls.Add(BuildBody());
        Controls.Add(_header);
        Controls.Add(menu);
        Relabel();
        Wire();

        _branding = new BrandingController(this, BrandingScope,
            (_, ct) => FetchBrandingAsync(_endpoint, BrandingScope() ?? string.Empty, ct), "host-branding.json");
    }

    private Control BuildBody()
    {
        foreach (Label caption in new[] { _idCaption, _pinCaption })
        {
            caption.Font = PlankTheme.Font(9F, FontStyle.Bold);
            caption.ForeColor = PlankTheme.Muted;
            caption.AutoSize = true;
            caption.Margin = new Padding(0, 10, 0, 0);
        }
        _id.Font = PlankTheme.Font(24F, FontStyle.Bold);
        _id.ForeColor = PlankTheme.Blue;
        _pinText.Text = $"{_pin[..3]} {_pin[3..]}";
        _pinText.Font = PlankTheme.Font(24F, FontStyle.Bold);
        _pinText.ForeColor = PlankTheme.Magenta;
        _readOut.ForeColor = PlankTheme.Blue;
        _stateText.ForeColor = PlankTheme.Blue;
        foreach (Label label in new[] { _id, _pinText, _readOut, _stateText })
        {
            label.AutoSize = true;
            label.MaximumSize = new Size(LeftWidth - 60, 0);
        }
        _dot.Margin = new Padding(0, 4, 6, 0);
        FlowLayoutPanel stateRow = new() { AutoSize = true, WrapContents = false, BackColor = PlankTheme.Surface, Margin = new Padding(0, 12, 0, 12) };
        stateRow.Controls.Add(_dot);
        stateRow.Controls.Add(_stateText);

        FlowLayoutPanel left = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = PlankTheme.Surface,
        };
        left.Controls.AddRange([_readOut, _idCaption, _id, _pinCaption, _pinText, stateRow,
            _allowBound, _unattended, _shareActivity, _allowPreview]);
        Card card = new() { Dock = DockStyle.Fill, Padding = new Padding(20) };
        card.Controls.Add(left);

        foreach (Label caption in new[] { _chatCaption, _logCaption })
        {
            caption.Font = PlankTheme.Font(9F, FontStyle.Bold);
            caption.ForeColor = PlankTheme.Muted;
            caption.AutoSize = true;
            caption.Margin = new Padding(12, 4, 0, 0);
        }
        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.Font = PlankTheme.Font(8.5F);
        _log.ForeColor = PlankTheme.Blue;
        _log.BackColor = PlankTheme.Surface;
        _log.HorizontalScrollbar = true;
        _log.IntegralHeight = false;
        _log.Margin = new Padding(12, 4, 0, 0);

        TableLayoutPanel right = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = PlankTheme.Surface };
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        right.Controls.Add(_chatCaption, 0, 0);
        right.Controls.Add(_chat, 0, 1);
        right.Controls.Add(_logCaption, 0, 2);
        right.Controls.Add(_log, 0, 3);

        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), BackColor = PlankTheme.Surface };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LeftWidth));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.Controls.Add(card, 0, 0);
        body.Controls.Add(right, 1, 0);
        return body;
    }

    /// <summary>Height of a text wrapped at the given width.</summary>
    internal static int TextHeight(string text, Font font, int width)
        => TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;

    /// <summary>Puts every text in the current language.</summary>
    private void Relabel()
    {
        Text = L.T("host.main.title");
        _language.Text = L.T("client.lang.menu");
        _header.Subtitle = L.T("host.main.subtitle");
        _readOut.Text = L.T("host.main.read_out");
        _idCaption.Text = L.T("host.main.id");
        _pinCaption.Text = L.T("host.main.pin");
        _chatCaption.Text = L.T("host.main.chat");
        _logCaption.Text = L.T("host.main.log");
        _chat.SetEmptyText(L.T("host.chat.empty"));
        Switch(_allowBound, "host.main.allow_bound");
        Switch(_unattended, "host.main.unattended");
        Switch(_shareActivity, "host.main.share_activity");
        Switch(_allowPreview, "host.main.allow_preview");
        ShowState();
    }

    private static void Switch(CheckBox box, string key)
    {
        box.Text = L.T(key);
        box.AutoSize = false;
        box.Width = LeftWidth - 60;
        box.Height = TextHeight(box.Text, box.Font, box.Width - 24) + 8;
    }

    private void Wire()
    {
        _allowBound.Checked = HostBindingStore.AllowBound;
        _unattended.Checked = HostBindingStore.Unattended;
        _shareActivity.Checked = HostBindingStore.ShareActivity;
        _allowPreview.Checked = HostBindingStore.AllowPreview;
        _allowBound.CheckedChanged += (_, _) =>
        {
            HostBindingStore.AllowBound = _allowBound.Checked;
            _relay.RefreshRegistration(); // the announced pairings change
        };
        _unattended.CheckedChanged += (_, _) => HostBindingStore.Unattended = _unattended.Checked;
        _shareActivity.CheckedChanged += (_, _) =>
        {
            HostBindingStore.ShareActivity = _shareActivity.Checked;
            ApplyProviders();
        };
        _allowPreview.CheckedChanged += (_, _) =>
        {
            HostBindingStore.AllowPreview = _allowPreview.Checked;
            ApplyProviders();
        };

        _relay.Line += line => OnUi(() => AddLine(line));
        _server.Line += line => OnUi(() => AddLine(line));
        _updates.Line += line => OnUi(() => AddLine(line));
        _relay.StateChanged += (state, id) => OnUi(() =>
        {
            _state = state;
            if (id is not null)
                _id.Text = RelayProtocol.FormatSessionId(id);
            ShowState();
        });
        _server.SessionStarted += peer => OnUi(() => SessionsChanged(() => _peers.Add(peer)));
        _server.SessionEnded += peer => OnUi(() => SessionsChanged(() => _peers.Remove(peer)));
        _server.ChatReceived += (_, entry) => OnUi(() =>
        {
            _chat.Append(entry, false);
            Attention.Request(this);
        });
        _server.MailReceived += (name, text) => OnUi(() =>
        {
            _chat.Append(new ChatEntry(DateTimeOffset.Now, name, text), false);
            Attention.Request(this);
        });
        _chat.Send += SendChat;

        _relay.VersionRejected += _updates.CheckUrgently;
        _updates.Ready += _ => OnUi(() => _restartPending = true);
        System.Windows.Forms.Timer restart = new() { Interval = 15_000 };
        restart.Tick += (_, _) =>
        {
            if (!_restartPending || _peers.Count > 0 || !UserActivity.QuietForRestart)
                return;
            restart.Stop();
            /* The service starts its agent again from the new file. */
            if (!_agentMode)
                SelfUpdate.Restart(Environment.ProcessPath!, RestartPlacement.Arguments(this));
            Close();
        };
        restart.Start();
        Disposed += (_, _) => restart.Dispose();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!_endpoint.IsConfigured)
        {
            AddLine(new LogLine(LogSeverity.Warning, L.T("client.relay.not_configured")));
            return;
        }
        _ = _relay.RunAsync(_endpoint, _cts.Token);
        _updates.Start(_cts.Token);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cts.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>A later start of the program asked for this window.</summary>
    internal void ShowRequested()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>The activity figures and the preview go out only while their switch is on.</summary>
    private void ApplyProviders()
    {
        _relay.ActivityProvider = HostBindingStore.ShareActivity ? InventoryCollector.Activity : null;
        _relay.PreviewProvider = HostBindingStore.AllowPreview ? ScreenPreview.Capture : null;
        _relay.InventoryChanged(); // the inventory carries both switches
    }

    private void SessionsChanged(Action change)
    {
        change();
        _updates.Paused = _peers.Count > 0;
        ShowState();
        _ = _branding.RefreshAsync();
    }

    private void ShowState()
    {
        (Color color, string text) = _peers.Count > 0
            ? (PlankTheme.Blue, L.T("host.main.state.in_session", ("name", _peers[^1].ChatName)))
            : _state switch
            {
                RelayState.Ready => (PlankTheme.Success, L.T("host.main.state.ready")),
                RelayState.Connecting => (PlankTheme.Neutral, L.T("host.main.state.connecting")),
                _ => (PlankTheme.Magenta, L.T("host.main.state.offline")),
            };
        _dot.ForeColor = color;
        _dot.Invalidate();
        _stateText.Text = text;
    }

    private void AddLine(LogLine line)
    {
        _log.Items.Add($"{DateTime.Now:HH:mm:ss}  {(line.Severity == LogSeverity.Warning ? "⚠ " : "")}{line.Text}");
        while (_log.Items.Count > 500)
            _log.Items.RemoveAt(0);
        _log.TopIndex = _log.Items.Count - 1;
    }

    /// <summary>To the connected viewer; with none, as a letter to the paired operators.</summary>
    private async void SendChat(string text)
    {
        ChatEntry entry = new(DateTimeOffset.Now, string.Empty, text);
        if (_server.SendChat(text))
        {
            _chat.Append(entry, true);
            return;
        }
        if (!_relay.Available)
        {
            _chat.AppendNotice(L.T("host.chat.nobody"));
            return;
        }
        _chat.Append(entry, true);
        try
        {
            MailStatus status = await _relay.SendAsync(text, _cts.Token);
            if (status != MailStatus.Delivered)
                _chat.AppendNotice(status switch
                {
                    MailStatus.Held => L.T("host.chat.held"),
                    MailStatus.Offline => L.T("host.chat.offline"),
                    MailStatus.Full => L.T("host.chat.full"),
                    _ => L.T("host.chat.refused"),
                });
        }
        catch (OperationCanceledException) { } // closing
    }

    private Task<bool> AskConsent(SessionPeer peer, int connected) => Task.Run(() => Invoke(() =>
    {
        Attention.Request(this);
        using ConsentForm form = new(peer, connected);
        return form.ShowDialog(this) == DialogResult.Yes;
    }));

    /// <summary>The branding grant of the operator connected last, if they have one.</summary>
    private string? BrandingScope()
    {
        for (int i = _peers.Count - 1; i >= 0; i--)
            if (_peers[i].BrandingGrant.Length > 0)
                return _peers[i].BrandingGrant;
        return null;
    }

    /// <summary>Asks the relay for the company look a branding grant stands for.</summary>
    private static async Task<CompanyBranding?> FetchBrandingAsync(RelayEndpoint endpoint, string grant, CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using RelayTunnel tunnel = await RelayTunnel.OpenAsync(endpoint, timeout.Token);
        await RelayProtocol.SendAsync(tunnel.Stream,
            new MsgWriter((byte)RelayOpcode.BrandingRequest).Byte(1).Str(grant), timeout.Token);
        MsgReader reply = await RelayProtocol.ReceiveAsync(tunnel.Stream, timeout.Token)
            ?? throw new IOException(L.T("client.relay.closed"));
        if (reply.Opcode == (byte)RelayOpcode.Error)
        {
            RelayError error = (RelayError)reply.Byte();
            throw new RelayException(error, RelayProtocol.DescribeError(error, reply.Str()));
        }
        if (reply.Opcode != (byte)RelayOpcode.BrandingResult)
            throw new IOException(L.T("client.relay.unexpected_reply"));
        return CompanyBranding.Parse(reply.Str());
    }

    private void OnUi(Action action)
    {
        try
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }
        catch (InvalidOperationException) { } // closing
    }
}
