using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelteTra.Agent.Tray.Forms;

/// <summary>A small dialog asking for one or more values (a pairing code, minutes and a reason, a PIN).</summary>
internal sealed class InputDialog : Form
{
    private readonly TextBox[] _boxes;

    private InputDialog(string title, (string Label, bool Secret)[] fields)
    {
        Text = title;
        Icon = Ui.AppIcon;
        Font = Ui.Body;
        BackColor = Ui.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(Ui.S(16)) };
        _boxes = fields.Select(f => new TextBox { Width = Ui.S(280), UseSystemPasswordChar = f.Secret }).ToArray();
        for (var i = 0; i < fields.Length; i++)
            panel.Controls.AddRange(new Control[] { Ui.MakeLabel(fields[i].Label, Ui.Body, Ui.Text, Ui.S(280)), _boxes[i] });
        var ok = Ui.MakeButton("Đồng ý", true);
        ok.DialogResult = DialogResult.OK;
        var cancel = Ui.MakeButton("Hủy", false);
        cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, Ui.S(8), 0, 0) };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>The values typed, or null when the dialog was cancelled.</summary>
    public static string[]? Ask(string title, params (string Label, bool Secret)[] fields)
    {
        using var dialog = new InputDialog(title, fields);
        return dialog.ShowDialog() == DialogResult.OK ? dialog._boxes.Select(b => b.Text).ToArray() : null;
    }
}
