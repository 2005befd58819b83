/*
 * Holds the records for uploading a day's time entries and for support requests, plus an
 * enrollment persisted as JSON. Enrollment allows measuring only while licensed and within 14 days
 * of last server contact, and it builds the status and trial texts shown otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Agent.Core;

public sealed record DayEntry(string ProjectNumber, string ProjectName, string Activity, int Minutes,
    string Description, DateTimeOffset? StartAt = null, bool ExtraWork = false, string Development = "",
    string TestedWith = "", string Wbso = "", int WbsoMinutes = 0, int WbsoDoubtMinutes = 0);

public sealed record DayUpload(DateTimeOffset ApprovedAt, IReadOnlyList<DayEntry> Entries);

public sealed record SupportRequest(string AgentVersion, string SettingsJson, IReadOnlyList<string> Log);

public sealed record SupportResponse(string Code, DateTimeOffset ExpiresAt);

public sealed record Enrollment
{
    public string ServerUrl { get; init; } = "";
    public string Tenant { get; init; } = "";
    public string User { get; init; } = "";
    public int PolicyVersion { get; init; }
    public DateTimeOffset LastContact { get; init; }
    public bool Licensed { get; init; } = true;
    public string UpdateChannel { get; init; } = "";
    public bool Admin { get; init; }
    public DateOnly? TrialUntil { get; init; }

    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>
    /// Both conditions are required; e.g. last contact exactly 14 days ago still measures, a second
    /// later does not.
    /// </summary>
    public bool MayMeasure(DateTimeOffset now) => Licensed && now - LastContact <= OfflineGrace;

    public string NotMeasuringText(DateTimeOffset now)
    {
        // Checks run in order: a licensed but stale enrollment reports offline, an unlicensed one
        // with no trial date reports an invalid licence, and an unlicensed trial reports it ended.
        if (MayMeasure(now)) return "";
        if (Licensed) return Strings.StatusOffline((int)OfflineGrace.TotalDays);
        if (TrialUntil is null) return Strings.StatusLicenseInvalid;
        return Strings.StatusTrialEnded;
    }

    public string? TrialText(DateOnly today)
    {
        if (TrialUntil is not DateOnly until) return null;
        // Whole-day difference: ending tomorrow gives 1, today 0, yesterday -1.
        int days = until.DayNumber - today.DayNumber;
        return days switch
        {
            < 0 => Strings.TrialEnded(until.ToString("d", CultureInfo.CurrentCulture)),
            0 => Strings.TrialLastDay,
            1 => Strings.TrialOneDay,
            _ => Strings.TrialDays(days),
        };
    }

    public static Enrollment? Load(string path)
    {
        if (!File.Exists(path)) return null;
        // Properties missing from the file keep their initializer defaults, so Licensed stays
        // true.
        return JsonSerializer.Deserialize<Enrollment>(File.ReadAllText(path));
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
