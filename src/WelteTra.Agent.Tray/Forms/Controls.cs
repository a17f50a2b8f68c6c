using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelteTra.Agent.Tray.Forms;

/// <summary>The coloured header strip with the app's mark on its left.</summary>
internal sealed class BrandHeader : Panel
{
    public BrandHeader()
    {
        DoubleBuffered = true;
        BackColor = Ui.Brand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var brush = new LinearGradientBrush(ClientRectangle, Ui.Brand, Ui.Shade(Ui.Brand, 0.3f), LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        e.Graphics.DrawIcon(Ui.AppIcon, new Rectangle(Ui.S(24), (Height - Ui.S(56)) / 2, Ui.S(56), Ui.S(56)));
    }
}

/// <summary>A rounded label with a coloured dot before its text; its width follows the text.</summary>
internal sealed class Pill : Control
{
    private Color _dotColor = Ui.Muted;

    public Pill()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        Font = Ui.Small;
        BackColor = Color.Transparent;
        Height = Ui.S(28);
    }

    public Color DotColor
    {
        get => _dotColor;
        set { _dotColor = value; Invalidate(); }
    }

    protected override void OnTextChanged(System.EventArgs e)
    {
        base.OnTextChanged(e);
        Width = TextRenderer.MeasureText(Text, Font).Width + Ui.S(36);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var shape = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var fill = new SolidBrush(Color.White);
        e.Graphics.FillPath(fill, shape);
        using var dot = new SolidBrush(DotColor);
        var size = Ui.S(8);
        e.Graphics.FillEllipse(dot, Ui.S(12), (Height - size) / 2, size, size);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Ui.S(26), 0, Width - Ui.S(26), Height), Ui.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
    }
}

/// <summary>A panel painted as a rounded card.</summary>
internal sealed class RoundedPanel : Panel
{
    public RoundedPanel()
    {
        DoubleBuffered = true;
        BackColor = Ui.Background;
    }

    public Color Fill { get; set; } = Ui.Surface;

    public Color BorderColor { get; set; } = Color.FromArgb(226, 232, 240);

    public int Radius { get; set; } = Ui.S(16);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var shape = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var fill = new SolidBrush(Fill);
        using var border = new Pen(BorderColor);
        e.Graphics.FillPath(fill, shape);
        e.Graphics.DrawPath(border, shape);
    }
}
