using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

/// <summary>An order for extra work on a project, for a stretch of days, optionally limited to one activity.</summary>
/// <remarks>A null Until means the order has no end; an empty Activity covers every activity.</remarks>
public sealed record ExtraWorkScope(string ProjectNumber, DateOnly From, DateOnly? Until, string Activity, string Description);

/// <summary>
/// Orders are matched on the day alone, with both ends inclusive.
/// </summary>
public static class ExtraWorkScopes
{
    /// <summary>The order governing this project, activity and day, or null. An order naming an activity beats one
    /// naming none; among the rest the latest-starting one wins.</summary>
    /// <param name="projectNumber">The project's Number.</param>
    /// <param name="activity">The activity the administration names, or "".</param>
    /// <param name="day">The day.</param>
    public static ExtraWorkScope For(
        IEnumerable<ExtraWorkScope> orders, string projectNumber, string activity, DateOnly day) =>
        orders
            .Where(o => string.Equals(o.ProjectNumber, projectNumber, StringComparison.OrdinalIgnoreCase)
                && day >= o.From && day <= (o.Until ?? day)
                && (o.Activity.Length == 0 || string.Equals(o.Activity, activity, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(o => o.Activity.Length > 0).ThenByDescending(o => o.From)
            .FirstOrDefault();
}
