namespace WelteTra.Agent.Service.Hosting;

/// <summary>
/// Trạng thái nóng giữa các background service (chống spam xin thêm giờ...).
/// </summary>
public sealed class AgentState
{
    private readonly Lock _gate = new();
    private DateTimeOffset? _extraTimeRequestedAt;
    private int _bonusAtRequest;

    /// <summary>Phiên bản policy lúc phụ huynh mở khóa tại máy bằng PIN.</summary>
    public int? LocalUnlockPolicyVersion { get; set; }

    private (string Reason, DateTimeOffset At)? _stopping;

    /// <summary>
    /// Ghi nhận máy sắp dừng (lý do, thời điểm); GetStopReason chỉ trả lý do trong 5 phút.
    /// </summary>
    public void MarkStopping(string reason, DateTimeOffset at)
    {
        // A later call replaces the earlier reason and time.
        lock (_gate) { _stopping = (reason, at); }
    }

    public string? GetStopReason(DateTimeOffset now)
    {
        lock (_gate)
        {
            // The reason lasts for 5 minutes; after that, a shutdown that was cancelled is no
            // longer treated as a stop.
            return _stopping is { } s && now - s.At < TimeSpan.FromMinutes(5) ? s.Reason : null;
        }
    }

    public void MarkExtraTimeRequested(DateTimeOffset at, int currentBonus)
    {
        lock (_gate)
        {
            _extraTimeRequestedAt = at;
            _bonusAtRequest = currentBonus;
        }
    }

    /// <summary>
    /// Yêu cầu xin thêm giờ còn chờ quyết định? Coi là "giải quyết" khi phụ huynh đã tăng
    /// bonus vượt mức lúc yêu cầu, hoặc quá 2 giờ. Giữ trong bộ nhớ: restart service là reset.
    /// </summary>
    public bool IsExtraTimePending(DateTimeOffset now, int currentBonus)
    {
        lock (_gate)
        {
            // Pending ends when the bonus rises above its level at request time, or after 2 hours.
            return _extraTimeRequestedAt is { } at && now - at < TimeSpan.FromHours(2)
                && currentBonus <= _bonusAtRequest;
        }
    }
}
