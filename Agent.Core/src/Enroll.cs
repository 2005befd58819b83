/*
 * Immutable records describe enrollment, policy and budget data; they carry no behavior and are
 * shaped for System.Text.Json.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

public sealed record EnrollRequest(string Code, string DeviceName, string AgentVersion);

/// <summary>
/// DeviceToken reads and writes as device_token in JSON.
/// </summary>
public sealed record EnrollResponse([property: JsonPropertyName("device_token")] string DeviceToken,
    string Tenant, string User);

/// <summary>
/// Parameters after Employee are optional, defaulting to null or false, so callers may omit them.
/// </summary>
public sealed record PolicyResponse(int Version, string SettingsJson, bool Licensed, string Employee,
    IReadOnlyList<DateOnly>? LockedDays = null, IReadOnlyList<BudgetStatus>? Budgets = null,
    IReadOnlyList<string>? BudgetProjects = null, bool Admin = false, DateOnly? TrialUntil = null,
    int? ProjectsVersion = null, IReadOnlyList<Project>? Projects = null, string? UpdateChannel = null,
    IReadOnlyList<WbsoProject>? Wbso = null, IReadOnlyList<ExtraWorkScope>? ExtraWorkOrders = null);

public sealed record BudgetStatus(string ProjectNumber, int BudgetMinutes, int UsedMinutes, int WarnPercent);
