using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelteTra.Agent.Tray.Forms;

/// <summary>
/// The full-screen, topmost lock: the parent's message and a parent-PIN box. It closes only when
/// the service says so (UnlockScreenMessage), never by the child.
/// </summary>
internal sealed class LockForm : Form
{
    private readonly Func<string, Task<(bool Ok, string? Message)>> _verifyPin;
    private readonly Label _message;
    private readonly Label _error;
    private readonly TextBox _pin;
    private bool _unlocked;

    public LockForm(Func<string, Task<(bool Ok, string? Message)>> verifyPin)
    {
        _verifyPin = verifyPin;
        Text = "Máy đang khóa";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = Screen.PrimaryScreen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Ui.Shade(Ui.Brand, 0.6f);

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.None,
        };
        _message = Ui.MakeLabel("", Ui.Title, Color.White, Ui.S(560));
        _pin = new TextBox { UseSystemPasswordChar = true, Width = Ui.S(220), Font = Ui.Title };
        var unlock = Ui.MakeButton("Mở khóa (PIN phụ huynh)", true);
        _error = Ui.MakeLabel("", Ui.Body, Ui.Tint(Ui.Danger, 0.5f), Ui.S(560));
        unlock.Click += async (_, _) => await TryUnlockAsync();
        AcceptButton = unlock;
        panel.Controls.AddRange(new Control[]
        {
            _message, Ui.MakeLabel("Mã PIN phụ huynh:", Ui.Body, Color.White, Ui.S(560)), _pin, unlock, _error,
        });

        var center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = Color.Transparent };
        center.Controls.Add(panel);
        Controls.Add(center);
    }

    public void ShowMessage(string? message)
    {
        _message.Text = string.IsNullOrEmpty(message) ? "Bố mẹ đã khóa máy." : message;
        _error.Text = "";
    }

    /// <summary>Closes the window for good (the service unlocked).</summary>
    public void Unlock()
    {
        _unlocked = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        e.Cancel = !_unlocked && e.CloseReason == CloseReason.UserClosing;
        base.OnFormClosing(e);
    }

    private async Task TryUnlockAsync()
    {
        var (ok, message) = await _verifyPin(_pin.Text);
        _pin.Text = "";
        if (!ok)
            _error.Text = message ?? "Không mở khóa được.";
    }
}
