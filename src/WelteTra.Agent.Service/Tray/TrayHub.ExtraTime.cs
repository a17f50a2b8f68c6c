using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Ipc;
using WelteTra.Agent.Service.Hosting;

namespace WelteTra.Agent.Service.Tray;

public sealed partial class TrayHub
{
    /// <summary>
    /// Sends the child's extra-time request to the parent, unless the device isn't paired, the
    /// minutes aren't positive, or an earlier request is still pending.
    /// </summary>
    private async Task<ResultMessage> HandleExtraTimeAsync(ExtraTimeRequestMessage request, CancellationToken ct)
    {
        if (!await _services.GetRequiredService<PairingService>().IsPairedAsync(ct))
            return new ResultMessage(false, "Máy chưa ghép với tài khoản phụ huynh.");
        if (request.Minutes <= 0)
            return new ResultMessage(false, "Số phút xin thêm phải lớn hơn 0.");
        var bonus = _policies.Current.BonusGameMinutesToday;
        var now = _time.GetUtcNow();
        if (_state.IsExtraTimePending(now, bonus))
            return new ResultMessage(false, "Con đã xin thêm giờ, đang chờ bố mẹ duyệt.");
        try
        {
            await _services.GetRequiredService<IOnthiApiClient>().RequestExtraTimeAsync(request.Minutes, request.Reason ?? "", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Không gửi được yêu cầu thêm giờ");
            return new ResultMessage(false, $"Không gửi được yêu cầu: {ex.Message}");
        }
        _state.MarkExtraTimeRequested(now, bonus);
        await PushStatusAsync(ct);
        return new ResultMessage(true, $"Đã xin thêm {request.Minutes} phút, chờ bố mẹ duyệt.");
    }
}
