using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

// Een WBSO-project met zijn looptijd en de ontwikkelregels die eronder vallen.
public sealed record WbsoProject(string Number, string Name, DateOnly From, DateOnly To, IReadOnlyList<string> Rules)
{
    /// <summary>
    /// Both ends count as inside, so a project running to 31 December still covers that day.
    /// </summary>
    public bool Covers(DateOnly day) => day >= From && day <= To;

    /// <summary>
    /// Names are compared trimmed and without case, so " Backend" in the project matches rule
    /// "backend".
    /// </summary>
    public bool Includes(DevelopmentRule? rule) =>
        rule is not null && Rules.Any(r => string.Equals(r.Trim(), rule.Name.Trim(), StringComparison.OrdinalIgnoreCase));
}
