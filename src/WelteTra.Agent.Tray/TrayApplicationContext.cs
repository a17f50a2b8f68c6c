using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using WelteTra.Agent.Ipc;
using WelteTra.Agent.Tray.Forms;

namespace WelteTra.Agent.Tray;

/// <summary>
/// The tray app: a NotifyIcon following the agent's state, a menu, and the pipe to the service. It
/// reconnects when the service goes away and keeps talking so the service counts it as present.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private const string PipeName = "WelteTra.Agent.v1";
    private const string Website = "https://weltetra.example/";
    private static readonly TimeSpan Beat = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(40);

    private readonly IpcClient _client = new(PipeName);
    private readonly NotifyIcon _icon;
    private readonly StatusForm _status;
    private readonly SynchronizationContext _ui;
    private LockForm? _lock;
    private bool _exiting;
    private bool _statusSeen;

    public TrayApplicationContext()
    {
        _status = new StatusForm(OpenWebsite, Pair);
        _status.FormClosing += (_, e) =>
        {
            // Closing the window only hides it; the tray keeps running.
            if (e.CloseReason == CloseReason.UserClosing && !_exiting) { e.Cancel = true; _status.Hide(); }
        };
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Xem tình trạng", null, (_, _) => ShowStatus());
        menu.Items.Add("Xin thêm giờ chơi…", null, async (_, _) => await AskExtraTimeAsync());
        menu.Items.Add("Thoát (cần PIN phụ huynh)", null, async (_, _) => await ExitAsync());
        _icon = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowStatus();
        SetState(TrayState.Disconnected);
        _status.Render(null);

        _client.MessageReceived += m => _ui.Post(_ => OnMessage(m), null);
        _client.Disconnected += () => _ui.Post(_ => OnDisconnected(), null);
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) Send(new PowerEventMessage("suspend"));
        };
        SystemEvents.SessionEnding += (_, _) => Send(new PowerEventMessage("shutdown"));
        _ = RunAsync();
    }

    /// <summary>The icon state for a status, in the priority order of the status window's banner.</summary>
    internal static TrayState StateOf(AgentStatus? s) =>
        s is null ? TrayState.Disconnected
        : !s.Paired ? TrayState.Warning
        : s.PcLocked ? TrayState.Locked
        : s.StudyOnlyActive || s.FocusModeActive ? TrayState.Focus
        : s.GameRequiresStudy && !s.StudyGoalMetToday ? TrayState.Warning
        : TrayState.Normal;

    private async Task RunAsync()
    {
        while (!_exiting)
        {
            try
            {
                if (!_client.IsConnected)
                {
                    await _client.ConnectAsync(2000);
                    await _client.SendAsync(new HelloMessage(Process.GetCurrentProcess().SessionId, Environment.UserName,
                        typeof(TrayApplicationContext).Assembly.GetName().Version.ToString()));
                }
                else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    if (ForegroundProbe.Read() is { } report)
                        await _client.SendAsync(report);
                }
                else
                {
                    await _client.SendAsync(new StatusQueryRequest());
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The service isn't there (yet): try again on the next beat.
            }
            await Task.Delay(Beat);
        }
    }

    private void OnMessage(IpcMessage message)
    {
        switch (message)
        {
            case StatusMessage status:
                _status.Render(status.Status);
                SetState(StateOf(status.Status));
                // An unpaired agent asks to be paired: its status window opens once at start.
                if (!_statusSeen && !status.Status.Paired)
                    ShowStatus();
                _statusSeen = true;
                break;
            case NotificationMessage note:
                _icon.ShowBalloonTip(5000, note.Title, note.Message,
                    note.Kind == "Info" ? ToolTipIcon.Info : note.Kind == "Warning" ? ToolTipIcon.Warning : ToolTipIcon.Error);
                break;
            case LockScreenMessage lockScreen:
                if (_lock is null)
                {
                    _lock = new LockForm(pin => VerifyPinAsync(pin, PinPurpose.UnlockNow));
                    _lock.Show();
                }
                _lock.ShowMessage(lockScreen.Message);
                break;
            case UnlockScreenMessage:
                _lock?.Unlock();
                _lock = null;
                break;
        }
    }

    private void OnDisconnected()
    {
        SetState(TrayState.Disconnected);
        _status.Render(null);
    }

    private void SetState(TrayState state)
    {
        _icon.Icon = Ui.MakeIcon(state switch
        {
            TrayState.Normal => Ui.Success,
            TrayState.Warning => Ui.Warning,
            TrayState.Focus => Ui.Focus,
            TrayState.Locked => Ui.Danger,
            _ => Ui.Muted,
        });
        _icon.Text = state switch
        {
            TrayState.Normal => "WelteTra: đang bảo vệ",
            TrayState.Warning => "WelteTra: cần chú ý",
            TrayState.Focus => "WelteTra: giờ học",
            TrayState.Locked => "WelteTra: máy đang khóa",
            _ => "WelteTra: mất kết nối phần mềm nền",
        };
    }

    private void ShowStatus()
    {
        _status.Show();
        _status.Activate();
    }

    private static void OpenWebsite()
    {
        // Off Windows, Mono's shell-execute fails; xdg-open is started as a plain program instead.
        try
        {
            Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(Website) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", Website) { UseShellExecute = false });
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show("Không mở được trang web: " + ex.Message, "Vào weltetra học bài");
        }
    }

    private async void Pair()
    {
        if (InputDialog.Ask("Ghép máy", ("Mã ghép (6 số) bố mẹ lấy trên weltetra:", false)) is not { } values)
            return;
        var (_, message) = await RequestAsync(new PairDeviceRequest(values[0]));
        MessageBox.Show(message, "Ghép máy");
    }

    private async Task AskExtraTimeAsync()
    {
        if (InputDialog.Ask("Xin thêm giờ chơi", ("Số phút:", false), ("Lý do:", false)) is not { } values)
            return;
        if (!int.TryParse(values[0].Trim(), out var minutes))
        {
            MessageBox.Show("Số phút phải là một số.", "Xin thêm giờ chơi");
            return;
        }
        var (_, message) = await RequestAsync(new ExtraTimeRequestMessage(minutes, values[1]));
        MessageBox.Show(message, "Xin thêm giờ chơi");
    }

    private async Task ExitAsync()
    {
        if (InputDialog.Ask("Thoát", ("Mã PIN phụ huynh:", true)) is not { } values)
            return;
        var (ok, message) = await VerifyPinAsync(values[0], PinPurpose.ExitTray);
        if (!ok)
        {
            MessageBox.Show(message ?? "Không thoát được.", "Thoát");
            return;
        }
        _exiting = true;
        _icon.Visible = false;
        _client.Dispose();
        ExitThread();
    }

    private Task<(bool Ok, string? Message)> VerifyPinAsync(string pin, PinPurpose purpose) =>
        RequestAsync(new VerifyPinRequest(pin, purpose));

    private async Task<(bool Ok, string? Message)> RequestAsync(IpcMessage request)
    {
        try
        {
            var reply = await _client.RequestAsync(request, ReplyTimeout);
            return reply is ResultMessage r ? (r.Ok, r.Message) : (false, "Phần mềm nền trả lời lạ.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return (false, "Không liên lạc được với phần mềm nền: " + ex.Message);
        }
    }

    private void Send(IpcMessage message)
    {
        // Power events are sent while Windows is going down: wait briefly so they leave the pipe.
        try { _client.SendAsync(message).Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        catch (IOException) { }
    }
}
