/*
 * Stands in for a web filter: ApplyAsync only logs the requested blocked domains, private-browsing
 * flag and allow-list as a warning, then returns an already completed task.
 */
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>Bộ lọc web GIẢ — chỉ ghi log.</summary>
public sealed class FakeWebFilter(ILogger<FakeWebFilter> logger) : IWebFilter
{
    public Task ApplyAsync(WebFilterSettings settings, CancellationToken ct = default)
    {
        // A null AllowOnlyDomains logs a fixed "no limit" label, while any non-null list, even an
        // empty one, is comma-joined.
        logger.LogWarning("[GIẢ LẬP] Chặn web: {Domains}; tắt ẩn danh = {Private}; chỉ cho phép: {Allow}",
            string.Join(", ", settings.BlockedDomains), settings.DisablePrivateBrowsing,
            settings.AllowOnlyDomains is { } a ? string.Join(", ", a) : "(không giới hạn)");
        return Task.CompletedTask;
    }
}
