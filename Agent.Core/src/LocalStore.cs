using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Agent.Core;

/// <summary>
/// Encrypted local register (SQLCipher, password on device) on disk, with the reporting API. Fully
/// offline: nothing here reaches the network.
/// </summary>
public sealed class LocalStore : IDisposable
{
    /// <summary>
    /// Raise this together with a new step in Migrate that sets the same user_version. Otherwise
    /// existing stores skip the step, or are refused as newer.
    /// </summary>
    private const int SchemaVersion = 13;
    private readonly SqliteConnection _db;
    /// <summary>
    /// These exact texts are stored in project_cache.source. Changing them orphans rows that are
    /// already cached.
    /// </summary>
    public const string CentralSource = "centraal";
    public const string LocalSource = "lokaal";
    /// <summary>
    /// One connection is shared by every method, so every public member takes this lock. Private
    /// helpers named "...Locked" and ReplaceProjects expect it to be held already.
    /// </summary>
    private readonly object _gate = new();

    public LocalStore(string path, string key)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path, Password = key,
            // WAL and open read transactions do not mix: a connection that has read and kept the
            // snapshot would still see its old view the next time it reads again while another
            // writes, even though nothing has changed. Every new transaction starts with a fresh
            // read mark, as with any other database.
            Pooling = false,
        };
        _db = new SqliteConnection(builder.ToString());
        try
        {
            _db.Open();
            // WAL lets readers keep reading while a writer holds the file.
            Execute("PRAGMA journal_mode = WAL");
            // Migrate must run before the Ensure steps. It throws on a newer schema before anything
            // else is created.
            Migrate();
            // These tables sit outside user_version and are created with IF NOT EXISTS on every open.
            // Changing one of them needs its own ALTER, because an existing table is kept as it is.
            EnsureMailTables();
            EnsureCalendarTables();
        }
        catch
        {
            // A store that fails to open lets go of its file at once.
            _db.Dispose();
            throw;
        }
    }

    // Outlook's view of the day — from another machine: who holds a meeting then is not free, even
    // though no keyboard or mouse says so. The registrer knows nothing about others' calendars, so
    // this table stands apart: nothing reads it to work out whether registration was made here.
    private void EnsureCalendarTables()
    {
        Execute(
            """
            CREATE TABLE IF NOT EXISTS calendar_event (
                id         TEXT NOT NULL,
                start_ms   INTEGER NOT NULL,
                end_ms     INTEGER NOT NULL,
                offset_min INTEGER NOT NULL,
                subject    TEXT NOT NULL,
                location   TEXT NOT NULL,
                private    INTEGER NOT NULL,
                all_day    INTEGER NOT NULL,
                free       INTEGER NOT NULL,
                PRIMARY KEY (id, start_ms)
            );
            CREATE TABLE IF NOT EXISTS calendar_dismissed (key TEXT PRIMARY KEY, start_ms INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS away_period (
                start_ms   INTEGER NOT NULL,
                end_ms     INTEGER NOT NULL,
                offset_min INTEGER NOT NULL,
                kind       TEXT NOT NULL,
                PRIMARY KEY (start_ms, kind)
            );
            """);
    }

    // A downloaded range replaces itself: events that have moved or been removed all thus vanish in
    // one step, instead of piling up — otherwise ten appointments would still exist at the old times.
    public void ReplaceCalendar(DateTimeOffset from, DateTimeOffset to, IEnumerable<CalendarEvent> events)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using (var clear = _db.CreateCommand())
            {
                clear.Transaction = transaction;
                // The range is half-open on the start time. An event that starts before from but
                // runs into the range is kept by this replace.
                clear.CommandText = "DELETE FROM calendar_event WHERE start_ms >= $from AND start_ms < $to";
                clear.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
                clear.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
                clear.ExecuteNonQuery();
            }

            using var insert = _db.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT OR REPLACE INTO calendar_event (id, start_ms, end_ms, offset_min, subject, location, private, all_day, free)
                VALUES ($id, $start, $end, $offset, $subject, $location, $private, $allDay, $free)
                """;
            var id = insert.Parameters.Add("$id", SqliteType.Text);
            var start = insert.Parameters.Add("$start", SqliteType.Integer);
            var end = insert.Parameters.Add("$end", SqliteType.Integer);
            var offset = insert.Parameters.Add("$offset", SqliteType.Integer);
            var subject = insert.Parameters.Add("$subject", SqliteType.Text);
            var location = insert.Parameters.Add("$location", SqliteType.Text);
            var privateEvent = insert.Parameters.Add("$private", SqliteType.Integer);
            var allDay = insert.Parameters.Add("$allDay", SqliteType.Integer);
            var free = insert.Parameters.Add("$free", SqliteType.Integer);
            // Events outside [from, to) are not stored. Without this filter, an event starting
            // outside the range would survive the next replace of its own range, because the
            // delete above only clears this range.
            foreach (var ev in events.Where(e => e.Start >= from && e.Start < to))
            {
                id.Value = ev.Id;
                start.Value = ev.Start.ToUnixTimeMilliseconds();
                end.Value = ev.End.ToUnixTimeMilliseconds();
                // The offset is stored as whole minutes next to the UTC milliseconds so that a
                // read shows the event's own local time again. For example, +02:00 is stored as
                // 120.
                offset.Value = (int)ev.Start.Offset.TotalMinutes;
                // A private event keeps its time, and whether it is free or all-day, but never its
                // subject or location.
                subject.Value = ev.Private ? "" : ev.Subject;
                location.Value = ev.Private ? "" : ev.Location;
                privateEvent.Value = ev.Private ? 1 : 0;
                allDay.Value = ev.AllDay ? 1 : 0;
                free.Value = ev.Free ? 1 : 0;
                insert.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    public IReadOnlyList<CalendarEvent> CalendarBetween(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT id, start_ms, end_ms, offset_min, subject, location, private, all_day, free FROM calendar_event
                WHERE end_ms > $from AND start_ms < $to ORDER BY start_ms
                """;
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            var events = new List<CalendarEvent>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The stored offset restores the local time of the event, not the current zone. A
                // meeting saved in summer still reads at +02:00 in winter.
                var offset = TimeSpan.FromMinutes(reader.GetInt32(3));
                events.Add(new CalendarEvent(reader.GetString(0),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(offset),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)).ToOffset(offset),
                    reader.GetString(4), reader.GetString(5),
                    reader.GetInt32(6) == 1, reader.GetInt32(7) == 1, reader.GetInt32(8) == 1));
            }
            return events;
        }
    }

    // One meeting that the shock has already asked about — independent of the calendar, because it
    // outlives the download: answering a shock also registers "not from this screen", and that still
    // stands when Outlook says a while later that it has gone or moved.
    private static long MeetingStart(string key)
    {
        // The key is "{place}|{start in ms}"; when the start cannot be read, now counts.
        var parts = key.Split('|');
        // A key without exactly one "|" or with an unreadable number gets the current time as its
        // start. The retention clean-up below then removes it only once that moment has passed the
        // limit.
        return parts.Length == 2 && long.TryParse(parts[1], out var start) ? start : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Adds one rejected meeting. The copy then stops covering the time for real, without the
    /// registrer's answer changing — a time in which two "keyboard" versions exist would otherwise be
    /// booked twice.
    /// </summary>
    public void DismissMeeting(string key)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // OR IGNORE makes a repeated dismissal harmless: the first start_ms stays.
            command.CommandText = "INSERT OR IGNORE INTO calendar_dismissed (key, start_ms) VALUES ($key, $start)";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$start", MeetingStart(key));
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlySet<string> DismissedMeetings()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT key FROM calendar_dismissed";
            var keys = new HashSet<string>(StringComparer.Ordinal);
            using var reader = command.ExecuteReader();
            while (reader.Read()) keys.Add(reader.GetString(0));
            return keys;
        }
    }

    /// <summary>
    /// Saves a shock answer. Without an end time, none was given: there is then no complete "from X to
    /// now" episode to keep, and unanswered or interrupted must come out the same for the
    /// registrer — so nothing to an empty end time at all (that would even read as lock).
    /// </summary>
    public void SaveAway(AwayPeriod period)
    {
        // Zero and negative lengths are dropped before any write. For example, Start and End both
        // at 10:00 store nothing.
        if (period.End <= period.Start) return;
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                INSERT INTO away_period (start_ms, end_ms, offset_min, kind) VALUES ($start, $end, $offset, $kind)
                ON CONFLICT (start_ms, kind) DO UPDATE SET end_ms = MAX(end_ms, excluded.end_ms)
                """;
            command.Parameters.AddWithValue("$start", period.Start.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$end", period.End.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$offset", (int)period.Start.Offset.TotalMinutes);
            command.Parameters.AddWithValue("$kind", period.Kind.ToString());
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<AwayPeriod> AwayBetween(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                "SELECT start_ms, end_ms, offset_min, kind FROM away_period WHERE end_ms > $from AND start_ms < $to ORDER BY start_ms";
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            var periods = new List<AwayPeriod>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var offset = TimeSpan.FromMinutes(reader.GetInt32(2));
                periods.Add(new AwayPeriod(
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).ToOffset(offset),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(offset),
                    Enum.TryParse<AwayKind>(reader.GetString(3), out var kind) ? kind : default));
            }
            return periods;
        }
    }

    /// <summary>
    /// Removes all downloaded Outlook data — on switching off: it has then not only stopped but also
    /// gone, so it cannot silently come back the next time someone opens the screen.
    /// </summary>
    public void ForgetCalendar()
    {
        // Only the events go. Dismissed meetings and away periods stay, and wait for the retention
        // clean-up.
        lock (_gate) Execute("DELETE FROM calendar_event;");
    }

    // ---------------------------------------------------------------------- collecting

    public void Save(IEnumerable<Segment> segments)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using var command = _db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO segment (start_ms, end_ms, offset_min, app, title, document)
                VALUES ($start, $end, $offset, $app, $title, $document)
                ON CONFLICT (start_ms) DO UPDATE SET end_ms = excluded.end_ms
                """;
            var start = command.Parameters.Add("$start", SqliteType.Integer);
            var end = command.Parameters.Add("$end", SqliteType.Integer);
            var offset = command.Parameters.Add("$offset", SqliteType.Integer);
            var app = command.Parameters.Add("$app", SqliteType.Text);
            var title = command.Parameters.Add("$title", SqliteType.Text);
            var document = command.Parameters.Add("$document", SqliteType.Text);
            foreach (var segment in segments)
            {
                start.Value = segment.Start.ToUnixTimeMilliseconds();
                end.Value = segment.End.ToUnixTimeMilliseconds();
                offset.Value = (int)segment.Start.Offset.TotalMinutes;
                app.Value = segment.App;
                title.Value = segment.Title ?? (object)DBNull.Value;
                document.Value = segment.Document ?? (object)DBNull.Value;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Adds segments from elsewhere — an agent's register, that of a colleague or from before — without
    /// overwriting. A segment that overlaps one already present is skipped entirely, not cut: the
    /// difference would otherwise mean keeping a sliver of time nobody wanted on one's own — the
    /// register counts differences. Returns how many were added and how many skipped.
    /// </summary>
    public (int added, int skipped) Import(IEnumerable<Segment> segments)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using var command = _db.CreateCommand();
            command.Transaction = transaction;
            // The WHERE makes the whole thing conditional: if something in it overlaps, the statement
            // inserts 0 rows.
            command.CommandText =
                """
                INSERT INTO segment (start_ms, end_ms, offset_min, app, title, document, project)
                SELECT $start, $end, $offset, $app, $title, $document, $project
                WHERE NOT EXISTS (SELECT 1 FROM segment WHERE end_ms > $start AND start_ms < $end)
                """;
            var start = command.Parameters.Add("$start", SqliteType.Integer);
            var end = command.Parameters.Add("$end", SqliteType.Integer);
            var offset = command.Parameters.Add("$offset", SqliteType.Integer);
            var app = command.Parameters.Add("$app", SqliteType.Text);
            var title = command.Parameters.Add("$title", SqliteType.Text);
            var document = command.Parameters.Add("$document", SqliteType.Text);
            var project = command.Parameters.Add("$project", SqliteType.Text);
            var added = 0;
            var skipped = 0;
            // Sorting by start decides which of two overlapping imports wins: the earlier one.
            foreach (var s in segments.OrderBy(s => s.Start))
            {
                start.Value = s.Start.ToUnixTimeMilliseconds();
                end.Value = s.End.ToUnixTimeMilliseconds();
                offset.Value = (int)s.Start.Offset.TotalMinutes;
                app.Value = s.App;
                title.Value = s.Title ?? (object)DBNull.Value;
                document.Value = s.Document ?? (object)DBNull.Value;
                project.Value = s.ProjectNumber ?? (object)DBNull.Value;
                // With the WHERE false, the insert changes 0 rows. An insert whose start equals an
                // existing start_ms also overlaps, so it is skipped here rather than failing on
                // the key.
                if (command.ExecuteNonQuery() == 1) added++; else skipped++;
            }
            transaction.Commit();
            return (added, skipped);
        }
    }

    // Every segment overlapping the interval — the cut-off edges included, because the display crops
    // them and doubts at the edge can be cleared up.
    public IReadOnlyList<Segment> Between(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT start_ms, end_ms, offset_min, app, title, document, project FROM segment
                WHERE end_ms > $from AND start_ms < $to ORDER BY start_ms
                """;
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            var segments = new List<Segment>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var offset = TimeSpan.FromMinutes(reader.GetInt32(2));
                segments.Add(new Segment(
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).ToOffset(offset),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(offset),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6)));
            }
            return segments;
        }
    }

    /// <summary>Segments with a project number — the pool that has been taken out of the total.</summary>
    public IReadOnlyList<Segment> ChosenBetween(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT start_ms, end_ms, offset_min, app, title, document, project FROM segment
                WHERE project IS NOT NULL AND end_ms > $from AND start_ms < $to ORDER BY start_ms
                """;
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            var segments = new List<Segment>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var offset = TimeSpan.FromMinutes(reader.GetInt32(2));
                segments.Add(new Segment(
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).ToOffset(offset),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(offset),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.GetString(6)));
            }
            return segments;
        }
    }

    /// <summary>
    /// Assigns or, with null, removes a project number — per segment, so that one day can be
    /// distributed across several targets, evenly or by hand. Also overwrites the number of claude
    /// time starting at the same moment. Batched in one transaction: an even spread needs hundreds
    /// of segments.
    /// </summary>
    public void SetProject(IEnumerable<DateTimeOffset> starts, string? projectNumber) => ForEachStart(
        starts,
        """
        UPDATE segment SET project = $project WHERE start_ms = $start;
        UPDATE claude_time SET project = $project WHERE start_ms = $start;
        """,
        ("$project", projectNumber ?? (object)DBNull.Value));

    /// <summary>Removes a work moment; claude time at that moment is marked as removed.</summary>
    public void Delete(IEnumerable<DateTimeOffset> starts) => ForEachStart(
        starts,
        """
        DELETE FROM segment WHERE start_ms = $start;
        UPDATE claude_time SET removed = 1 WHERE start_ms = $start;
        """);

    /// <summary>Runs the same statement for each work moment, inside one transaction.</summary>
    private void ForEachStart(IEnumerable<DateTimeOffset> starts, string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using var command = _db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            // The fixed parameters are bound once, before $start. Only $start changes per
            // iteration. Both statements in the SQL use the same values.
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            var start = command.Parameters.Add("$start", SqliteType.Integer);
            foreach (var s in starts)
            {
                start.Value = s.ToUnixTimeMilliseconds();
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    // ------------------------------------------------------------------ claude sessions

    /// <summary>
    /// Stores spans idempotently: the same start of the same session updates its end, title and
    /// hints instead of doubling — the sweep may cover an overlapping range more than once.
    /// </summary>
    public void SaveClaude(IEnumerable<ClaudeSpan> spans)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using var command = _db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO claude_time (session, start_ms, end_ms, offset_min, title, hints)
                VALUES ($session, $start, $end, $offset, $title, $hints)
                ON CONFLICT (session, start_ms) DO UPDATE SET end_ms = excluded.end_ms, title = excluded.title, hints = excluded.hints
                """;
            var session = command.Parameters.Add("$session", SqliteType.Text);
            var start = command.Parameters.Add("$start", SqliteType.Integer);
            var end = command.Parameters.Add("$end", SqliteType.Integer);
            var offset = command.Parameters.Add("$offset", SqliteType.Integer);
            var title = command.Parameters.Add("$title", SqliteType.Text);
            var hints = command.Parameters.Add("$hints", SqliteType.Text);
            foreach (var span in spans)
            {
                session.Value = span.Session;
                start.Value = span.Start.ToUnixTimeMilliseconds();
                end.Value = span.End.ToUnixTimeMilliseconds();
                offset.Value = (int)span.Start.Offset.TotalMinutes;
                title.Value = span.Title;
                hints.Value = span.Hints;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// The register view of claude time: segments of their own app, with the title as title and the
    /// hints as document. Removed spans stay out.
    /// </summary>
    public IReadOnlyList<Segment> ClaudeBetween(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT start_ms, end_ms, offset_min, title, hints, project FROM claude_time
                WHERE end_ms > $from AND start_ms < $to AND removed = 0 ORDER BY start_ms
                """;
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            var segments = new List<Segment>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var offset = TimeSpan.FromMinutes(reader.GetInt32(2));
                segments.Add(new Segment(
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).ToOffset(offset),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(offset),
                    ClaudeTranscript.App,
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
            }
            return segments;
        }
    }

    /// <summary>Remembered transcript files with the start of the last read (0 = empty) — unchanged means nothing to redo.</summary>
    public IReadOnlyDictionary<string, long> ClaudeFiles()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT path, stamp FROM claude_file";
            // Paths compare ignoring case. Two spellings of one path share a single stamp here.
            var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read()) files[reader.GetString(0)] = reader.GetInt64(1);
            return files;
        }
    }

    public void MarkClaudeFile(string path, long stamp)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // The upsert replaces only the stamp. A file path appears at most once.
            command.CommandText = "INSERT INTO claude_file (path, stamp) VALUES ($path, $stamp) ON CONFLICT (path) DO UPDATE SET stamp = excluded.stamp";
            command.Parameters.AddWithValue("$path", path);
            command.Parameters.AddWithValue("$stamp", stamp);
            command.ExecuteNonQuery();
        }
    }

    // ------------------------------------------------------------------ reporting

    public TimeSpan TotalBetween(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT COALESCE(SUM(MIN(end_ms, $to) - MAX(start_ms, $from)), 0) FROM segment
                WHERE end_ms > $from AND start_ms < $to
                """;
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            // SUM over no rows is NULL, so COALESCE turns an empty window into 0 instead of a null
            // that the cast would reject. Each row counts only its part inside the window. For
            // example, a segment from 09:50 to 10:20 in a 10:00–11:00 window adds 20 minutes, not
            // 30.
            return TimeSpan.FromMilliseconds((long)command.ExecuteScalar()!);
        }
    }

    /// <summary>
    /// Retention: clears titles and documents older than the limit — after a month the time matters,
    /// not which program was active. The rows remain, so the measured amounts do not change. Returns
    /// how many rows lost content.
    /// </summary>
    public int ForgetTitles(DateTimeOffset before)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                UPDATE segment SET title = NULL, document = NULL WHERE end_ms < $before AND (title IS NOT NULL OR document IS NOT NULL);
                UPDATE claude_time SET title = NULL WHERE end_ms < $before AND title IS NOT NULL;
                DELETE FROM calendar_event WHERE end_ms < $before;
                DELETE FROM calendar_dismissed WHERE start_ms < $before;
                DELETE FROM away_period WHERE end_ms < $before;
                """;
            command.Parameters.AddWithValue("$before", before.ToUnixTimeMilliseconds());
            // The return value is the number of changes summed over all five statements, deletes
            // included, not only the rows whose titles were cleared.
            return command.ExecuteNonQuery();
        }
    }

    // ------------------------------------------------------------------ approved entries

    public void Approve(DateOnly day, IEnumerable<ApprovedEntry> entries, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using (var clear = _db.CreateCommand())
            {
                clear.Transaction = transaction;
                // Approving replaces the whole day. An empty list leaves the day with no entries,
                // and ApprovedAt then returns null for it.
                clear.CommandText = "DELETE FROM approved_entry WHERE day = $day";
                clear.Parameters.AddWithValue("$day", day.ToString("O"));
                clear.ExecuteNonQuery();
            }

            var line = 0;
            foreach (var entry in entries)
            {
                using var command = _db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO approved_entry (day, line, project_number, project_name, activity, minutes, description, approved_ms, extra, development, tested, wbso, wbso_min, wbso_doubt_min)
                    VALUES ($day, $line, $number, $name, $activity, $minutes, $description, $at, $extra, $development, $tested, $wbso, $wbsoMin, $wbsoDoubt)
                    """;
                command.Parameters.AddWithValue("$day", day.ToString("O"));
                // Lines are numbered from 0 in the order the entries arrive. UpdateWbso addresses
                // entries by this same number, so the order must stay stable between approving and
                // updating.
                command.Parameters.AddWithValue("$line", line++);
                command.Parameters.AddWithValue("$number", entry.ProjectNumber);
                command.Parameters.AddWithValue("$name", entry.ProjectName);
                command.Parameters.AddWithValue("$activity", entry.Activity);
                command.Parameters.AddWithValue("$minutes", entry.Minutes);
                command.Parameters.AddWithValue("$description", entry.Description);
                command.Parameters.AddWithValue("$at", at.ToUnixTimeMilliseconds());
                command.Parameters.AddWithValue("$extra", entry.Extra ? 1 : 0);
                command.Parameters.AddWithValue("$development", entry.Development);
                command.Parameters.AddWithValue("$tested", entry.TestedWith);
                command.Parameters.AddWithValue("$wbso", entry.Wbso);
                command.Parameters.AddWithValue("$wbsoMin", entry.WbsoMinutes);
                command.Parameters.AddWithValue("$wbsoDoubt", entry.WbsoDoubtMinutes);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    public IReadOnlyList<ApprovedEntry> Approved(DateOnly from, DateOnly to)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT day, project_number, project_name, activity, minutes, description, extra, development, tested, wbso, wbso_min, wbso_doubt_min FROM approved_entry
                WHERE day >= $from AND day <= $to ORDER BY day, line
                """;
            command.Parameters.AddWithValue("$from", from.ToString("O"));
            command.Parameters.AddWithValue("$to", to.ToString("O"));
            var entries = new List<ApprovedEntry>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entries.Add(new ApprovedEntry(
                    DateOnly.ParseExact(reader.GetString(0), "O"), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetInt32(4), reader.GetString(5),
                    reader.GetInt32(6) != 0, reader.GetString(7), reader.GetString(8),
                    reader.GetString(9), reader.GetInt32(10), reader.GetInt32(11)));
            }
            return entries;
        }
    }

    public DateTimeOffset? ApprovedAt(DateOnly day)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT MAX(approved_ms) FROM approved_entry WHERE day = $day";
            command.Parameters.AddWithValue("$day", day.ToString("O"));
            // MAX over no rows gives NULL, which is not a long, so an unapproved day returns null.
            // The stamp is returned in this machine's local offset.
            return command.ExecuteScalar() is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime() : null;
        }
    }

    /// <summary>
    /// Locks days — in both sections it ranks as an approved day, but with entries that are kept as
    /// they are on pushing. Idempotent.
    /// </summary>
    public void LockDays(IEnumerable<DateOnly> days)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            foreach (var day in days)
            {
                using var command = _db.CreateCommand();
                command.Transaction = transaction;
                // OR IGNORE is what makes locking the same day twice a no-op.
                command.CommandText = "INSERT OR IGNORE INTO locked_day (day) VALUES ($day)";
                command.Parameters.AddWithValue("$day", day.ToString("O"));
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    public bool IsLocked(DateOnly day)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM locked_day WHERE day = $day";
            command.Parameters.AddWithValue("$day", day.ToString("O"));
            return (long)command.ExecuteScalar()! > 0;
        }
    }

    /// <summary>
    /// Days with register entries that have not yet been pushed or have changed since the push, with
    /// the timestamp of the last change (= approved_ms). A recall creates no new row but raises
    /// approved_ms, so it ranks as changed here too.
    /// </summary>
    public IReadOnlyList<(DateOnly Day, long Stamp)> PendingDays()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT a.day, MAX(a.approved_ms) FROM approved_entry a
                LEFT JOIN pushed_day p ON p.day = a.day
                GROUP BY a.day HAVING p.approved_ms IS NULL OR p.approved_ms <> MAX(a.approved_ms)
                ORDER BY a.day
                """;
            var days = new List<(DateOnly, long)>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) days.Add((DateOnly.ParseExact(reader.GetString(0), "O"), reader.GetInt64(1)));
            return days;
        }
    }

    public void MarkPushed(DateOnly day, long approvedMs)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                INSERT INTO pushed_day (day, approved_ms) VALUES ($day, $ms)
                ON CONFLICT (day) DO UPDATE SET approved_ms = excluded.approved_ms
                """;
            command.Parameters.AddWithValue("$day", day.ToString("O"));
            command.Parameters.AddWithValue("$ms", approvedMs);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Entries from days not yet pushed or changed since the push, leaving out the given day.
    /// </summary>
    public IReadOnlyList<ApprovedEntry> UnsentEntries(DateOnly? except = null)
    {
        // Each pending day is read through Approved, which takes the lock again for each call.
        // Approved reads exactly one day, so days keep the order that PendingDays gives them.
        return [.. PendingDays().Where(p => p.Day != except).SelectMany(p => Approved(p.Day, p.Day))];
    }

    /// <summary>Project numbers from own entries — for claiming in mail.</summary>
    public IReadOnlySet<string> ApprovedProjects()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT DISTINCT project_number FROM approved_entry";
            var numbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read()) numbers.Add(reader.GetString(0));
            return numbers;
        }
    }

    // ------------------------------------------------------------------ budgets

    /// <summary>
    /// Replaces the saved hours budgets — on each pull. Removed projects leave, and their
    /// notification step goes with them.
    /// </summary>
    public void SetBudgets(IEnumerable<BudgetStatus> budgets)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using (var flag = _db.CreateCommand())
            {
                flag.Transaction = transaction;
                // This is mark and sweep. Every row is first flagged stale, and the upserts below
                // re-flag the ones still listed. Whatever stays at 0 is deleted after the loop. An
                // empty input therefore clears the whole table.
                flag.CommandText = "UPDATE budget SET current = 0";
                flag.ExecuteNonQuery();
            }

            foreach (var budget in budgets)
            {
                using var command = _db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO budget (project_number, budget_min, used_min, warn_percent, current) VALUES ($number, $budget, $used, $warn, 1)
                    ON CONFLICT (project_number) DO UPDATE SET budget_min = excluded.budget_min, used_min = excluded.used_min, warn_percent = excluded.warn_percent, current = 1
                    """;
                command.Parameters.AddWithValue("$number", budget.ProjectNumber);
                command.Parameters.AddWithValue("$budget", budget.BudgetMinutes);
                command.Parameters.AddWithValue("$used", budget.UsedMinutes);
                command.Parameters.AddWithValue("$warn", budget.WarnPercent);
                command.ExecuteNonQuery();
            }

            using (var purge = _db.CreateCommand())
            {
                purge.Transaction = transaction;
                // This must run after the loop and inside the same transaction. Running it earlier
                // would delete rows that are about to be re-flagged, and readers never see a
                // half-replaced list.
                purge.CommandText = "DELETE FROM budget WHERE current = 0";
                purge.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    public IReadOnlyList<BudgetStatus> Budgets()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT project_number, budget_min, used_min, warn_percent FROM budget ORDER BY project_number";
            var budgets = new List<BudgetStatus>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                budgets.Add(new BudgetStatus(reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3)));
            return budgets;
        }
    }

    /// <summary>
    /// Replaces the codes with pooled hours: unlisted codes count as extra — recorded on the entry,
    /// filtered away by the register before pushing.
    /// </summary>
    public void SetBudgetProjects(IEnumerable<string> projectNumbers)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            using (var clear = _db.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM budget_project";
                clear.ExecuteNonQuery();
            }

            foreach (var number in projectNumbers)
            {
                using var command = _db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT OR IGNORE INTO budget_project (project_number) VALUES ($number)";
                command.Parameters.AddWithValue("$number", number);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    public IReadOnlySet<string> BudgetProjects()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT project_number FROM budget_project";
            var numbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read()) numbers.Add(reader.GetString(0));
            return numbers;
        }
    }

    /// <summary>How far each project has already been warned — so each step notifies exactly once.</summary>
    public IReadOnlyDictionary<string, int> BudgetNotified()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT project_number, notified FROM budget";
            var notified = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read()) notified[reader.GetString(0)] = reader.GetInt32(1);
            return notified;
        }
    }

    public void SetBudgetNotified(string projectNumber, int level)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "UPDATE budget SET notified = $level WHERE project_number = $number";
            command.Parameters.AddWithValue("$level", level);
            command.Parameters.AddWithValue("$number", projectNumber);
            command.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------------- central state

    /// <summary>
    /// Clears the state that belongs to one service: on disconnecting, so that when connecting the
    /// lock days and budgets cannot badly shunt the budget rules.
    /// </summary>
    public void ForgetServiceState()
    {
        // The literal 'centraal' must stay equal to CentralSource. Local projects and the WBSO
        // notice day stay.
        lock (_gate) Execute(
            "DELETE FROM pushed_day; DELETE FROM locked_day; DELETE FROM budget; DELETE FROM budget_project; DELETE FROM project_cache WHERE source = 'centraal'; DELETE FROM store_value WHERE key IN ('centraal_versie', 'wbso', 'meerwerk', 'mail_tot'); DELETE FROM mail_seen; DELETE FROM mail_contact; DELETE FROM mail_suggestion;");
    }

    public void SetExtraWorkOrders(IEnumerable<ExtraWorkScope> orders)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('meerwerk', $json)";
            command.Parameters.AddWithValue("$json", System.Text.Json.JsonSerializer.Serialize(orders.ToList()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Codes a registrer is putting in for his team — pulled or accepted from mail. Fetched
    /// ones first, then mail ones that the person has decided on (not open or declined): a
    /// mail offer may fall outside the coming check-in period, but agreeing to a
    /// projectcode is agreeing to hours on it, so it still counts.
    /// </summary>
    public IReadOnlyList<ExtraWorkScope> ExtraWorkOrders()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'meerwerk'";
            var fetched = new List<ExtraWorkScope>();
            // A missing or corrupt JSON value is treated as an empty list rather than an error, so
            // the mail-based orders still come back.
            if (command.ExecuteScalar() is string json)
                try { fetched = System.Text.Json.JsonSerializer.Deserialize<List<ExtraWorkScope>>(json) ?? []; }
                catch (System.Text.Json.JsonException) { }

            // Only accepted suggestions with direct = 1 are added, after the fetched orders and in
            // received order. Their end is left open as null.
            fetched.AddRange(SuggestionsLocked("state = 'Accepted' AND direct = 1")
                .Select(s => new ExtraWorkScope(s.ProjectNumber, s.From, null, s.Activity, s.Description)));
            return fetched;
        }
    }

    /// <summary>
    /// Until when mail has been checked — unset until the first pull (which takes only seven days).
    /// </summary>
    public DateTimeOffset? MailCheckedUntil()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'mail_tot'";
            // A non-numeric value reads as unset rather than throwing.
            return command.ExecuteScalar() is string v && long.TryParse(v, out var ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
        }
    }

    public void SetMailCheckedUntil(DateTimeOffset at)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('mail_tot', $ms)";
            // The invariant culture keeps the stored text plain digits, so long.TryParse reads it
            // back on any culture.
            command.Parameters.AddWithValue("$ms", at.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Whether this message (hash of IMAP UID and folder) is already registered.</summary>
    public bool MailSeen(string idHash)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT 1 FROM mail_seen WHERE id_hash = $id";
            command.Parameters.AddWithValue("$id", idHash);
            // ExecuteScalar gives null when no row matches, so null means "not seen".
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Every message comes in here — claimed (with the code), skipped or already registered — so that
    /// the next pull does not fetch it again and so that a thread's earlier mail is still
    /// recognizable as such.
    /// </summary>
    public void MarkMailSeen(string idHash, string conversationHash, string projectNumber, string outcome, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                INSERT OR REPLACE INTO mail_seen (id_hash, conversation_hash, project, outcome, seen_ms)
                VALUES ($id, $conversation, $project, $outcome, $at)
                """;
            command.Parameters.AddWithValue("$id", idHash);
            command.Parameters.AddWithValue("$conversation", conversationHash);
            command.Parameters.AddWithValue("$project", projectNumber);
            command.Parameters.AddWithValue("$outcome", outcome);
            command.Parameters.AddWithValue("$at", at.ToUnixTimeMilliseconds());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Project number earlier in this thread (a reply may name none itself).</summary>
    public string? ConversationProject(string conversationHash)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // The most recently seen message of the thread with a non-empty project wins. Messages
            // recorded with an empty project are skipped. A thread without one returns null.
            command.CommandText = "SELECT project FROM mail_seen WHERE conversation_hash = $conversation AND project <> '' ORDER BY seen_ms DESC LIMIT 1";
            command.Parameters.AddWithValue("$conversation", conversationHash);
            return command.ExecuteScalar() as string;
        }
    }

    /// <summary>
    /// Whether the registrer has already dealt with this code in this thread — a full refusal or a
    /// settle-up — so that replies afterwards do not raise the same code anew.
    /// </summary>
    public bool ConversationSettled(string conversationHash, string projectNumber)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                SELECT 1 FROM mail_suggestion WHERE conversation = $conversation AND project = $project COLLATE NOCASE
                AND state IN ('Accepted', 'Sent', 'FixedPrice', 'Refused')
                """;
            command.Parameters.AddWithValue("$conversation", conversationHash);
            command.Parameters.AddWithValue("$project", projectNumber);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>Remembered addresses per code — mail with these is assigned without searching.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> MailContacts()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT address, project FROM mail_contact ORDER BY address";
            // Lookups by address ignore case, matching the column's collation.
            var contacts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The dictionary is built as mutable lists, then exposed read-only below.
                // Addresses are read in ascending order.
                if (!contacts.TryGetValue(reader.GetString(0), out var projects)) contacts[reader.GetString(0)] = projects = [];
                projects.Add(reader.GetString(1));
            }
            return contacts.ToDictionary(r => r.Key, r => (IReadOnlyList<string>)r.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    public void AddMailContact(string address, string projectNumber, DateTimeOffset at)
    {
        // An empty address or project number stores nothing. A string of only spaces passes this
        // check and is trimmed to empty below.
        if (address.Length == 0 || projectNumber.Length == 0) return;
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR IGNORE INTO mail_contact (address, project, added_ms) VALUES ($address, $project, $at)";
            // Addresses are trimmed and lowercased. The column also compares without case, so the
            // same contact is not stored twice under another casing.
            command.Parameters.AddWithValue("$address", address.Trim().ToLowerInvariant());
            command.Parameters.AddWithValue("$project", projectNumber);
            command.Parameters.AddWithValue("$at", at.ToUnixTimeMilliseconds());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Enters the mail hour as an open suggestion — once per thread and code; if the thread's mail in
    /// between carries a heavier score (a site correcting itself), it is updated. False when it
    /// remains nothing to decide: a code older than the one before, or one with no time yet.
    /// </summary>
    public bool AddOrUpdateSuggestion(string conversation, string projectNumber, DateTimeOffset received, string sender,
        string quote, string description, int score, DateOnly from)
    {
        lock (_gate)
        {
            (long Id, string State, long Received)? existing = null;
            {
                using var find = _db.CreateCommand();
                // The project match ignores case, so "ab12" and "AB12" in one thread land on the
                // same row. The query reads at most the first matching row.
                find.CommandText = "SELECT id, state, received_ms FROM mail_suggestion WHERE conversation = $conversation AND project = $project COLLATE NOCASE";
                find.Parameters.AddWithValue("$conversation", conversation);
                find.Parameters.AddWithValue("$project", projectNumber);
                using var reader = find.ExecuteReader();
                if (reader.Read()) existing = (reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2));
            }

            if (existing is { } known)
            {
                // Only an Open suggestion may still change. Accepted, FixedPrice, Refused, Expired
                // or any other state is final here, so a later mail in the same thread leaves it
                // as it is.
                if (known.State != MailSuggestionState.Open.ToString()) return false;
                // An older message must not pull an open suggestion backwards in time — it was already laid out on that code.
                if (known.Received >= received.ToUnixTimeMilliseconds()) return false;
                using var update = _db.CreateCommand();
                update.CommandText = "UPDATE mail_suggestion SET received_ms = $received, offset_min = $offset, sender = $sender, quote = $quote, score = $score WHERE id = $id";
                update.Parameters.AddWithValue("$received", received.ToUnixTimeMilliseconds());
                update.Parameters.AddWithValue("$offset", (int)received.Offset.TotalMinutes);
                update.Parameters.AddWithValue("$sender", sender);
                update.Parameters.AddWithValue("$quote", quote);
                update.Parameters.AddWithValue("$score", score);
                update.Parameters.AddWithValue("$id", known.Id);
                update.ExecuteNonQuery();
                // A refreshed suggestion is still the one that was already counted, so the caller
                // gets false. True means only that a new row was inserted.
                return false;
            }

            using var command = _db.CreateCommand();
            command.CommandText =
                """
                INSERT INTO mail_suggestion (conversation, project, received_ms, offset_min, sender, quote, description, score, state, from_day, activity, created_ms)
                VALUES ($conversation, $project, $received, $offset, $sender, $quote, $description, $score, 'Open', $from, '', $received)
                """;
            command.Parameters.AddWithValue("$conversation", conversation);
            command.Parameters.AddWithValue("$project", projectNumber);
            command.Parameters.AddWithValue("$received", received.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$offset", (int)received.Offset.TotalMinutes);
            command.Parameters.AddWithValue("$sender", sender);
            command.Parameters.AddWithValue("$quote", quote);
            command.Parameters.AddWithValue("$description", description);
            command.Parameters.AddWithValue("$score", score);
            // The day is written as yyyy-MM-dd with the invariant culture, matching the parse in
            // SuggestionsLocked.
            command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
            return true;
        }
    }

    /// <summary>Open suggestions that may be decided on now.</summary>
    public IReadOnlyList<MailSuggestion> OpenSuggestions(DateOnly today)
    {
        lock (_gate)
        {
            return [.. SuggestionsLocked("state = 'Open'").Where(s => s.IsVisible(today)).OrderByDescending(s => s.Received)];
        }
    }

    public IReadOnlyList<MailSuggestion> AcceptedSuggestions()
    {
        lock (_gate) return SuggestionsLocked("state = 'Accepted'");
    }

    public void AcceptSuggestion(long id, string projectNumber, DateOnly from, string activity, string description, bool direct, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                UPDATE mail_suggestion SET state = 'Accepted', project = $project, from_day = $from, activity = $activity, description = $description, direct = $direct
                WHERE id = $id AND state = 'Open'
                """;
            command.Parameters.AddWithValue("$project", projectNumber);
            command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$activity", activity);
            command.Parameters.AddWithValue("$description", description);
            command.Parameters.AddWithValue("$direct", direct ? 1 : 0);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
            // This runs even when the update matched no Open row, so calling it again after
            // accepting can still add the sender's address.
            RememberSenderLocked(id, at);
        }
    }

    public void DeclineSuggestion(long id, string projectNumber, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // Declining records the state FixedPrice, which ConversationSettled counts as settled.
            command.CommandText = "UPDATE mail_suggestion SET state = 'FixedPrice', project = $project WHERE id = $id AND state = 'Open'";
            command.Parameters.AddWithValue("$project", projectNumber);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
            RememberSenderLocked(id, at);
        }
    }

    public void SnoozeSuggestion(long id, DateOnly until)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // Snoozing only writes the day. Whether the suggestion is shown is left to IsVisible
            // on the read side.
            command.CommandText = "UPDATE mail_suggestion SET snooze_day = $until WHERE id = $id AND state = 'Open'";
            command.Parameters.AddWithValue("$until", until.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public void MarkSuggestion(long id, MailSuggestionState state)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            // Unlike accept, decline and snooze, this has no state condition: it sets any state,
            // including reopening a decided one.
            command.CommandText = "UPDATE mail_suggestion SET state = $state WHERE id = $id";
            command.Parameters.AddWithValue("$state", state.ToString());
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Forgets the id record of old mail (addresses and quotes retention), with that, open suggestions
    /// past their period are marked as expired and their quote is removed.
    /// </summary>
    public void ForgetMail(DateTimeOffset seenBefore, DateOnly suggestionsBefore)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText =
                """
                DELETE FROM mail_seen WHERE seen_ms < $seen;
                UPDATE mail_suggestion SET state = 'Expired', quote = '' WHERE state = 'Open' AND created_ms < $created;
                UPDATE mail_suggestion SET quote = '' WHERE state <> 'Open' AND created_ms < $created;
                """;
            command.Parameters.AddWithValue("$seen", seenBefore.ToUnixTimeMilliseconds());
            // The cut-off day is taken as midnight UTC, not local midnight. For example, 2 March
            // becomes 1 March 23:00 local time at +01:00, so a suggestion created that evening
            // already counts as older.
            command.Parameters.AddWithValue("$created", new DateTimeOffset(suggestionsBefore.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>On disconnecting from the centre: no institute names remain in the store.</summary>
    public void ForgetAllMail()
    {
        // Accepted suggestions survive, because ExtraWorkOrders still reads them.
        lock (_gate) Execute("DELETE FROM mail_seen; DELETE FROM mail_contact; DELETE FROM mail_suggestion WHERE state <> 'Accepted'; DELETE FROM store_value WHERE key IN ('mail_tot', 'imap');");
    }

    /// <summary>The register's own mailbox, or null when none have been configured.</summary>
    public ImapAccount? ImapAccount()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'imap'";
            return Agent.Core.ImapAccount.FromJson(command.ExecuteScalar() as string);
        }
    }

    public void SetImapAccount(ImapAccount account)
    {
        lock (_gate)
        {
            // A new account means other mail: sweeping against the previous pull's mark would leave
            // everything in the mailbox between back outside the window — nothing would ever run again.
            using var command = _db.CreateCommand();
            // Both statements run in one command. Clearing mail_tot makes the next pull start
            // afresh, as on a first pull.
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('imap', $json); DELETE FROM store_value WHERE key = 'mail_tot';";
            command.Parameters.AddWithValue("$json", account.ToJson());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>An accepted suggestion teaches the address for the next time.</summary>
    private void RememberSenderLocked(long id, DateTimeOffset at)
    {
        // The where text is built from a long formatted with the invariant culture, so it can hold
        // only digits and a minus sign. SuggestionsLocked pastes it into the SQL as it stands.
        var suggestion = SuggestionsLocked($"id = {id.ToString(System.Globalization.CultureInfo.InvariantCulture)}").FirstOrDefault();
        // A suggestion without a sender teaches nothing, and a missing id does not throw. Both
        // return without writing.
        if (suggestion is null || suggestion.Sender.Length == 0) return;
        using var command = _db.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO mail_contact (address, project, added_ms) VALUES ($address, $project, $at)";
        command.Parameters.AddWithValue("$address", suggestion.Sender);
        command.Parameters.AddWithValue("$project", suggestion.ProjectNumber);
        command.Parameters.AddWithValue("$at", at.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller must already hold _gate, which the name's "Locked" marks. The where argument goes
    /// into the SQL unparameterised, so only fixed text or formatted numbers may be passed.
    /// </summary>
    private List<MailSuggestion> SuggestionsLocked(string where)
    {
        using var command = _db.CreateCommand();
        command.CommandText =
            "SELECT id, conversation, project, received_ms, offset_min, sender, quote, description, score, state, snooze_day, from_day, activity, direct " +
            $"FROM mail_suggestion WHERE {where} ORDER BY received_ms";
        var result = new List<MailSuggestion>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var offset = TimeSpan.FromMinutes(reader.GetInt32(4));
            result.Add(new MailSuggestion(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)).ToOffset(offset),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetInt32(8),
                Enum.Parse<MailSuggestionState>(reader.GetString(9)),
                reader.IsDBNull(10) ? null : DateOnly.Parse(reader.GetString(10), System.Globalization.CultureInfo.InvariantCulture),
                DateOnly.Parse(reader.GetString(11), System.Globalization.CultureInfo.InvariantCulture),
                reader.GetString(12), reader.GetInt32(13) == 1));
        }
        return result;
    }

    /// <summary>Saves the codes with WBSO classification (service response).</summary>
    public void SetWbsoProjects(IEnumerable<WbsoProject> projects)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('wbso', $json)";
            command.Parameters.AddWithValue("$json", System.Text.Json.JsonSerializer.Serialize(projects.ToList()));
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<WbsoProject> WbsoProjects()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'wbso'";
            if (command.ExecuteScalar() is not string json) return [];
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<WbsoProject>>(json) ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Writes (recalculated) WBSO outcome back onto a day's approved entries: the completion needs it,
    /// the aggregate join right after the calculation. Clears the day's push mark so that a corrected
    /// day is pushed again.
    /// </summary>
    public void UpdateWbso(DateOnly day, IEnumerable<(int Line, string Wbso, int Minutes, int Doubt)> lines)
    {
        lock (_gate)
        {
            using var transaction = _db.BeginTransaction();
            foreach (var (line, wbso, minutes, doubt) in lines)
            {
                using var command = _db.CreateCommand();
                command.Transaction = transaction;
                // A line number that does not exist for this day updates nothing, and does not
                // throw.
                command.CommandText = "UPDATE approved_entry SET wbso = $wbso, wbso_min = $min, wbso_doubt_min = $doubt WHERE day = $day AND line = $line";
                command.Parameters.AddWithValue("$wbso", wbso);
                command.Parameters.AddWithValue("$min", minutes);
                command.Parameters.AddWithValue("$doubt", doubt);
                command.Parameters.AddWithValue("$day", day.ToString("O"));
                command.Parameters.AddWithValue("$line", line);
                command.ExecuteNonQuery();
            }
            using (var mark = _db.CreateCommand())
            {
                mark.Transaction = transaction;
                // The day's push mark is removed without touching approved_ms, so PendingDays
                // lists the day again on the next push.
                mark.CommandText = "DELETE FROM pushed_day WHERE day = $day";
                mark.Parameters.AddWithValue("$day", day.ToString("O"));
                mark.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>WBSO register report date (= until which the notification tick is shown); null when unknown.</summary>
    public DateOnly? WbsoNoticeDay()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'wbso_melding'";
            // The day is stored in the round-trip "O" form, which the parse here expects. Any
            // other text reads as null.
            return command.ExecuteScalar() is string v && DateOnly.TryParseExact(v, "O", out var day) ? day : null;
        }
    }

    public void SetWbsoNoticeDay(DateOnly day)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('wbso_melding', $day)";
            command.Parameters.AddWithValue("$day", day.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The saved project list version (see CentralSource) — 0 until the register has fetched the
    /// list: the service compares on that, so that serving it stays silent while its content has
    /// not changed.
    /// </summary>
    public int CentralProjectsVersion()
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT value FROM store_value WHERE key = 'centraal_versie'";
            // A missing or unparsable value gives 0, the same as never fetched.
            return command.ExecuteScalar() is string v && int.TryParse(v, out var version) ? version : 0;
        }
    }

    /// <summary>Replaces the saved central projects and sets their version.</summary>
    public void SetCentralProjects(int version, IEnumerable<Project> projects)
    {
        lock (_gate)
        {
            // ReplaceProjects opens its own transaction, so the version write below is a separate
            // step after the list commit.
            ReplaceProjects(CentralSource, projects);
            using var command = _db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO store_value (key, value) VALUES ('centraal_versie', $version)";
            command.Parameters.AddWithValue("$version", version.ToString(System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
    }

    // -------------------------------------------------------------------- project cache

    /// <summary>Replaces the locally uploaded projects.</summary>
    public void SetLocalProjects(IEnumerable<Project> projects)
    {
        lock (_gate) ReplaceProjects(LocalSource, projects);
    }

    /// <summary>
    /// Saved projects from a source — the offline depository: list pickers fill in, name
    /// completion and uploaded numbers get their name here.
    /// </summary>
    public IReadOnlyList<Project> CachedProjects(string source)
    {
        lock (_gate)
        {
            using var command = _db.CreateCommand();
            command.CommandText = "SELECT number, name FROM project_cache WHERE source = $source ORDER BY number";
            command.Parameters.AddWithValue("$source", source);
            var projects = new List<Project>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) projects.Add(new Project(reader.GetString(0), reader.GetString(1)));
            return projects;
        }
    }

    /// <summary>
    /// The caller must hold _gate. This method does not take the lock itself.
    /// </summary>
    private void ReplaceProjects(string source, IEnumerable<Project> projects)
    {
        using var transaction = _db.BeginTransaction();
        using (var clear = _db.CreateCommand())
        {
            clear.Transaction = transaction;
            // The delete is scoped to one source, so replacing local projects never touches the
            // central list, and the reverse.
            clear.CommandText = "DELETE FROM project_cache WHERE source = $source";
            clear.Parameters.AddWithValue("$source", source);
            clear.ExecuteNonQuery();
        }
        foreach (var project in projects)
        {
            using var insert = _db.CreateCommand();
            insert.Transaction = transaction;
            // OR IGNORE: the service list has no duplicate codes, but a local upload can contain them.
            insert.CommandText = "INSERT OR IGNORE INTO project_cache (source, number, name) VALUES ($source, $number, $name)";
            insert.Parameters.AddWithValue("$source", source);
            insert.Parameters.AddWithValue("$number", project.Number);
            insert.Parameters.AddWithValue("$name", project.Name);
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void Dispose() => _db.Dispose();

    // ------------------------------------------------------------------ schema

    private void Migrate()
    {
        using var version = _db.CreateCommand();
        version.CommandText = "PRAGMA user_version";
        // user_version is 0 on a fresh file, so every step below runs once, in order.
        var current = (long)version.ExecuteScalar()!;
        // A store from a newer schema is refused rather than opened, since this build does not
        // know its tables.
        if (current > SchemaVersion)
            throw new InvalidOperationException($"Opslag is van een nieuwere versie ({current}) dan deze agent ({SchemaVersion}).");
        // Each statement exactly once: v1 belongs to the version in which the table came, a later one
        // brings its own step.
        if (current < 1)
            Execute("""
                CREATE TABLE segment (
                    start_ms   INTEGER PRIMARY KEY,
                    end_ms     INTEGER NOT NULL,
                    offset_min INTEGER NOT NULL,
                    app        TEXT NOT NULL,
                    title      TEXT
                );
                CREATE INDEX segment_end ON segment (end_ms);
                PRAGMA user_version = 1;
                """);
        if (current < 2)
            Execute("""
                CREATE TABLE approved_entry (
                    day            TEXT NOT NULL,
                    line           INTEGER NOT NULL,
                    project_number TEXT NOT NULL,
                    project_name   TEXT NOT NULL,
                    minutes        INTEGER NOT NULL,
                    description    TEXT NOT NULL,
                    approved_ms    INTEGER NOT NULL,
                    PRIMARY KEY (day, line)
                );
                PRAGMA user_version = 2;
                """);
        if (current < 3)
            Execute("ALTER TABLE segment ADD COLUMN document TEXT; PRAGMA user_version = 3;");
        if (current < 4)
            Execute("ALTER TABLE approved_entry ADD COLUMN activity TEXT NOT NULL DEFAULT ''; PRAGMA user_version = 4;");
        if (current < 5)
            Execute("CREATE TABLE pushed_day (day TEXT PRIMARY KEY, approved_ms INTEGER NOT NULL); PRAGMA user_version = 5;");
        if (current < 6)
            Execute("CREATE TABLE locked_day (day TEXT PRIMARY KEY); PRAGMA user_version = 6;");
        if (current < 7)
            Execute("ALTER TABLE segment ADD COLUMN project TEXT; PRAGMA user_version = 7;");
        if (current < 8)
            Execute("""
                CREATE TABLE budget (
                    project_number TEXT PRIMARY KEY COLLATE NOCASE,
                    budget_min     INTEGER NOT NULL,
                    used_min       INTEGER NOT NULL,
                    warn_percent   INTEGER NOT NULL,
                    notified       INTEGER NOT NULL DEFAULT 0,
                    current        INTEGER NOT NULL DEFAULT 1
                );
                PRAGMA user_version = 8;
                """);
        if (current < 9)
            Execute("""
                ALTER TABLE approved_entry ADD COLUMN extra INTEGER NOT NULL DEFAULT 0;
                CREATE TABLE budget_project (project_number TEXT PRIMARY KEY COLLATE NOCASE);
                PRAGMA user_version = 9;
                """);
        if (current < 10)
            Execute("""
                CREATE TABLE claude_time (
                    session    TEXT NOT NULL,
                    start_ms   INTEGER NOT NULL,
                    end_ms     INTEGER NOT NULL,
                    offset_min INTEGER NOT NULL,
                    title      TEXT,
                    hints      TEXT,
                    project    TEXT,
                    removed    INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (session, start_ms)
                );
                CREATE INDEX claude_time_end ON claude_time (end_ms);
                CREATE TABLE claude_file (path TEXT PRIMARY KEY, stamp INTEGER NOT NULL);
                PRAGMA user_version = 10;
                """);
        if (current < 11)
            Execute("""
                ALTER TABLE approved_entry ADD COLUMN development TEXT NOT NULL DEFAULT '';
                ALTER TABLE approved_entry ADD COLUMN tested TEXT NOT NULL DEFAULT '';
                PRAGMA user_version = 11;
                """);
        if (current < 12)
            Execute("""
                CREATE TABLE project_cache (
                    source TEXT NOT NULL,
                    number TEXT NOT NULL COLLATE NOCASE,
                    name   TEXT NOT NULL,
                    PRIMARY KEY (source, number)
                );
                CREATE TABLE store_value (key TEXT PRIMARY KEY, value TEXT NOT NULL);
                PRAGMA user_version = 12;
                """);
        if (current < 13)
            Execute("""
                ALTER TABLE approved_entry ADD COLUMN wbso TEXT NOT NULL DEFAULT '';
                ALTER TABLE approved_entry ADD COLUMN wbso_min INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE approved_entry ADD COLUMN wbso_doubt_min INTEGER NOT NULL DEFAULT 0;
                PRAGMA user_version = 13;
                """);
    }

    // Outside the versioned migration: the mail tables are created when missing, on every open.
    private void EnsureMailTables() => Execute(
        """
        CREATE TABLE IF NOT EXISTS mail_seen (
            id_hash           TEXT PRIMARY KEY,
            conversation_hash TEXT NOT NULL,
            project           TEXT NOT NULL,
            outcome           TEXT NOT NULL,
            seen_ms           INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS mail_seen_conversation ON mail_seen (conversation_hash);
        CREATE TABLE IF NOT EXISTS mail_contact (
            address  TEXT NOT NULL COLLATE NOCASE,
            project  TEXT NOT NULL COLLATE NOCASE,
            added_ms INTEGER NOT NULL,
            PRIMARY KEY (address, project)
        );
        CREATE TABLE IF NOT EXISTS mail_suggestion (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            conversation TEXT NOT NULL,
            project      TEXT NOT NULL,
            received_ms  INTEGER NOT NULL,
            offset_min   INTEGER NOT NULL,
            sender       TEXT NOT NULL,
            quote        TEXT NOT NULL,
            description  TEXT NOT NULL,
            score        INTEGER NOT NULL,
            state        TEXT NOT NULL,
            snooze_day   TEXT,
            from_day     TEXT NOT NULL,
            activity     TEXT NOT NULL,
            direct       INTEGER NOT NULL DEFAULT 0,
            created_ms   INTEGER NOT NULL
        );
        """);

    private void Execute(string sql)
    {
        using var command = _db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
