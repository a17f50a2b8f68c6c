using WelteTra.Agent.Core.Time;

namespace WelteTra.Agent.Infrastructure.Time;

/// <summary>
/// Handler HTTP ghi "Date" của máy chủ vào đồng hồ tin cậy cho MỌI phản hồi API Agent.
/// </summary>
public sealed class ServerDateHandler : DelegatingHandler
{
    private readonly TrustedTimeProvider _clock;

    public ServerDateHandler(TrustedTimeProvider clock)
    {
        _clock = clock;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Runs before any status check, so error responses also resynchronize the clock if they
        // carry a Date header.
        HttpResponseMessage response = await base.SendAsync(request, ct).ConfigureAwait(false);
        DateTimeOffset? date = response.Headers.Date;
        if (date.HasValue)
        {
            // The Date header has one-second resolution, so the trusted clock cannot be more
            // precise than that.
            _clock.Synchronize(date.Value);
        }
        return response;
    }
}
