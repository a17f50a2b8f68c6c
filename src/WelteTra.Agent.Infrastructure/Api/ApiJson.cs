/*
 * Builds one shared System.Text.Json configuration with web defaults, snake_case property names,
 * nulls omitted when writing, and enums written as snake_case strings while integer values are
 * still accepted on read.
 */
using System.Text.Json;

namespace WelteTra.Agent.Infrastructure.Api;

public static class ApiJson
{
    /// <summary>
    /// Created once when the type initializes, so every caller reuses the same options instance.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    /// <summary>
    /// For example, BlockedGameSchedules maps to blocked_game_schedules, and DayOfWeek.Monday is
    /// written as "monday", while 1 still reads as Monday.
    /// </summary>
    private static JsonSerializerOptions Create() => new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        // Keep enum conventions aligned with the backend DTOs (string values, snake_case).
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(
            JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) },
    };
}
