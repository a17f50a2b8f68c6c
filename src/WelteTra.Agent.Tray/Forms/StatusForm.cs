/*
 * Builds a fixed-width tray status window: a branded header with a greeting and a mode pill, and a
 * scrolling body rebuilt from each AgentStatus snapshot. Render skips any snapshot whose JSON
 * matches the last one. Otherwise it disposes the old body controls, refreshes the header and
 * picks one of three layouts: connecting when the status is null, unpaired, or paired. It then
 * fits the window height to the content and pins the window to the bottom-right of the screen. The
 * two callbacks from the constructor are only invoked from button clicks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using WelteTra.Agent.Ipc;

namespace WelteTra.Agent.Tray.Forms;

/// <summary>
/// Compact status panel shown from the tray icon: pairing state, current mode and
/// the active restriction banner.
/// </summary>
internal sealed class StatusForm : Form
{
    /// <summary>
    /// Invoked by the paired-layout button; the form itself never decides what opening the website
    /// means.
    /// </summary>
    private readonly Action _openWebsite;
    /// <summary>
    /// Invoked by the unpaired-layout button.
    /// </summary>
    private readonly Action _pair;

    private readonly BrandHeader _header;
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly Pill _mode;
    private readonly FlowLayoutPanel _body;
    /// <summary>
    /// Starts null so the first Render always builds, since neither "-" nor any JSON string equals
    /// null.
    /// </summary>
    private string? _lastRendered;

    private static int S(int px) => Ui.S(px);
    /// <summary>
    /// Every card, banner and row is sized to this width; the client width adds S(32) for the
    /// body's 16-pixel side padding.
    /// </summary>
    private static readonly int ContentWidth = Ui.S(488);

    public StatusForm(Action openWebsite, Action pair)
    {
        _openWebsite = openWebsite;
        _pair = pair;

        Text = "Chocon Desktop – weltetra";
        Icon = Ui.AppIcon;
        Font = Ui.Body;
        BackColor = Ui.Background;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        // This height is provisional; FitHeight replaces it after every real render.
        ClientSize = new Size(ContentWidth + S(32), S(400));

        _header = new BrandHeader { Dock = DockStyle.Top, Height = S(96) };
        _title = new Label
        {
            Text = "Chocon Desktop",
            Font = Ui.Title,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(S(94), S(24)),
        };
        _subtitle = new Label
        {
            Font = Ui.Small,
            ForeColor = Color.FromArgb(224, 242, 254),
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(S(96), S(54)),
        };
        // Provisional position; RenderHeader right-aligns the pill again once its text is known.
        _mode = new Pill { Location = new Point(ContentWidth - S(120), S(33)) };
        _header.Controls.AddRange(new Control[] { _title, _subtitle, _mode });

        _body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(S(16), S(14), S(16), S(14)),
            BackColor = Ui.Background,
        };

        // The fill body is added before the top-docked header so the header claims its strip first
        // and the body fills only what remains below it.
        Controls.Add(_body);
        Controls.Add(_header);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        PlaceNearTray();
    }

    public void Render(AgentStatus? s)
    {
        // Any changed field gives a different JSON key, forcing a full rebuild, while an identical
        // snapshot returns early without touching the controls.
        string key = s is null ? "-" : JsonSerializer.Serialize(s);
        if (key == _lastRendered) return;
        _lastRendered = key;

        SuspendLayout();
        _body.SuspendLayout();
        // Copies the collection first because disposing a child removes it from its parent while
        // the loop would still be enumerating.
        foreach (var old in _body.Controls.Cast<Control>().ToList()) old.Dispose();
        _body.Controls.Clear();

        RenderHeader(s);
        if (s is null) RenderConnecting();
        else if (!s.Paired) RenderUnpaired(s);
        else RenderPaired(s);

        // Layout resumes before FitHeight so the heights it sums are final.
        _body.ResumeLayout(true);
        ResumeLayout(true);
        FitHeight();
    }

    private void RenderHeader(AgentStatus? s)
    {
        _subtitle.Text = s?.ChildName is { Length: > 0 } name
            ? $"Chào {name}! Học vui, chơi đúng giờ nhé."
            : "Đồng hành cùng con học online";
        // The first matching case wins, so a locked PC that is also in focus mode shows "Đang
        // khóa" in the danger color.
        var (mode, color) = s is null ? ("Đang kết nối", Ui.Muted)
            : !s.Paired ? ("Chưa ghép", Ui.Muted)
            : s.PcLocked ? ("Đang khóa", Ui.Danger)
            : s.StudyOnlyActive ? ("Chế độ chỉ học", Ui.Focus)
            : s.FocusModeActive ? ("Đang làm bài", Ui.Focus)
            : ("Đang bảo vệ", Ui.Success);
        _mode.Text = mode;
        _mode.DotColor = color;
        // Re-anchored 20 pixels from the right edge each time, because the pill's width follows
        // its text.
        _mode.Left = ClientSize.Width - _mode.Width - S(20);
        _mode.Invalidate();
    }

    private void RenderConnecting()
    {
        var card = Card();
        card.Controls.Add(Ui.MakeLabel("Đang kết nối với phần mềm nền…", Ui.Bold, Ui.Text, ContentWidth - S(40)));
        card.Controls.Add(Ui.MakeLabel("Nếu chờ lâu, hãy khởi động lại máy.", Ui.Small, Ui.Muted, ContentWidth - S(40)));
        _body.Controls.Add(card);
    }

    private void RenderUnpaired(AgentStatus s)
    {
        var card = Card();
        card.Controls.Add(Ui.MakeLabel("Máy chưa ghép với tài khoản phụ huynh", Ui.Title, Ui.Text, ContentWidth - S(40)));
        card.Controls.Add(Ui.MakeLabel("Bố mẹ đăng nhập weltetra → Máy tính của con → bấm Lấy mã ghép, rồi bấm nút dưới đây và nhập mã 6 số.",
            Ui.Body, Ui.Muted, ContentWidth - S(40)));
        var pair = Ui.MakeButton("Ghép máy ngay", true);
        pair.Margin = new Padding(0, S(10), 0, 0);
        pair.Click += (_, _) => _pair();
        card.Controls.Add(pair);
        _body.Controls.Add(card);
    }

    /// <summary>
    /// Adds an optional banner, then a right-to-left row so the button sits at the right edge, then
    /// the footer note.
    /// </summary>
    private void RenderPaired(AgentStatus s)
    {
        var banner = Banner(s);
        if (banner is not null) _body.Controls.Add(banner);

        var actions = new List<Control>();
        var play = Ui.MakeButton("Vào weltetra học bài", true);
        play.Click += (_, _) => _openWebsite();
        actions.Add(play);

        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Width = ContentWidth,
            Height = S(48),
            Margin = new Padding(0, S(6), 0, 0),
            BackColor = Ui.Background,
            WrapContents = false,
        };
        row.Controls.AddRange(actions.ToArray());
        _body.Controls.Add(row);

        _body.Controls.Add(Ui.MakeLabel("Mọi cài đặt do bố mẹ quản lý trên weltetra.example", Ui.Small, Ui.Muted, ContentWidth));
    }

    /// <summary>
    /// Uses the same priority as the mode pill, then adds the study-before-games and
    /// pending-extra-time cases, and returns null when none apply. A null Rules counts as false,
    /// which selects the study-hours wording. Trim drops the trailing space when StudyGoalProgress
    /// renders as empty.
    /// </summary>
    private static Control? Banner(AgentStatus s)
    {
        (string Glyph, string Text, Color Color)? info =
            s.PcLocked ? ("\uE72E", "Bố mẹ đã khóa máy.", Ui.Danger)
            : s.StudyOnlyActive ? ((s.Rules?.StudyOnlyMode ?? false)
                ? ("\uEA18", "Bố mẹ đã bật chế độ chỉ học: máy chỉ dùng để học trên weltetra và các trang được phép.", Ui.Focus)
                : ("\uEA18", "Đang trong giờ học: máy chỉ dùng để học trên weltetra và các trang được phép.", Ui.Focus))
            : s.FocusModeActive ? ("\uE7C1", "Con đang làm bài: game và ứng dụng khác tạm thời bị tắt.", Ui.Focus)
            : (s.GameRequiresStudy && !s.StudyGoalMetToday) ? ("\uE7BE", $"Học xong mới được chơi. {s.StudyGoalProgress}".Trim(), Ui.Warning)
            : s.ExtraTimePending ? ("\uE823", "Đã xin thêm giờ chơi, đang chờ bố mẹ duyệt.", Ui.Brand)
            : null;
        if (info is null) return null;

        var panel = new RoundedPanel
        {
            Fill = Ui.Tint(info.Value.Color, 0.9f),
            BorderColor = Ui.Tint(info.Value.Color, 0.7f),
            Width = ContentWidth,
            Height = S(54),
            Margin = new Padding(0, 0, 0, S(10)),
            Radius = S(14),
        };
        var icon = Ui.MakeGlyph(info.Value.Glyph, info.Value.Color, 14);
        icon.Location = new Point(S(16), S(16));
        // The label below also takes the panel fill, so neither child shows a mismatched rectangle
        // on the tinted panel.
        icon.BackColor = panel.Fill;

        var label = Ui.MakeLabel(info.Value.Text, Ui.Bold, Ui.Shade(info.Value.Color, 0.25f), ContentWidth - S(64));
        label.BackColor = panel.Fill;
        label.Location = new Point(S(46), 0);

        panel.Controls.Add(icon);
        panel.Controls.Add(label);
        int labelH = label.PreferredSize.Height;
        // The panel keeps 14 pixels above and below the label; with S leaving values unchanged, a
        // 40-pixel label gives a 68-pixel panel with label Top 14.
        panel.Height = Math.Max(S(54), labelH + S(28));
        label.Top = (panel.Height - labelH) / 2;
        icon.Top = (panel.Height - icon.PreferredHeight) / 2;
        return panel;
    }

    /// <summary>
    /// Width is pinned by equal minimum and maximum widths while height grows with content. The
    /// ControlAdded handler stacks each new child at the left padding, just below the lowest
    /// earlier child plus both margins. Children with a transparent background get the surface
    /// color.
    /// </summary>
    private static RoundedPanel Card()
    {
        var card = new RoundedPanel
        {
            Width = ContentWidth,
            Padding = new Padding(S(20), S(14), S(20), S(16)),
            Margin = new Padding(0, 0, 0, S(10)),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        card.MinimumSize = new Size(ContentWidth, 0);
        card.MaximumSize = new Size(ContentWidth, 0);
        card.ControlAdded += (_, e) =>
        {
            int y = card.Padding.Top;
            foreach (Control c in card.Controls)
            {
                // Stops at the new control so only the children added before it set the stacking
                // position.
                if (ReferenceEquals(c, e.Control)) break;
                y = Math.Max(y, c.Bottom + c.Margin.Bottom);
            }
            e.Control.Location = new Point(card.Padding.Left, y + e.Control.Margin.Top);
            if (e.Control.BackColor == Color.Transparent) e.Control.BackColor = Ui.Surface;
        };
        return card;
    }

    private void FitHeight()
    {
        var work = Screen.FromControl(this).WorkingArea;
        // Sums each body child's height and vertical margins plus the body padding, then adds the
        // header height.
        int contentH = _body.Padding.Vertical + _body.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical);
        // Capped at the working-area height minus 60; taller content scrolls inside the AutoScroll
        // body.
        int total = Math.Min(_header.Height + contentH, work.Height - S(60));
        ClientSize = new Size(ContentWidth + S(32), total);
        // Before the handle exists OnLoad does the placement, so repositioning here is only needed
        // once the form has been created.
        if (IsHandleCreated) PlaceNearTray();
    }

    private void PlaceNearTray()
    {
        // Prefers the primary screen and falls back to the form's own screen, insetting 16 pixels
        // from the bottom-right corner.
        var work = Screen.PrimaryScreen?.WorkingArea ?? Screen.FromControl(this).WorkingArea;
        Location = new Point(work.Right - Width - S(16), work.Bottom - Height - S(16));
    }
}
