/*
 * Holds the current brand palette, the logo and the font, plus shared drawing helpers, for a set
 * of owner-drawn controls that read `PlankTheme`'s static colors each time they paint.
 * `ApplyBranding` swaps the palette, then walks every open form and its menus. Any color still
 * equal to an old palette entry becomes the matching new entry, and everything is invalidated so
 * it repaints. The rounded controls clear to their parent's back color and then fill a rounded
 * path, which gives the look of transparent corners.
 */
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CalsaVik.Core;

namespace CalsaVik.Ui;

public static class PlankTheme
{
    /// <summary>
    /// Remembers, per object and property name, which palette index was last written and the ARGB
    /// written. The weak table does not keep controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Dictionary<string, (int Index, int Argb)>> Slots = new();
    /// <summary>
    /// The last branding applied. `ApplyBranding` compares by reference to skip a repeat.
    /// </summary>
    private static CompanyBranding? _branding;
    /// <summary>
    /// Owned here. `BrandLogo` hands out clones, so callers may dispose theirs.
    /// </summary>
    private static Image? _companyLogo;
    /// <summary>
    /// These five colors are replaced by `ApplyBranding`. `Neutral` and `Success` never change.
    /// </summary>
    public static Color Magenta { get; private set; } = Color.FromArgb(231, 29, 115);
    public static Color Blue { get; private set; } = Color.FromArgb(45, 46, 131);
    public static Color Shadow { get; private set; } = Color.FromArgb(237, 237, 237);
    public static readonly Color Neutral = Color.LightGray;
    public static readonly Color Success = Color.LimeGreen;
    public static Color Surface { get; private set; } = Color.White;
    public static Color Muted { get; private set; } = Color.FromArgb(138, 138, 153);
    public const int CardRadius = 25;
    public const int HeaderRadius = 50;

    /// <summary>
    /// Resolved once, on first use of the type: Roboto when installed, otherwise Segoe UI.
    /// </summary>
    private static readonly string Family = FontFamily.Families.Any(f => f.Name.Equals("Roboto", StringComparison.OrdinalIgnoreCase))
        ? "Roboto" : "Segoe UI";

    /// <summary>
    /// Returns an image the caller owns: a clone of the company logo, or a fresh bitmap from the
    /// embedded resource. Returns null when neither exists.
    /// </summary>
    public static Image? BrandLogo()
    {
        if (_companyLogo is not null) return (Image)_companyLogo.Clone();
        return LoadBrandImage("plank-logo.png");
    }

    /// <summary>
    /// Weighted brightness picks the text color. White scores 255 &gt; 160, so it gets near-black
    /// text. The default blue (45,46,131) scores about 13.5+27.0+14.9 ≈ 55, so it gets white.
    /// </summary>
    public static Color ContrastOn(Color color)
        => color.R * .299 + color.G * .587 + color.B * .114 > 160 ? Color.FromArgb(25, 25, 25) : Color.White;

    public static void ApplyBranding(CompanyBranding? branding)
    {
        // Reapplying the same reference (null included) does nothing. Invalid branding leaves the
        // current palette untouched.
        if (branding == _branding || branding is not null && !branding.IsValid()) return;
        Image? logo = null;
        // The logo arrives as base64 and is copied into a standalone bitmap so the stream can
        // close. If one of the filtered exceptions is thrown, the method returns before any state
        // changes.
        if (branding?.Logo is { Length: > 0 } serialized)
        {
            try
            {
                using MemoryStream stream = new(Convert.FromBase64String(serialized));
                using Image image = Image.FromStream(stream, false, true);
                logo = new Bitmap(image);
            }
            catch (Exception exception) when (exception is ArgumentException or ExternalException or OutOfMemoryException)
            {
                return;
            }
        }
        // `before` and `after` list the colors in the same order, so a color found at index i in
        // `before` is replaced by `after[i]`.
        Color[] before = { Blue, Magenta, Surface, Muted, Shadow };
        _branding = branding;
        _companyLogo?.Dispose();
        _companyLogo = logo;
        Blue = ColorTranslator.FromHtml(branding?.Primary ?? CompanyBranding.Default.Primary);
        Magenta = ColorTranslator.FromHtml(branding?.Accent ?? CompanyBranding.Default.Accent);
        Surface = ColorTranslator.FromHtml(branding?.Background ?? CompanyBranding.Default.Background);
        // With custom branding, `Muted` is 45% of the way from `Blue` to `Surface`. For example,
        // blue (0,0,100) on white gives (114,114,169).
        Muted = branding is null ? Color.FromArgb(138, 138, 153) : Mix(Blue, Surface, .45);
        Shadow = branding is null ? Color.FromArgb(237, 237, 237) : Mix(Surface, Blue, .12);
        Color[] after = { Blue, Magenta, Surface, Muted, Shadow };
        // A stored slot whose ARGB still matches wins over searching. Without it, two palette
        // entries that shared a color in the last branding would both map to the first one on the
        // next change. Fully transparent colors pass through unchanged.
        Color Map(object owner, string property, Color value)
        {
            if (value.A == 0) return value;
            Dictionary<string, (int Index, int Argb)> slot = Slots.GetOrCreateValue(owner);
            int position = slot.TryGetValue(property, out var state) && state.Argb == value.ToArgb()
                ? state.Index : Array.FindIndex(before, color => color.ToArgb() == value.ToArgb());
            // Colors outside the old palette are left as set and record no slot.
            if (position < 0) return value;
            slot[property] = (position, after[position].ToArgb());
            return after[position];
        }

        // Drop-down items are not in `Controls`, so nested menu items are walked here.
        void Item(ToolStripItem item)
        {
            item.ForeColor = Map(item, nameof(ToolStripItem.ForeColor), item.ForeColor);
            item.BackColor = Map(item, nameof(ToolStripItem.BackColor), item.BackColor);
            if (item is ToolStripDropDownItem menu)
                foreach (ToolStripItem child in menu.DropDownItems) Item(child);
        }

        // Children are recolored before `RefreshTheme` runs, so that hook sees the new colors.
        // `Invalidate` is needed because owner-drawn controls read the palette only while
        // painting.
        void Visit(Control control)
        {
            control.ForeColor = Map(control, nameof(Control.ForeColor), control.ForeColor);
            control.BackColor = Map(control, nameof(Control.BackColor), control.BackColor);
            if (control is PlankButton button) button.Accent = Map(button, nameof(PlankButton.Accent), button.Accent);
            if (control is PlankTextBox field) field.Accent = Map(field, nameof(PlankTextBox.Accent), field.Accent);
            if (control is LinkLabel link)
            {
                link.LinkColor = Map(link, nameof(LinkLabel.LinkColor), link.LinkColor);
                link.ActiveLinkColor = Map(link, nameof(LinkLabel.ActiveLinkColor), link.ActiveLinkColor);
                link.VisitedLinkColor = Map(link, nameof(LinkLabel.VisitedLinkColor), link.VisitedLinkColor);
            }
            // The header swaps in the new logo.
            if (control is PlankHeader header) header.RefreshBrand();
            if (control is ToolStrip strip)
                foreach (ToolStripItem item in strip.Items) Item(item);
            if (control.ContextMenuStrip is { } menu)
                foreach (ToolStripItem item in menu.Items) Item(item);
            foreach (Control child in control.Controls) Visit(child);
            if (control is IBrandingAware aware) aware.RefreshTheme();
            control.Invalidate();
        }
        // `ToArray` copies the open forms first, so the loop does not run over the live
        // collection.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) Visit(form);
    }

    /// <summary>
    /// Returns a new font on each call, which the caller owns.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular)
        => new(Family, size, style, GraphicsUnit.Point);

    public static PlankButton Button(string text, Color accent, bool filled = true)
        => new(text, accent, filled);

    /// <summary>
    /// The corner diameter is twice the radius, capped at the shorter side and at least 2. A 200x39
    /// box with radius 25 gets d = 39, giving fully round ends. An unrounded corner adds a
    /// zero-length line, so the outline passes through the square corner.
    /// </summary>
    public static GraphicsPath RoundedPath(Rectangle bounds, int radius, bool topLeft = true,
        bool topRight = true, bool bottomRight = true, bool bottomLeft = true)
    {
        int d = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        var path = new GraphicsPath();
        if (topLeft) path.AddArc(bounds.X, bounds.Y, d, d, 180, 90);
        else path.AddLine(bounds.X, bounds.Y, bounds.X, bounds.Y);
        if (topRight) path.AddArc(bounds.Right - d, bounds.Y, d, d, 270, 90);
        else path.AddLine(bounds.Right, bounds.Y, bounds.Right, bounds.Y);
        if (bottomRight) path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0, 90);
        else path.AddLine(bounds.Right, bounds.Bottom, bounds.Right, bounds.Bottom);
        if (bottomLeft) path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90, 90);
        else path.AddLine(bounds.X, bounds.Bottom, bounds.X, bounds.Bottom);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Draws copies shifted down by `depth`…1 pixels with alpha 255 − 6i: depth 3 gives alphas 237,
    /// 243 and 249. The shape the caller then fills on top leaves only the lower edge showing.
    /// </summary>
    public static void DrawSoftShadow(Graphics graphics, Rectangle bounds, int radius, int depth = 3)
    {
        for (int i = depth; i >= 1; i--)
        {
            using var path = RoundedPath(new Rectangle(bounds.X, bounds.Y + i, bounds.Width, bounds.Height), radius);
            using var brush = new SolidBrush(Color.FromArgb(255 - (i * 6), Shadow));
            graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Moves each channel linearly from `color` toward `other` and truncates the result. An amount
    /// of 0 returns `color` and 1 returns `other`. The result is opaque.
    /// </summary>
    public static Color Mix(Color color, Color other, double amount)
        => Color.FromArgb((int)(color.R + ((other.R - color.R) * amount)),
            (int)(color.G + ((other.G - color.G) * amount)),
            (int)(color.B + ((other.B - color.B) * amount)));

    /// <summary>
    /// Returns null when there is no entry assembly or no "app.ico" resource.
    /// </summary>
    public static Icon? AppIcon()
    {
        using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream("app.ico");
        return stream is null ? null : new Icon(stream);
    }

    /// <summary>
    /// Copying into a bitmap lets the resource stream be disposed. An image read with
    /// `Image.FromStream` needs its stream for as long as it lives.
    /// </summary>
    public static Image? LoadBrandImage(string logicalName)
    {
        using var stream = typeof(PlankTheme).Assembly.GetManifestResourceStream(logicalName);
        if (stream is null) return null;
        using Image image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}

/// <summary>
/// A rounded button painted either filled with its accent or as an accent outline on the surface
/// color.
/// </summary>
public class PlankButton : Button
{
    public PlankButton() : this(string.Empty, PlankTheme.Magenta) { }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color Accent { get; set; } = PlankTheme.Magenta;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Filled { get; set; } = true;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color? TextColor { get; set; }
    /// <summary>
    /// Added on each side of the measured text by `PreferredTextWidth`.
    /// </summary>
    public const int TextPadding = 18;
    private bool _autoWidth;
    private int _minWidth;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool AutoWidth
    {
        get => _autoWidth;
        // Turning this on resizes the button at once.
        set { _autoWidth = value; FitText(); }
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int MinWidth
    {
        get => _minWidth;
        set { _minWidth = Math.Max(0, value); FitText(); }
    }

    public int PreferredTextWidth()
        => TextRenderer.MeasureText(Text ?? string.Empty, Font,
            new Size(int.MaxValue, Height), TextFormatFlags.SingleLine).Width + TextPadding * 2;

    /// <summary>
    /// Mouse state read by `OnPaint`.
    /// </summary>
    private bool _hover, _pressed;

    public PlankButton(string text, Color accent, bool filled = true)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Accent = accent;
        Filled = filled;
        Text = text;
        Font = PlankTheme.Font(9.5f, FontStyle.Bold);
        Height = 40;
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        // `OnPaint` clears to the parent's back color, which makes the corners outside the rounded
        // shape look transparent.
        BackColor = Color.Transparent;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        FitText();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        FitText();
    }

    /// <summary>
    /// For example, text 80 px wide with `MinWidth` 120 gives max(120, 80+36) = 120.
    /// </summary>
    private void FitText()
    {
        if (_autoWidth) Width = Math.Max(_minWidth, PreferredTextWidth());
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed state, so dragging out of the button ends the pressed look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        // Capping the radius at half the height turns a 40 px button into a pill with radius 20.
        int radius = Math.Min(PlankTheme.CardRadius, Height / 2);
        using var path = PlankTheme.RoundedPath(bounds, radius);
        Color raw = Enabled ? Accent : PlankTheme.Neutral;
        // Filled: pressed darkens 18% toward black, hover lightens 12% toward white. Outline:
        // pressed and hover tint 88% and 94% toward white, otherwise the surface color. A disabled
        // button uses `Neutral`.
        Color fill = Filled ? _pressed ? PlankTheme.Mix(raw, Color.Black, .18)
            : _hover ? PlankTheme.Mix(raw, Color.White, .12) : raw
            : _pressed ? PlankTheme.Mix(raw, Color.White, .88)
            : _hover ? PlankTheme.Mix(raw, Color.White, .94) : PlankTheme.Surface;
        using var brush = new SolidBrush(fill);
        e.Graphics.FillPath(brush, path);
        if (!Filled)
        {
            using var pen = new Pen(raw, 1.4f);
            e.Graphics.DrawPath(pen, path);
        }
        // An explicit `TextColor` wins. Otherwise filled buttons get a contrasting color and
        // outline buttons get the accent.
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds,
            TextColor ?? (Filled ? PlankTheme.ContrastOn(fill) : raw),
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }
}

/// <summary>
/// A rounded, bordered panel hosting a borderless `TextBox`, whose focus state switches the border
/// to the accent color.
/// </summary>
public class PlankTextBox : Panel
{
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public TextBox Inner => _inner;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color Accent { get; set; }
    private readonly TextBox _inner;
    private bool _focused;

    public PlankTextBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Padding = new Padding(14, 0, 14, 0);
        Accent = PlankTheme.Blue;
        // The inner box is a child control, so `ApplyBranding` reaches and recolors it through
        // `Controls`.
        _inner = new TextBox { BorderStyle = BorderStyle.None, BackColor = PlankTheme.Surface, ForeColor = PlankTheme.Blue, Font = PlankTheme.Font(10f) };
        _inner.GotFocus += Inner_GotFocus;
        _inner.LostFocus += Inner_LostFocus;
        _inner.TextChanged += Inner_TextChanged;
        _inner.KeyDown += Inner_KeyDown;
        Controls.Add(_inner);
        LayoutInner();
    }

    public override string Text
    {
        get => _inner.Text;
        set => _inner.Text = value;
    }

    /// <summary>
    /// `_inner` is still null while the base constructor runs, so the getter falls back to
    /// `base.Font` and the setter does nothing then. Later fonts go only to the inner box.
    /// </summary>
    public override Font Font
    {
        get => _inner?.Font ?? base.Font;
        set { if (_inner is not null) { _inner.Font = value; LayoutInner(); } }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutInner();
    }

    private void LayoutInner()
    {
        // Fills the width minus 28 px of padding, with a floor of 10, and centers the box
        // vertically. A 40 px panel with a 20 px box gives `Top` 10.
        _inner.Width = Math.Max(10, Width - Padding.Horizontal);
        _inner.Left = Padding.Left;
        _inner.Top = Math.Max(0, (Height - _inner.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        int radius = Math.Min(PlankTheme.CardRadius, Height / 2);
        using var path = PlankTheme.RoundedPath(bounds, radius);
        using var fill = new SolidBrush(PlankTheme.Surface);
        e.Graphics.FillPath(fill, path);
        // When focused, the border is drawn 1.6 px in the accent; otherwise 1.2 px in `Shadow`.
        using var pen = new Pen(_focused ? Accent : PlankTheme.Shadow, _focused ? 1.6f : 1.2f);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// This hides `Control.Focus`, so it takes effect only when called through a `PlankTextBox`
    /// reference.
    /// </summary>
    public new void Focus() => _inner.Focus();
    private void Inner_GotFocus(object? sender, EventArgs e) { _focused = true; Invalidate(); }
    private void Inner_LostFocus(object? sender, EventArgs e) { _focused = false; Invalidate(); }
    /// <summary>
    /// Forwards the inner box's events, so handlers on the panel's `TextChanged` and `KeyDown`
    /// fire.
    /// </summary>
    private void Inner_TextChanged(object? sender, EventArgs e) => OnTextChanged(EventArgs.Empty);
    private void Inner_KeyDown(object? sender, KeyEventArgs e) => OnKeyDown(e);
}

/// <summary>
/// A padded panel drawn as a rounded surface over a soft shadow.
/// </summary>
public class Card : Panel
{
    public Card()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = PlankTheme.Surface;
        Padding = new Padding(24);
    }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = PlankTheme.CardRadius;

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        // The body ends at `Height` − 5, which leaves room below for the default 3 px shadow.
        var bounds = new Rectangle(1, 1, Width - 3, Height - 6);
        PlankTheme.DrawSoftShadow(e.Graphics, bounds, Radius);
        using var path = PlankTheme.RoundedPath(bounds, Radius);
        using var brush = new SolidBrush(PlankTheme.Surface);
        e.Graphics.FillPath(brush, path);
        using var pen = new Pen(PlankTheme.Shadow);
        e.Graphics.DrawPath(pen, path);
        base.OnPaint(e);
    }
}

/// <summary>
/// A top-docked header with the brand logo, or the brand name when no logo loads, on the left and a
/// right-aligned subtitle.
/// </summary>
public class PlankHeader : Panel
{
    public PlankHeader() : this(string.Empty) { }
    private readonly Label _subtitle = new();
    private readonly PictureBox _logo = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom,
        Bounds = new Rectangle(22, 16, 118, 36),
        BackColor = Color.Transparent
    };
    /// <summary>
    /// The x position where the logo area ends. The subtitle is kept right of it unless the 40 px
    /// minimum width forces otherwise.
    /// </summary>
    private const int LogoRight = 150;
    /// <summary>The name shown in place of the logo when none could be loaded.</summary>
    private Label? _name;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Subtitle
    {
        get => _subtitle.Text;
        set { _subtitle.Text = value; LayoutSubtitle(); }
    }

    public PlankHeader(string subtitle)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = PlankTheme.Surface;
        Dock = DockStyle.Top;
        Height = 74;
        // `_name` is set only when there is no logo, and `RefreshBrand` toggles between logo and
        // name only in that case.
        Image? logo = PlankTheme.BrandLogo();
        if (logo is not null) { _logo.Image = logo; Controls.Add(_logo); }
        else Controls.Add(_name = new Label
        {
            Text = Brand.Name,
            Font = PlankTheme.Font(17, FontStyle.Bold),
            ForeColor = PlankTheme.Blue,
            AutoSize = true,
            Location = new Point(22, 20)
        });
        _subtitle.Text = subtitle;
        _subtitle.Font = PlankTheme.Font(9.5f, FontStyle.Bold);
        _subtitle.ForeColor = PlankTheme.Magenta;
        _subtitle.AutoSize = false;
        _subtitle.BackColor = Color.Transparent;
        _subtitle.TextAlign = ContentAlignment.MiddleRight;
        _subtitle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Controls.Add(_subtitle);
        LayoutSubtitle();
    }

    /// <summary>
    /// The old image is disposed only after the new clone is assigned, so the picture box never
    /// holds a disposed image.
    /// </summary>
    internal void RefreshBrand()
    {
        Image? previous = _logo.Image;
        _logo.Image = PlankTheme.BrandLogo();
        // A header built without an image shows its name while no logo is at hand.
        if (_name is not null)
        {
            if (_logo.Parent is null) Controls.Add(_logo);
            _logo.Visible = _logo.Image is not null;
            _name.Visible = _logo.Image is null;
        }
        previous?.Dispose();
    }

    /// <summary>
    /// The header owns its logo image and disposes it here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logo.Image?.Dispose();
            _logo.Image = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutSubtitle();
    }

    private void LayoutSubtitle()
    {
        // The width is the text width + 4, capped to the space right of `LogoRight` minus a 24 px
        // margin. For example, width 600 with 100 px of text gives 104, placed at x = 472.
        int width = Math.Min(Math.Max(40, Width - 24 - LogoRight),
            TextRenderer.MeasureText(_subtitle.Text, _subtitle.Font).Width + 4);
        _subtitle.AutoEllipsis = true;
        _subtitle.Bounds = new Rectangle(Width - 24 - width, 24, width, 22);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        // The shape spills `HeaderRadius` past the top, left and right, so only the bottom corners
        // are visible. Its bottom stops at `Height` − 5 to leave room for the 4 px shadow.
        var card = new Rectangle(-PlankTheme.HeaderRadius, -PlankTheme.HeaderRadius,
            Width + (PlankTheme.HeaderRadius * 2) - 1, Height + PlankTheme.HeaderRadius - 5);
        PlankTheme.DrawSoftShadow(e.Graphics, card, PlankTheme.HeaderRadius, 4);
        using var path = PlankTheme.RoundedPath(card, PlankTheme.HeaderRadius,
            topLeft: false, topRight: false);
        using var brush = new SolidBrush(PlankTheme.Surface);
        e.Graphics.FillPath(brush, path);
        using var pen = new Pen(PlankTheme.Shadow);
        e.Graphics.DrawPath(pen, path);
        base.OnPaint(e);
    }
}

/// <summary>
/// A filled circle in `ForeColor`, which starts as `Neutral`.
/// </summary>
public class StatusDot : Control
{
    public StatusDot()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(14, 14);
        ForeColor = PlankTheme.Neutral;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.FillEllipse(brush, 0, 0, Width - 1, Height - 1);
    }
}

public class PlankBanner : Panel
{
    public PlankBanner()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Height = 50;
        Padding = new Padding(28, 0, 24, 0);
        BackColor = PlankTheme.Magenta;
    }

    /// <summary>
    /// Insets the pill 10 px left, 11 right, 2 top and 6 bottom, never shrinking below 1 px.
    /// </summary>
    public Rectangle PillBounds => new(10, 2, Math.Max(1, Width - 21), Math.Max(1, Height - 8));

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? PlankTheme.Surface);
        // `BackColor` fills only the pill, and the area outside it shows the parent's color.
        using var path = PlankTheme.RoundedPath(PillBounds, PlankTheme.CardRadius);
        using var fill = new SolidBrush(BackColor);
        e.Graphics.FillPath(fill, path);
        base.OnPaint(e);
    }
}
