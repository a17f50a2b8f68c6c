using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Ipc;

namespace WelteTra.Agent.Service.Tray;

/// <summary>Thông báo cho con = hộp thoại ngay trên màn hình, đẩy xuống phiên con qua khay.</summary>
public sealed class TrayNotifier(TrayHub hub, ILogger<TrayNotifier> logger) : IUserNotifier
{
    /// <summary>
    /// The broadcast task is not awaited: the call returns at once, and a failed send is not seen
    /// here.
    /// </summary>
    public void Notify(string title, string message, NotificationKind kind = NotificationKind.Info)
    {
        logger.LogInformation("Thông báo cho con: {Title} - {Message}", title, message);
        hub.BroadcastAsync(new NotificationMessage(title, message, kind.ToString()));
    }
}
