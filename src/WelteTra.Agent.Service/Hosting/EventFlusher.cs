using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Service.Hosting;

/// <summary>
/// Đẩy sự kiện cục bộ chưa gửi lên server còn đủ thời gian chạy — dùng lúc thoát agent,
/// sleep hay tắt máy. Chỉ thử một lần (timeout ngắn).
/// </summary>
public sealed class EventFlusher(
    IEventStore events,
    IOnthiApiClient api,
    PairingService pairing,
    TimeProvider time,
    ILogger<EventFlusher> logger)
{
    /// <summary>Thử đẩy cho đến khi timeout; không ném lỗi.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        // One timeout covers the pairing check, the read and the upload together.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            if (!await pairing.IsPairedAsync(cts.Token))
            {
                return;
            }
            // At most 50 events go up per flush; the rest wait for the next sync.
            var batch = await events.GetUnsyncedEventsAsync(50, cts.Token);
            if (batch.Count == 0)
            {
                return;
            }
            await api.UploadEventsAsync(batch, cts.Token);
            // Đánh dấu không kèm token hủy: máy xuống không hủy ghi nhận.
            await events.MarkEventsSyncedAsync(batch.Select(e => e.Id), time.GetUtcNow(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout, is logged at Debug level only, so the call
            // never throws.
            logger.LogDebug("Không gửi kịp sự kiện: {Message}", ex.Message);
        }
    }
}
