using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>GIẢ LẬP: "ứng dụng trước mặt" đi theo một kịch bản cố định: một trang ôn thi, rồi xem
/// YouTube, rồi chuyển Minecraft — mỗi khoảng ~1 phút giả lập (theo TimeProvider).</summary>
public sealed class FakeForegroundAppProvider : IForegroundAppProvider
{
    private readonly TimeProvider _time;
    private readonly DateTimeOffset _start;

    /// <summary>
    /// Process ids 1001 and 2002 match the entries reported by FakeProcessController.
    /// </summary>
    private static readonly ForegroundApp[] Script =
    [
        new("chrome", 1001, "Đề luyện tập C++ - weltetra",
            null, "https://tinhoc.weltetra.example/exam/123"),
        new("chrome", 1001, "YouTube - Google Chrome",
            null, "https://www.youtube.com/watch?v=abc"),
        new("Minecraft", 2002, "Minecraft 1.21", null, null),
    ];

    public FakeForegroundAppProvider(TimeProvider time)
    {
        _time = time;
        // The script is timed from construction, so the first call always sees the exam page.
        _start = _time.GetUtcNow();
    }

    public ForegroundApp? GetForegroundApp()
    {
        // Elapsed minutes truncate and wrap around the script, so 4.5 minutes gives 4 % 3 = 1, the
        // YouTube entry.
        int minute = (int)(_time.GetUtcNow() - _start).TotalMinutes;
        return Script[(minute % Script.Length + Script.Length) % Script.Length];
    }
}
