using System.Text.Json;
using Microsoft.Data.Sqlite;
using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;
using WelteTra.Agent.Core.Events;

namespace WelteTra.Agent.Infrastructure.Storage;

/// <summary>
/// One SQLite file (activity.db) holding activity sessions and agent events. Times are stored as
/// UTC ticks; synced_at stays NULL until a row is marked synced.
/// </summary>
public sealed class SqliteActivityStore : IActivityStore, IEventStore
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS sessions (
            id TEXT PRIMARY KEY, started_at INTEGER NOT NULL, ended_at INTEGER NOT NULL,
            process_name TEXT NOT NULL, window_title TEXT, category INTEGER NOT NULL, domain TEXT,
            synced_at INTEGER);
        CREATE INDEX IF NOT EXISTS ix_sessions_category_ended ON sessions (category, ended_at);
        CREATE TABLE IF NOT EXISTS events (
            id TEXT PRIMARY KEY, type TEXT NOT NULL, occurred_at INTEGER NOT NULL, data TEXT,
            synced_at INTEGER);
        """;

    private readonly string _dbPath;
    private readonly string _connectionString;

    public SqliteActivityStore(string dbPath)
    {
        _dbPath = dbPath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!);
        await ExecuteAsync(Schema, _ => { }, ct);
    }

    public Task SaveAsync(ActivitySession s, CancellationToken ct = default) =>
        ExecuteAsync("""
            INSERT OR REPLACE INTO sessions (id, started_at, ended_at, process_name, window_title, category, domain)
            VALUES ($id, $started, $ended, $process, $title, $category, $domain)
            """, p =>
        {
            p.AddWithValue("$id", s.Id.ToString());
            p.AddWithValue("$started", s.StartedAt.UtcTicks);
            p.AddWithValue("$ended", s.EndedAt.UtcTicks);
            p.AddWithValue("$process", s.ProcessName);
            p.AddWithValue("$title", (object?)s.WindowTitle ?? DBNull.Value);
            p.AddWithValue("$category", (int)s.Category);
            p.AddWithValue("$domain", (object?)s.Domain ?? DBNull.Value);
        }, ct);

    public Task<IReadOnlyList<ActivitySession>> GetUnsyncedAsync(int max, CancellationToken ct = default) =>
        QueryAsync("""
            SELECT id, started_at, ended_at, process_name, window_title, category, domain FROM sessions
            WHERE synced_at IS NULL ORDER BY started_at LIMIT $max
            """, max, r => new ActivitySession(Guid.Parse(r.GetString(0)), Utc(r.GetInt64(1)), Utc(r.GetInt64(2)),
                r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), (AppCategory)r.GetInt32(5),
                r.IsDBNull(6) ? null : r.GetString(6)), ct);

    public Task MarkSyncedAsync(IEnumerable<Guid> ids, DateTimeOffset syncedAt, CancellationToken ct = default) =>
        MarkAsync("UPDATE sessions SET synced_at = $at WHERE id = $id", ids, syncedAt, ct);

    public async Task<TimeSpan> GetUsageAsync(AppCategory category, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        await using var cmd = db.CreateCommand();
        // Only the part of each session inside [from, to) counts.
        cmd.CommandText = """
            SELECT COALESCE(SUM(MIN(ended_at, $to) - MAX(started_at, $from)), 0) FROM sessions
            WHERE category = $category AND ended_at > $from AND started_at < $to
            """;
        cmd.Parameters.AddWithValue("$category", (int)category);
        cmd.Parameters.AddWithValue("$from", from.UtcTicks);
        cmd.Parameters.AddWithValue("$to", to.UtcTicks);
        return TimeSpan.FromTicks(Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)));
    }

    public async Task<int> PurgeSyncedOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = """
            DELETE FROM sessions WHERE synced_at IS NOT NULL AND ended_at < $cutoff;
            DELETE FROM events WHERE synced_at IS NOT NULL AND occurred_at < $cutoff;
            """;
        cmd.Parameters.AddWithValue("$cutoff", cutoff.UtcTicks);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task AddAsync(AgentEvent e, CancellationToken ct = default) =>
        ExecuteAsync("INSERT OR REPLACE INTO events (id, type, occurred_at, data) VALUES ($id, $type, $at, $data)", p =>
        {
            p.AddWithValue("$id", e.Id.ToString());
            p.AddWithValue("$type", e.Type);
            p.AddWithValue("$at", e.OccurredAt.UtcTicks);
            p.AddWithValue("$data", e.Data is null ? DBNull.Value : JsonSerializer.Serialize(e.Data));
        }, ct);

    public Task<IReadOnlyList<AgentEvent>> GetUnsyncedEventsAsync(int max, CancellationToken ct = default) =>
        QueryAsync("SELECT id, type, occurred_at, data FROM events WHERE synced_at IS NULL ORDER BY occurred_at LIMIT $max",
            max, r => new AgentEvent(Guid.Parse(r.GetString(0)), r.GetString(1), Utc(r.GetInt64(2)),
                r.IsDBNull(3) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(3))), ct);

    public Task MarkEventsSyncedAsync(IEnumerable<Guid> ids, DateTimeOffset syncedAt, CancellationToken ct = default) =>
        MarkAsync("UPDATE events SET synced_at = $at WHERE id = $id", ids, syncedAt, ct);

    private static DateTimeOffset Utc(long ticks) => new(ticks, TimeSpan.Zero);

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var db = new SqliteConnection(_connectionString);
        await db.OpenAsync(ct);
        return db;
    }

    private async Task ExecuteAsync(string sql, Action<SqliteParameterCollection> bind, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        bind(cmd.Parameters);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, int max, Func<SqliteDataReader, T> read, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct);
        await using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$max", max);
        var rows = new List<T>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            rows.Add(read(reader));
        return rows;
    }

    private async Task MarkAsync(string sql, IEnumerable<Guid> ids, DateTimeOffset syncedAt, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct);
        await using var tx = db.BeginTransaction();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$at", syncedAt.UtcTicks);
        var id = cmd.Parameters.Add("$id", SqliteType.Text);
        foreach (var guid in ids)
        {
            id.Value = guid.ToString();
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
}
