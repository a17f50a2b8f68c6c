using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>
/// Process controller GIẢ cho kịch bản demo:
/// trả về danh sách process có sẵn (trình duyệt + vài game nổi tiếng) và
/// TryTerminate luôn thành công (chỉ log) — không kill gì thật cả.
/// </summary>
public sealed class FakeProcessController(ILogger<FakeProcessController> logger) : IProcessController
{
    /// <summary>
    /// A fresh list on every call, always these three processes, whatever was terminated before.
    /// </summary>
    public IReadOnlyList<RunningProcess> GetRunningProcesses() =>
    [
        new RunningProcess(1001, "chrome", 1),
        new RunningProcess(2002, "Minecraft", 1),
        new RunningProcess(3003, "RobloxPlayerBeta", 1),
    ];

    /// <summary>
    /// Always reports success, so callers never see a failure path and the process stays listed.
    /// </summary>
    public bool TryTerminate(int processId)
    {
        logger.LogWarning("[GIẢ LẬP] Đóng tiến trình {Pid}", processId);
        return true;
    }
}
