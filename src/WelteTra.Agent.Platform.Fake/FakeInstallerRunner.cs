using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>Chạy bộ cài GIẢ — không mở gì cả, chỉ ghi log và luôn báo thành công.</summary>
public sealed class FakeInstallerRunner(ILogger<FakeInstallerRunner> logger) : IInstallerRunner
{
    /// <summary>
    /// The path is only logged, never checked, and success is reported even for a missing file.
    /// </summary>
    public bool Launch(string installerPath)
    {
        logger.LogWarning("[GIẢ LẬP] Chạy bộ cài {Path}", installerPath);
        return true;
    }
}
