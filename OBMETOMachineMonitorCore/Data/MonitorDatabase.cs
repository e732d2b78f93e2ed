/*
 * Keeps all of the monitor's data in one SQLite file and hands typed records to the rest of the
 * program. The constructor opens a single unpooled connection, runs the schema script and seeds
 * one shift. Every public method is a short SQL statement run through Command and one of Exec,
 * Scalar or Query, each of which takes _gate around its use of the connection. Writes that must
 * land together run inside InTransaction, which parks the open transaction in _tx so that Command
 * attaches it to each statement. Times are stored as fixed-width UTC text, so SQL string
 * comparisons and ORDER BY on them follow time order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Telemetry;

namespace OBMETO.MachineMonitor.Core.Data;

/// <summary>
/// The local SQLite store every job reads and writes: machines, their history, planning and settings.
/// One connection, serialised by a lock, because the collector writes while the UI reads. All times are UTC.
/// </summary>
public sealed class MonitorDatabase : IDisposable
{
    /// <summary>
    /// Fixed width, always UTC with a Z and seven fraction digits, so comparing the text matches
    /// comparing the times. The range filters such as started_at &lt;= $to and ts_utc &gt;= $from,
    /// and every ORDER BY on a time column, depend on this.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>
    /// Twenty-seven columns in the order of the indices ReadMachine reads, 0 for id through 26 for
    /// machine_group. A column added here needs the same place in ReadMachine and its own slot in
    /// AddMachine.
    /// </summary>
    private const string MachineColumns =
        "id, name, ip_address, port, endpoint_url, enabled, mtconnect_uuid, device_name, make, model, control_model, is_demo, " +
        "current_state, ideal_cycle_seconds, parts_good_manual, parts_scrap_manual, created_at, last_seen_at, current_program, " +
        "part_count, execution, mode, availability, last_error, site_name, department, machine_group";

    /// <summary>
    /// The order matches the reader in GetDowntime, indices 0 to 8.
    /// </summary>
    private const string DowntimeColumns =
        "id, machine_id, started_at, ended_at, duration_seconds, category, auto_reason, operator_reason, reason_code";

    /// <summary>
    /// The order matches the reader in GetProductionOrders, indices 0 to 11.
    /// </summary>
    private const string OrderColumns =
        "id, order_number, part_number, description, target_qty, good_qty, scrap_qty, assigned_machine_id, status, ideal_cycle_seconds, due_at, created_at";

    /// <summary>Tables that hold a machine's history; DeleteDemoMachines clears them for demo machines.</summary>
    private static readonly string[] HistoryTables =
    [
        "machine_events", "downtime_events", "alarms", "alerts", "oee_metrics", "machine_data", "production_cycles", "part_entries",
    ];

    /// <summary>
    /// Runs on every open. IF NOT EXISTS leaves existing tables and rows as they are, so a changed
    /// column list here does not alter a table that already exists. WAL mode is stored in the file,
    /// while synchronous = NORMAL applies to this connection. The unique keys on settings.key, on
    /// oee_metrics (machine_id, period_type, period_start) and on production_orders.order_number
    /// are the conflict targets of the upserts in SetSetting, SaveOee and ImportOrdersFromCsv.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS machines (
            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, ip_address TEXT NOT NULL, port INTEGER NOT NULL,
            endpoint_url TEXT NOT NULL, enabled INTEGER NOT NULL, mtconnect_uuid TEXT, device_name TEXT, make TEXT, model TEXT,
            control_model TEXT, is_demo INTEGER NOT NULL, current_state TEXT NOT NULL, ideal_cycle_seconds REAL,
            parts_good_manual INTEGER, parts_scrap_manual INTEGER, created_at TEXT NOT NULL, last_seen_at TEXT,
            current_program TEXT, part_count TEXT, execution TEXT, mode TEXT, availability TEXT, last_error TEXT,
            site_name TEXT, department TEXT, machine_group TEXT);
        CREATE TABLE IF NOT EXISTS machine_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, ts_utc TEXT NOT NULL, event_type TEXT NOT NULL,
            from_state TEXT, to_state TEXT, program TEXT, detail TEXT);
        CREATE INDEX IF NOT EXISTS ix_machine_events ON machine_events (machine_id, ts_utc);
        CREATE TABLE IF NOT EXISTS downtime_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, started_at TEXT NOT NULL, ended_at TEXT,
            duration_seconds REAL, category TEXT NOT NULL, auto_reason TEXT, operator_reason TEXT, reason_code TEXT);
        CREATE INDEX IF NOT EXISTS ix_downtime_events ON downtime_events (machine_id, started_at);
        CREATE TABLE IF NOT EXISTS alarms (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, started_at TEXT NOT NULL, ended_at TEXT,
            condition_type TEXT, severity TEXT NOT NULL, message TEXT, active INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS alerts (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, ts_utc TEXT NOT NULL, alert_type TEXT NOT NULL,
            severity TEXT NOT NULL, message TEXT NOT NULL, acknowledged_at TEXT);
        CREATE TABLE IF NOT EXISTS oee_metrics (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, period_type TEXT NOT NULL, period_start TEXT NOT NULL,
            period_end TEXT NOT NULL, availability REAL, performance REAL, quality REAL, oee REAL, run_seconds REAL NOT NULL,
            idle_seconds REAL NOT NULL, down_seconds REAL NOT NULL, parts_total INTEGER NOT NULL, notes TEXT,
            UNIQUE (machine_id, period_type, period_start));
        CREATE TABLE IF NOT EXISTS machine_data (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, ts_utc TEXT NOT NULL, program TEXT,
            part_count TEXT, execution TEXT, values_json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_machine_data ON machine_data (machine_id, ts_utc);
        CREATE TABLE IF NOT EXISTS production_cycles (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, program TEXT, part_number TEXT,
            started_at TEXT NOT NULL, ended_at TEXT NOT NULL, duration_seconds REAL NOT NULL, part_count_end INTEGER,
            is_outlier INTEGER NOT NULL, provenance TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_production_cycles ON production_cycles (machine_id, ended_at);
        CREATE TABLE IF NOT EXISTS shifts (
            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, start_local TEXT NOT NULL, end_local TEXT NOT NULL,
            enabled INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS production_orders (
            id INTEGER PRIMARY KEY AUTOINCREMENT, order_number TEXT NOT NULL UNIQUE, part_number TEXT NOT NULL, description TEXT,
            target_qty INTEGER NOT NULL, good_qty INTEGER NOT NULL DEFAULT 0, scrap_qty INTEGER NOT NULL DEFAULT 0,
            assigned_machine_id INTEGER, status TEXT NOT NULL DEFAULT 'Queued', ideal_cycle_seconds REAL, due_at TEXT,
            created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS part_entries (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER NOT NULL, order_id INTEGER, kind TEXT NOT NULL,
            qty INTEGER NOT NULL, reason_code TEXT NOT NULL DEFAULT '', notes TEXT, ts_utc TEXT NOT NULL, operator TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS production_targets (
            id INTEGER PRIMARY KEY AUTOINCREMENT, machine_id INTEGER, target REAL NOT NULL, scope TEXT NOT NULL, name TEXT);
        CREATE TABLE IF NOT EXISTS notification_log (
            id INTEGER PRIMARY KEY AUTOINCREMENT, alert_id INTEGER, sent_at TEXT NOT NULL, channel TEXT NOT NULL,
            recipient TEXT NOT NULL, subject TEXT NOT NULL, status TEXT NOT NULL);
        """;

    /// <summary>
    /// Guards _conn and _tx, and every statement and transaction takes it. Monitor locks are
    /// re-entrant, so a method already holding it can call Exec, Scalar or Query on the same thread
    /// without blocking.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The only connection, shared by the collector threads and the UI; it is used only while _gate
    /// is held.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// The transaction InTransaction has open, or null outside one; Command copies it onto every
    /// new command.
    /// </summary>
    private SqliteTransaction? _tx;

    /// <summary>Opens (or creates) the store; null uses monitor.db beside the licence in %LOCALAPPDATA%/OBMETO/MachineMonitor.</summary>
    public MonitorDatabase(string? dbPath)
    {
        // With no path given, the file goes under the per-user local application data folder.
        DbPath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBMETO", "MachineMonitor", "monitor.db");
        // GetFullPath resolves a relative path against the current directory, so its folder can be
        // created below.
        var dir = Path.GetDirectoryName(Path.GetFullPath(DbPath));
        // CreateDirectory makes every missing folder on the way and does nothing for folders that
        // already exist.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // With pooling off, disposing the connection closes the file instead of keeping it open in
        // a pool.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = false }.ToString());
        _conn.Open();
        Exec(Schema);
        // The plainest shift plan: the default day shift, seeded once so shift views have something to compare.
        if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM shifts")) == 0)
        {
            // A fresh ShiftDefinition supplies the name and hours the type defaults to. It is
            // inserted only while the shifts table is empty, so edited shifts are never reseeded
            // while any row remains.
            var day = new ShiftDefinition();
            // The TimeSpan "c" format writes hh:mm:ss, which GetShifts reads back with
            // TimeSpan.Parse under the invariant culture.
            Exec("INSERT INTO shifts (name, start_local, end_local, enabled) VALUES ($name, $start, $end, 1)",
                ("$name", day.Name), ("$start", day.StartLocal.ToString("c")), ("$end", day.EndLocal.ToString("c")));
        }
    }

    /// <summary>
    /// The path as given or defaulted, not made absolute.
    /// </summary>
    public string DbPath { get; }

    public void Dispose()
    {
        // Taken under the lock so that a statement running on another thread finishes before the
        // connection closes.
        lock (_gate) _conn.Dispose();
    }

    // ---------- settings ----------

    public string? GetSetting(string key) =>
        Scalar("SELECT value FROM settings WHERE key = $key", ("$key", key)) as string;

    /// <summary>
    /// A new key is inserted and an existing key has its value replaced; GetSetting gives null for
    /// a key never set.
    /// </summary>
    public void SetSetting(string key, string value) =>
        Exec("INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$key", key), ("$value", value));

    // ---------- machines ----------

    public List<MachineRecord> GetMachines() =>
        Query($"SELECT {MachineColumns} FROM machines ORDER BY id", ReadMachine);

    /// <summary>
    /// Null when no machine has the id.
    /// </summary>
    public MachineRecord? GetMachine(long id) =>
        Query($"SELECT {MachineColumns} FROM machines WHERE id = $id", ReadMachine, ("$id", id)).FirstOrDefault();

    /// <summary>
    /// The insert and SELECT last_insert_rowid() run as one command under one lock, so Scalar
    /// returns the new row's id and no other insert can come between them. A default CreatedAt is
    /// replaced by the current time, the state is stored by its enum name, and booleans are bound
    /// as 0 or 1.
    /// </summary>
    public long AddMachine(MachineRecord m) => Convert.ToInt64(Scalar(
        "INSERT INTO machines (name, ip_address, port, endpoint_url, enabled, mtconnect_uuid, device_name, make, model, control_model, " +
        "is_demo, current_state, ideal_cycle_seconds, parts_good_manual, parts_scrap_manual, created_at, last_seen_at, current_program, " +
        "part_count, execution, mode, availability, last_error, site_name, department, machine_group) VALUES ($name, $ip, $port, $url, " +
        "$enabled, $uuid, $device, $make, $model, $control, $demo, $state, $ideal, $good, $scrap, $created, $seen, $program, $parts, " +
        "$execution, $mode, $availability, $error, $site, $department, $group); SELECT last_insert_rowid();",
        ("$name", m.Name), ("$ip", m.IpAddress), ("$port", m.Port), ("$url", m.EndpointUrl), ("$enabled", m.Enabled),
        ("$uuid", m.MtconnectUuid), ("$device", m.DeviceName), ("$make", m.Make), ("$model", m.Model), ("$control", m.ControlModel),
        ("$demo", m.IsDemo), ("$state", m.CurrentState.ToString()), ("$ideal", m.IdealCycleSeconds), ("$good", m.PartsGoodManual),
        ("$scrap", m.PartsScrapManual), ("$created", Time(m.CreatedAt == default ? DateTimeOffset.UtcNow : m.CreatedAt)),
        ("$seen", Time(m.LastSeenAt)), ("$program", m.CurrentProgram), ("$parts", m.PartCount), ("$execution", m.Execution),
        ("$mode", m.Mode), ("$availability", m.Availability), ("$error", m.LastError), ("$site", m.SiteName),
        ("$department", m.Department), ("$group", m.MachineGroup)));

    /// <summary>
    /// Demo and live machines are counted alike.
    /// </summary>
    public int CountMachines() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM machines"));

    /// <summary>Removes demo machines with their history and personalities; live machines are untouched.</summary>
    public int DeleteDemoMachines()
    {
        // Set inside the transaction and returned after it commits.
        var removed = 0;
        InTransaction(() =>
        {
            // History rows are deleted first because their subquery finds demo ids in machines,
            // and the last delete removes those rows.
            foreach (var table in HistoryTables)
                Exec($"DELETE FROM {table} WHERE machine_id IN (SELECT id FROM machines WHERE is_demo = 1)");
            // Drops every setting whose key starts with demo.personality.
            Exec("DELETE FROM settings WHERE key LIKE 'demo.personality.%'");
            // Only machine rows are counted, not history rows. A failure at any step rolls the
            // whole removal back.
            removed = Exec("DELETE FROM machines WHERE is_demo = 1");
        });
        return removed;
    }

    /// <summary>
    /// Every listed column is overwritten, so a null argument clears it; LiveMachinePoller passes
    /// the stored values back for fields a read lacks. An unknown id changes nothing.
    /// </summary>
    public void UpdateMachineLive(long id, MachineState state, string? program, string? partCount, string? execution, string? mode,
        string? availability, string? lastError, DateTimeOffset lastSeenAt) =>
        Exec("UPDATE machines SET current_state = $state, current_program = $program, part_count = $parts, execution = $execution, " +
             "mode = $mode, availability = $availability, last_error = $error, last_seen_at = $seen WHERE id = $id",
            ("$id", id), ("$state", state.ToString()), ("$program", program), ("$parts", partCount), ("$execution", execution),
            ("$mode", mode), ("$availability", availability), ("$error", lastError), ("$seen", Time(lastSeenAt)));

    /// <summary>
    /// Only name, ideal cycle time and the enabled flag change; an unknown id updates nothing and
    /// raises no error.
    /// </summary>
    public void UpdateMachineConfig(long id, string name, double? idealCycleSeconds, bool enabled) =>
        Exec("UPDATE machines SET name = $name, ideal_cycle_seconds = $ideal, enabled = $enabled WHERE id = $id",
            ("$id", id), ("$name", name), ("$ideal", idealCycleSeconds), ("$enabled", enabled));

    // ---------- events ----------

    public void InsertEvent(MachineEventRecord e) =>
        Exec("INSERT INTO machine_events (machine_id, ts_utc, event_type, from_state, to_state, program, detail) " +
             "VALUES ($machine, $ts, $type, $from, $to, $program, $detail)",
            ("$machine", e.MachineId), ("$ts", Time(e.TsUtc)), ("$type", e.EventType), ("$from", e.FromState),
            ("$to", e.ToState), ("$program", e.Program), ("$detail", e.Detail));

    /// <summary>The latest <paramref name="limit"/> events of a machine, newest first.</summary>
    public List<MachineEventRecord> GetEvents(long machineId, int limit) =>
        Query("SELECT id, machine_id, ts_utc, event_type, from_state, to_state, program, detail FROM machine_events " +
              "WHERE machine_id = $machine ORDER BY ts_utc DESC, id DESC LIMIT $limit",
            r => new MachineEventRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), TsUtc = ParseTime(r.GetString(2)), EventType = r.GetString(3),
                FromState = Text(r, 4), ToState = Text(r, 5), Program = Text(r, 6), Detail = Text(r, 7),
            },
            ("$machine", machineId), ("$limit", limit));

    // ---------- downtime ----------

    public void StartDowntime(long machineId, DateTimeOffset startedAt, string category, string? autoReason) =>
        Exec("INSERT INTO downtime_events (machine_id, started_at, category, auto_reason) VALUES ($machine, $start, $category, $reason)",
            ("$machine", machineId), ("$start", Time(startedAt)), ("$category", category), ("$reason", autoReason));

    /// <summary>Closes every open downtime row of the machine at <paramref name="endedAt"/>.</summary>
    public void EndOpenDowntime(long machineId, DateTimeOffset endedAt)
    {
        // The lock is held across the select and the updates, so no other statement runs on the
        // connection between them; the inner Query and Exec re-enter it.
        lock (_gate)
        {
            // Every row without an end is closed, not only the newest one.
            var open = Query("SELECT id, started_at FROM downtime_events WHERE machine_id = $machine AND ended_at IS NULL",
                r => (Id: r.GetInt64(0), Start: ParseTime(r.GetString(1))), ("$machine", machineId));
            // The duration is clamped at 0, so an end before the start stores 0: start 10:00 and
            // end 09:59 give 0, not −60.
            foreach (var (id, start) in open)
                Exec("UPDATE downtime_events SET ended_at = $end, duration_seconds = $duration WHERE id = $id",
                    ("$id", id), ("$end", Time(endedAt)), ("$duration", Math.Max(0, (endedAt - start).TotalSeconds)));
        }
    }

    /// <summary>Downtime rows overlapping [from, to], still-open ones included; null machine = all machines.</summary>
    public List<DowntimeEventRecord> GetDowntime(long? machineId, DateTimeOffset from, DateTimeOffset to) =>
        Query($"SELECT {DowntimeColumns} FROM downtime_events WHERE ($machine IS NULL OR machine_id = $machine) " +
              "AND started_at <= $to AND (ended_at IS NULL OR ended_at >= $from) ORDER BY started_at, id",
            r => new DowntimeEventRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), StartedAt = ParseTime(r.GetString(2)), EndedAt = OptionalTime(Text(r, 3)),
                DurationSeconds = r.IsDBNull(4) ? null : r.GetDouble(4), Category = r.GetString(5), AutoReason = Text(r, 6),
                OperatorReason = Text(r, 7), ReasonCode = Text(r, 8),
            },
            ("$machine", machineId), ("$from", Time(from)), ("$to", Time(to)));

    /// <summary>Downtime seconds per category inside [from, to] (open rows run to now), largest first.</summary>
    public List<(string Category, double Seconds)> DowntimePareto(DateTimeOffset from, DateTimeOffset to, long? machineId = null)
    {
        // One clock read for all open rows, so they all end at the same instant.
        var now = DateTimeOffset.UtcNow;
        return GetDowntime(machineId, from, to)
            .Select(d =>
            {
                // Each row is clipped to the window: a row from 09:50 to 10:20 in a 10:00–11:00
                // window counts 10:00–10:20, which is 1200 s. A still-open row runs to now and is
                // then capped at to.
                var start = d.StartedAt < from ? from : d.StartedAt;
                var end = d.EndedAt ?? now;
                if (end > to) end = to;
                // The clamp keeps a span from going negative, as when now lies before from, and
                // zero-second categories are removed below. Categories are grouped by exact,
                // case-sensitive match.
                return (d.Category, Seconds: Math.Max(0, (end - start).TotalSeconds));
            })
            .GroupBy(x => x.Category)
            .Select(g => (Category: g.Key, Seconds: g.Sum(x => x.Seconds)))
            .Where(x => x.Seconds > 0)
            .OrderByDescending(x => x.Seconds)
            .ToList();
    }

    // ---------- alarms and alerts ----------

    /// <summary>Active opens or updates the machine's active alarm; inactive ends it.</summary>
    public void UpsertAlarm(long machineId, string severity, string? conditionType, string? message, bool active)
    {
        // One timestamp for both branches, taken before the transaction opens.
        var now = Time(DateTimeOffset.UtcNow);
        InTransaction(() =>
        {
            // Inactive closes every active alarm of the machine at now; with none active it
            // changes nothing.
            if (!active)
            {
                Exec("UPDATE alarms SET active = 0, ended_at = $now WHERE machine_id = $machine AND active = 1",
                    ("$machine", machineId), ("$now", now));
                return;
            }
            // An alarm already active keeps its started_at while its severity, condition and
            // message are rewritten, so a move from Warning to Fault stays one alarm.
            var updated = Exec("UPDATE alarms SET severity = $severity, condition_type = $condition, message = $message " +
                               "WHERE machine_id = $machine AND active = 1",
                ("$machine", machineId), ("$severity", severity), ("$condition", conditionType), ("$message", message));
            // A new alarm is opened only when none is active. Both steps run in one transaction
            // under the lock, so a second caller sees the first caller's row and updates it
            // instead of inserting.
            if (updated == 0)
                Exec("INSERT INTO alarms (machine_id, started_at, condition_type, severity, message, active) " +
                     "VALUES ($machine, $now, $condition, $severity, $message, 1)",
                    ("$machine", machineId), ("$now", now), ("$condition", conditionType), ("$severity", severity), ("$message", message));
        });
    }

    /// <summary>
    /// With activeOnly false every alarm of the machine is returned, newest first; the flag is
    /// bound as 0 or 1.
    /// </summary>
    public List<AlarmRecord> GetAlarms(long machineId, bool activeOnly = false) =>
        Query("SELECT id, machine_id, started_at, ended_at, condition_type, severity, message, active FROM alarms " +
              "WHERE machine_id = $machine AND ($activeOnly = 0 OR active = 1) ORDER BY started_at DESC, id DESC",
            r => new AlarmRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), StartedAt = ParseTime(r.GetString(2)), EndedAt = OptionalTime(Text(r, 3)),
                ConditionType = Text(r, 4), Severity = r.GetString(5), Message = Text(r, 6), Active = r.GetBoolean(7),
            },
            ("$machine", machineId), ("$activeOnly", activeOnly));

    /// <summary>
    /// A null AcknowledgedAt stores NULL, which GetAlerts counts as active.
    /// </summary>
    public void InsertAlert(AlertRecord a) =>
        Exec("INSERT INTO alerts (machine_id, ts_utc, alert_type, severity, message, acknowledged_at) " +
             "VALUES ($machine, $ts, $type, $severity, $message, $ack)",
            ("$machine", a.MachineId), ("$ts", Time(a.TsUtc)), ("$type", a.AlertType), ("$severity", a.Severity),
            ("$message", a.Message), ("$ack", Time(a.AcknowledgedAt)));

    /// <summary>The newest <paramref name="limit"/> alerts; active ones are those not acknowledged.</summary>
    public List<AlertRecord> GetAlerts(int limit, bool activeOnly = false) =>
        Query("SELECT id, machine_id, ts_utc, alert_type, severity, message, acknowledged_at FROM alerts " +
              "WHERE ($activeOnly = 0 OR acknowledged_at IS NULL) ORDER BY ts_utc DESC, id DESC LIMIT $limit",
            r => new AlertRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), TsUtc = ParseTime(r.GetString(2)), AlertType = r.GetString(3),
                Severity = r.GetString(4), Message = r.GetString(5), AcknowledgedAt = OptionalTime(Text(r, 6)),
            },
            ("$activeOnly", activeOnly), ("$limit", limit));

    /// <summary>
    /// Any logged row, whatever its status, makes GetNotifiedAlertIds report its alert.
    /// </summary>
    public void InsertNotification(NotificationLog n) =>
        Exec("INSERT INTO notification_log (alert_id, sent_at, channel, recipient, subject, status) " +
             "VALUES ($alert, $sent, $channel, $recipient, $subject, $status)",
            ("$alert", n.AlertId), ("$sent", Time(n.SentAt)), ("$channel", n.Channel), ("$recipient", n.Recipient),
            ("$subject", n.Subject), ("$status", n.Status));

    /// <summary>Alerts that already have a notification row, whatever its status.</summary>
    public HashSet<long> GetNotifiedAlertIds() =>
        Query("SELECT DISTINCT alert_id FROM notification_log WHERE alert_id IS NOT NULL", r => r.GetInt64(0)).ToHashSet();

    // ---------- OEE ----------

    /// <summary>Inserts or replaces the metric of one machine, period type and period start.</summary>
    public void SaveOee(OeeMetricRecord m) =>
        Exec("INSERT INTO oee_metrics (machine_id, period_type, period_start, period_end, availability, performance, quality, oee, " +
             "run_seconds, idle_seconds, down_seconds, parts_total, notes) VALUES ($machine, $type, $start, $end, $a, $p, $q, $oee, " +
             "$run, $idle, $down, $parts, $notes) ON CONFLICT(machine_id, period_type, period_start) DO UPDATE SET " +
             "period_end = excluded.period_end, availability = excluded.availability, performance = excluded.performance, " +
             "quality = excluded.quality, oee = excluded.oee, run_seconds = excluded.run_seconds, idle_seconds = excluded.idle_seconds, " +
             "down_seconds = excluded.down_seconds, parts_total = excluded.parts_total, notes = excluded.notes",
            ("$machine", m.MachineId), ("$type", m.PeriodType), ("$start", Time(m.PeriodStart)), ("$end", Time(m.PeriodEnd)),
            ("$a", m.Availability), ("$p", m.Performance), ("$q", m.Quality), ("$oee", m.Oee), ("$run", m.RunSeconds),
            ("$idle", m.IdleSeconds), ("$down", m.DownSeconds), ("$parts", m.PartsTotal), ("$notes", m.Notes));

    /// <summary>Stored metrics of one period type, newest period first.</summary>
    public List<OeeMetricRecord> GetOee(string period) =>
        Query("SELECT id, machine_id, period_type, period_start, period_end, availability, performance, quality, oee, run_seconds, " +
              "idle_seconds, down_seconds, parts_total, notes FROM oee_metrics WHERE period_type = $type " +
              "ORDER BY period_start DESC, machine_id",
            r => new OeeMetricRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), PeriodType = r.GetString(2), PeriodStart = ParseTime(r.GetString(3)),
                PeriodEnd = ParseTime(r.GetString(4)), Availability = Number(r, 5), Performance = Number(r, 6), Quality = Number(r, 7),
                Oee = Number(r, 8), RunSeconds = r.GetDouble(9), IdleSeconds = r.GetDouble(10), DownSeconds = r.GetDouble(11),
                PartsTotal = r.GetInt32(12), Notes = Text(r, 13),
            },
            ("$type", period));

    // ---------- raw data and cycles ----------

    /// <summary>Stores one snapshot of a machine's observed values (AVAILABILITY, EXECUTION, PROGRAM, PART_COUNT, …).</summary>
    public void InsertMachineData(long machineId, DateTimeOffset ts, IReadOnlyDictionary<string, string> values) =>
        Exec("INSERT INTO machine_data (machine_id, ts_utc, program, part_count, execution, values_json) " +
             "VALUES ($machine, $ts, $program, $parts, $execution, $json)",
            ("$machine", machineId), ("$ts", Time(ts)), ("$program", values.GetValueOrDefault("PROGRAM")),
            ("$parts", values.GetValueOrDefault("PART_COUNT")), ("$execution", values.GetValueOrDefault("EXECUTION")),
            ("$json", JsonSerializer.Serialize(values)));

    /// <summary>
    /// The latest <paramref name="limit"/> snapshots in [from, to], oldest first, one row each, as
    /// CycleDetectionEngine reads them: key = PROGRAM, value = PART_COUNT, dataType = EXECUTION,
    /// parsed = the whole snapshot as JSON.
    /// </summary>
    public List<(DateTimeOffset ts, string key, string value, string dataType, string parsed)> GetMachineDataSeries(
        long machineId, DateTimeOffset from, DateTimeOffset to, int limit) =>
        Query("SELECT ts_utc, program, part_count, execution, values_json FROM (SELECT * FROM machine_data " +
              "WHERE machine_id = $machine AND ts_utc >= $from AND ts_utc <= $to ORDER BY ts_utc DESC, id DESC LIMIT $limit) " +
              "ORDER BY ts_utc, id",
            r => (ParseTime(r.GetString(0)), Text(r, 1) ?? "", Text(r, 2) ?? "", Text(r, 3) ?? "", r.GetString(4)),
            ("$machine", machineId), ("$from", Time(from)), ("$to", Time(to)), ("$limit", limit));

    /// <summary>Cycles of a machine that ended in [from, to], oldest first, optionally of one program.</summary>
    public List<ProductionCycleRecord> GetCycles(long machineId, DateTimeOffset from, DateTimeOffset to, string? program = null) =>
        Query("SELECT id, machine_id, program, part_number, started_at, ended_at, duration_seconds, part_count_end, is_outlier, " +
              "provenance FROM production_cycles WHERE machine_id = $machine AND ended_at >= $from AND ended_at <= $to " +
              "AND ($program IS NULL OR program = $program) ORDER BY ended_at, id",
            r => new ProductionCycleRecord
            {
                Id = r.GetInt64(0), MachineId = r.GetInt64(1), Program = Text(r, 2), PartNumber = Text(r, 3),
                StartedAt = ParseTime(r.GetString(4)), EndedAt = ParseTime(r.GetString(5)), DurationSeconds = r.GetDouble(6),
                PartCountEnd = r.IsDBNull(7) ? null : r.GetInt32(7), IsOutlier = r.GetBoolean(8),
                Provenance = Enum.TryParse<DataProvenance>(r.GetString(9), out var p) ? p : DataProvenance.Calculated,
            },
            ("$machine", machineId), ("$from", Time(from)), ("$to", Time(to)), ("$program", program));

    /// <summary>Deletes the cycles GetCycles would return for the same window, so a rebuild does not duplicate them.</summary>
    public void DeleteCyclesForMachine(long machineId, DateTimeOffset from, DateTimeOffset to) =>
        Exec("DELETE FROM production_cycles WHERE machine_id = $machine AND ended_at >= $from AND ended_at <= $to",
            ("$machine", machineId), ("$from", Time(from)), ("$to", Time(to)));

    /// <summary>
    /// Provenance is stored by enum name; GetCycles reads an unknown name back as Calculated.
    /// </summary>
    public void InsertCycle(ProductionCycleRecord c) =>
        Exec("INSERT INTO production_cycles (machine_id, program, part_number, started_at, ended_at, duration_seconds, part_count_end, " +
             "is_outlier, provenance) VALUES ($machine, $program, $part, $start, $end, $duration, $count, $outlier, $provenance)",
            ("$machine", c.MachineId), ("$program", c.Program), ("$part", c.PartNumber), ("$start", Time(c.StartedAt)),
            ("$end", Time(c.EndedAt)), ("$duration", c.DurationSeconds), ("$count", c.PartCountEnd), ("$outlier", c.IsOutlier),
            ("$provenance", c.Provenance.ToString()));

    // ---------- planning ----------

    public List<ShiftDefinition> GetShifts() =>
        Query("SELECT id, name, start_local, end_local, enabled FROM shifts ORDER BY id",
            r => new ShiftDefinition
            {
                Id = r.GetInt64(0), Name = r.GetString(1), StartLocal = TimeSpan.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                EndLocal = TimeSpan.Parse(r.GetString(3), CultureInfo.InvariantCulture), Enabled = r.GetBoolean(4),
            });

    /// <summary>
    /// Orders by status; null gives all, and "Active" gives the orders assigned to a machine that are neither Completed
    /// nor Cancelled.
    /// </summary>
    public List<ProductionOrder> GetProductionOrders(string? status) =>
        Query($"SELECT {OrderColumns} FROM production_orders WHERE $status IS NULL " +
              "OR ($status = 'Active' AND assigned_machine_id IS NOT NULL AND status NOT IN ('Completed', 'Cancelled')) " +
              "OR status = $status ORDER BY id",
            r => new ProductionOrder
            {
                Id = r.GetInt64(0), OrderNumber = r.GetString(1), PartNumber = r.GetString(2), Description = Text(r, 3),
                TargetQty = r.GetInt32(4), GoodQty = r.GetInt32(5), ScrapQty = r.GetInt32(6),
                AssignedMachineId = r.IsDBNull(7) ? null : r.GetInt64(7), Status = r.GetString(8), IdealCycleSeconds = Number(r, 9),
                DueAt = OptionalTime(Text(r, 10)), CreatedAt = ParseTime(r.GetString(11)),
            },
            ("$status", status));

    /// <summary>
    /// A NULL machine_id reads as a null MachineId, and rows keep their insertion order.
    /// </summary>
    public IEnumerable<ProductionTarget> GetProductionTargets() =>
        Query("SELECT machine_id, target, scope, name FROM production_targets ORDER BY id",
            r => new ProductionTarget
            {
                MachineId = r.IsDBNull(0) ? null : r.GetInt64(0), Target = r.GetDouble(1), Scope = r.GetString(2), Name = Text(r, 3),
            });

    /// <summary>Records a good-part entry and, when an order is given, adds <paramref name="qty"/> to its GoodQty.</summary>
    public void AddGoodParts(long machineId, int qty, long? orderId, string? operatorName) =>
        InTransaction(() =>
        {
            // The entry is always written with kind GOOD and the current time. A null operator is
            // stored as an empty string to satisfy the NOT NULL column.
            Exec("INSERT INTO part_entries (machine_id, order_id, kind, qty, ts_utc, operator) VALUES ($machine, $order, 'GOOD', $qty, $ts, $operator)",
                ("$machine", machineId), ("$order", orderId), ("$qty", qty), ("$ts", Time(DateTimeOffset.UtcNow)),
                ("$operator", operatorName ?? ""));
            // GoodQty grows by qty in the same transaction as the entry, so both land or neither
            // does. An order id that matches no row updates nothing while the entry still stands.
            if (orderId is not null)
                Exec("UPDATE production_orders SET good_qty = good_qty + $qty WHERE id = $order", ("$order", orderId), ("$qty", qty));
        });

    /// <summary>
    /// Only the assignment changes and status is left alone. GetProductionOrders("Active") includes
    /// the order once it is assigned and is neither Completed nor Cancelled.
    /// </summary>
    public void AssignOrderToMachine(long orderId, long machineId) =>
        Exec("UPDATE production_orders SET assigned_machine_id = $machine WHERE id = $order", ("$order", orderId), ("$machine", machineId));

    /// <summary>
    /// Imports ERP orders: a header row, then "order number, part number, target qty[, ideal cycle seconds[, due date]]"
    /// a line. A known order number updates that order's plan fields. Rows that don't parse are skipped and not counted.
    /// </summary>
    public int ImportOrdersFromCsv(string csv)
    {
        // Counts rows written; skipped rows are not counted.
        var imported = 0;
        // Splits on \n and drops the first line as the header; a trailing \r is removed by the
        // field trims.
        var lines = csv.Split('\n').Skip(1);
        InTransaction(() =>
        {
            foreach (var line in lines)
            {
                // Each field is trimmed, stripped of surrounding double quotes and trimmed again,
                // so  "A-1"  with spaces around it becomes A-1.
                var f = line.Split(',').Select(x => x.Trim().Trim('"').Trim()).ToArray();
                // A row needs at least three fields, a non-empty order number and part number, and
                // an integer target. A blank line gives one field and is skipped.
                if (f.Length < 3 || f[0].Length == 0 || f[1].Length == 0 ||
                    !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var target)) continue;
                double? ideal = null;
                // A blank ideal field stays null, while text that is not a number skips the whole
                // row.
                if (f.Length > 3 && f[3].Length > 0)
                {
                    if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) continue;
                    ideal = s;
                }
                DateTimeOffset? due = null;
                // A due date without an offset is read as local time and stored as UTC; a date
                // that cannot be read skips the row.
                if (f.Length > 4 && f[4].Length > 0)
                {
                    if (!DateTimeOffset.TryParse(f[4], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)) continue;
                    due = d;
                }
                // A new order number is inserted with good and scrap at 0 and status Queued, from
                // the column defaults. A known one has its part, target, ideal cycle and due date
                // replaced, while quantities, status and machine keep their values. A blank
                // optional field sets that column to NULL on update. For example,
                // A-100,P-7,50,42.5 gives target 50, ideal 42.5 and no due date.
                Exec("INSERT INTO production_orders (order_number, part_number, target_qty, ideal_cycle_seconds, due_at, created_at) " +
                     "VALUES ($number, $part, $target, $ideal, $due, $now) ON CONFLICT(order_number) DO UPDATE SET " +
                     "part_number = excluded.part_number, target_qty = excluded.target_qty, " +
                     "ideal_cycle_seconds = excluded.ideal_cycle_seconds, due_at = excluded.due_at",
                    ("$number", f[0]), ("$part", f[1]), ("$target", target), ("$ideal", ideal), ("$due", Time(due)),
                    ("$now", Time(DateTimeOffset.UtcNow)));
                // Inserts and updates are both counted.
                imported++;
            }
        });
        // Returned only after the transaction commits; an exception part-way rolls back every row
        // of the import.
        return imported;
    }

    /// <summary>ERP actuals: a header, then one line per order with its good and scrap quantities and status.</summary>
    public string ExportErpActualsCsv()
    {
        // The header names the fields in the order each line writes them.
        var sb = new StringBuilder("OrderNumber,PartNumber,TargetQty,GoodQty,ScrapQty,Status\n");
        // All orders, in id order, with numbers formatted under the invariant culture.
        foreach (var o in GetProductionOrders(null))
            sb.Append(CultureInfo.InvariantCulture, $"{o.OrderNumber},{o.PartNumber},{o.TargetQty},{o.GoodQty},{o.ScrapQty},{o.Status}\n");
        return sb.ToString();
    }

    // ---------- plumbing ----------

    private static MachineRecord ReadMachine(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Name = r.GetString(1), IpAddress = r.GetString(2), Port = r.GetInt32(3), EndpointUrl = r.GetString(4),
        Enabled = r.GetBoolean(5), MtconnectUuid = Text(r, 6), DeviceName = Text(r, 7), Make = Text(r, 8), Model = Text(r, 9),
        ControlModel = Text(r, 10), IsDemo = r.GetBoolean(11),
        CurrentState = Enum.TryParse<MachineState>(r.GetString(12), out var s) ? s : MachineState.Unknown,
        IdealCycleSeconds = Number(r, 13), PartsGoodManual = r.IsDBNull(14) ? null : r.GetInt32(14),
        PartsScrapManual = r.IsDBNull(15) ? null : r.GetInt32(15), CreatedAt = ParseTime(r.GetString(16)),
        LastSeenAt = OptionalTime(Text(r, 17)), CurrentProgram = Text(r, 18), PartCount = Text(r, 19), Execution = Text(r, 20),
        Mode = Text(r, 21), Availability = Text(r, 22), LastError = Text(r, 23), SiteName = Text(r, 24), Department = Text(r, 25),
        MachineGroup = Text(r, 26),
    };

    /// <summary>
    /// Converts to UTC before formatting: a 10:00 reading at offset +02:00 is written as 08:00 with
    /// a Z.
    /// </summary>
    private static string Time(DateTimeOffset t) => t.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null passes through as null, which Command binds as SQL NULL.
    /// </summary>
    private static string? Time(DateTimeOffset? t) => t is { } v ? Time(v) : null;

    /// <summary>
    /// AssumeUniversal covers text without a zone and AdjustToUniversal sets the offset to zero, so
    /// every time read back is in UTC.
    /// </summary>
    private static DateTimeOffset ParseTime(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// SQL NULL, read as a null string, stays null.
    /// </summary>
    private static DateTimeOffset? OptionalTime(string? s) => s is null ? null : ParseTime(s);

    /// <summary>
    /// Maps SQL NULL to a null string instead of letting GetString throw.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Maps SQL NULL to a null double.
    /// </summary>
    private static double? Number(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    /// <summary>
    /// Builds a command on the shared connection; callers must hold _gate, as Exec, Scalar and
    /// Query do.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object? Value)[] parameters)
    {
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command names it. This attaches _tx inside InTransaction and
        // leaves the field null outside it.
        cmd.Transaction = _tx;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Returns the number of rows the statement changed; UpsertAlarm and DeleteDemoMachines use the
    /// count.
    /// </summary>
    private int Exec(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            // The command is disposed before the lock is released.
            using var cmd = Command(sql, parameters);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there is no row, which GetSetting
    /// relies on.
    /// </summary>
    private object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, parameters);
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// Reads every row into a list while the lock is held, so callers get a finished list and no
    /// reader stays open past the lock.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, parameters);
            using var reader = cmd.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(read(reader));
            return rows;
        }
    }

    /// <summary>
    /// Runs work as one transaction under the lock; the statements inside reach _tx through
    /// Command.
    /// </summary>
    private void InTransaction(Action work)
    {
        lock (_gate)
        {
            // If work throws, Commit is skipped and disposing tx rolls the changes back, while the
            // exception goes on to the caller.
            using var tx = _conn.BeginTransaction();
            _tx = tx;
            try
            {
                work();
                tx.Commit();
            }
            finally
            {
                // Cleared in finally so that commands after a commit or a failure are not tied to
                // the finished transaction.
                _tx = null;
            }
        }
    }
}
