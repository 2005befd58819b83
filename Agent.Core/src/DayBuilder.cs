namespace Agent.Core;

/// Turns a day's segments into time-booking drafts.
public static class DayBuilder
{
    const int MaxReasons = 3;

    static string ManualReason => Strings.ReasonManual;

    static readonly Project Nobody = new("", "");

    /// The day's drafts: the segments grouped by project and activity, the day's Claude work added, the work
    /// scaled toward <c>DayCap</c>, small entries merged into their project's largest and the whole rounded in
    /// units of <c>RoundingMinutes</c>. Once any work was matched, the daily entry goes in front.
    public static IReadOnlyList<DraftEntry> Build(IEnumerable<Segment> segments, ProjectMatcher matcher, DayOptions? options = null)
    {
        options ??= new DayOptions();
        var groups = new Dictionary<(string Number, string Activity), Group>();
        var claudeByRule = new Dictionary<DevelopmentRule, IReadOnlyList<Segment>>();
        foreach (var assigned in Assign(segments, matcher, options))
        {
            var (segment, project, found, manual, fallback) = assigned;
            // Unmatched time gets an empty activity, so all of it falls into one group.
            var activity = project is null ? "" : assigned.Development?.Activity ?? options.ActivityFor(segment.App);
            var key = (project?.Number ?? "", activity);
            if (!groups.TryGetValue(key, out var group))
                groups[key] = group = new(project, activity);
            group.Seconds += segment.Duration.TotalSeconds;
            // Agenda time is tracked apart so scaling leaves it unchanged.
            if (segment.App == "agenda")
                group.Unscaled += segment.Duration.TotalSeconds;
            group.Note(assigned);
            group.Measure(assigned, segment.Duration.TotalSeconds, options.Wbso,
                assigned.Development?.Rule is { } agreed && options.Wbso.Count > 0
                    ? claudeByRule.TryGetValue(agreed, out var claude) ? claude : claudeByRule[agreed] = WbsoClassifier.ClaudeFor(agreed, options)
                    : []);
            if (project is not null)
                group.Work.Add((segment.App, Describer.Subject(segment, project), segment.Duration.TotalSeconds));
            // The reason line: the program where nothing was matched, else what was learned or found.
            var reason = project is null || fallback ? segment.App
                : manual ? ManualReason
                : assigned.Learned ?? found;
            if (reason is not null)
                group.Reasons[reason] = group.Reasons.GetValueOrDefault(reason) + segment.Duration.TotalSeconds;
            var kind = manual ? DraftSourceKind.Manual
                : fallback ? DraftSourceKind.Internal
                : project is null ? DraftSourceKind.None
                : assigned.Development is not null ? DraftSourceKind.Development
                : assigned.Learned is not null ? DraftSourceKind.Learned
                : found is not null ? DraftSourceKind.Found
                : DraftSourceKind.Continued;
            var text = kind switch
            {
                DraftSourceKind.Found => found,
                DraftSourceKind.Learned => assigned.Learned,
                _ => segment.Title ?? segment.Document ?? "",
            };
            // Only found and learned sources keep their clue; the others show the title, then the
            // document.
            group.Add(segment.App, text!, kind, segment.Duration.TotalSeconds);
        }
        // Scaling runs before Claude is added and before merging and rounding, so the cap applies
        // to tracked work only.
        Scale(groups, options);
        AddClaude(groups, matcher, options);
        // Merging runs before rounding so the absorbed time joins the larger entry before units
        // are shared out.
        MergeSmall(groups, options);
        var drafts = Round(groups.Values, options.RoundingMinutes, options.Development).ToList();
        // Matched work first, the projects with the most time before the others, their entries largest first.
        var perProject = drafts.GroupBy(e => e.Project).ToDictionary(g => g.Key ?? Nobody, g => g.Sum(e => e.Minutes));
        var ordered = drafts.OrderBy(e => e.Project is null)
            .ThenByDescending(e => perProject[e.Project ?? Nobody])
            .ThenBy(e => e.Project?.Number)
            .ThenByDescending(e => e.Minutes);
        // The daily entry is added only when some matched work exists and both the daily settings
        // and the internal project are set.
        if (options.Daily is { } daily && options.Internal is { } internalProject
                && drafts.Any(e => e.Project is not null))
            return [new(internalProject, daily.Activity, daily.Minutes, [], daily.Description, true), .. ordered];
        return [.. ordered];
    }

    sealed class Group(Project? project, string activity)
    {
        public Project? Project { get; } = project;
        public string Activity { get; } = activity;
        public double Seconds { get; set; }
        public double Unscaled { get; set; }
        public int Units { get; set; }
        public Dictionary<string, double> Reasons { get; } = [];
        public List<(string App, string Text, double Seconds)> Work { get; } = [];
        public SortedSet<string> Tested { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<(string App, string Text, DraftSourceKind Kind), double> Sources { get; } = [];
        public Development? Development { get; private set; }
        public bool Manual { get; private set; }
        public HashSet<DateTimeOffset> Starts { get; } = [];
        /// The time clocked here before any scaling, to share the WBSO time out by.
        public double RawSeconds { get; set; }
        /// WBSO time of this group, split by what made it count.
        public double Research { get; private set; }
        public double Doubt { get; private set; }
        /// The WBSO agreement the group's work fell under: the first one met; work under another counts for none.
        public WbsoProject? Wbso { get; private set; }

        /// Adds this segment's share of WBSO time to its agreement's classification, if the work counts at all.
        public void Measure(AssignedSegment assigned, double seconds, IReadOnlyList<WbsoProject> projects, IReadOnlyList<Segment> claude)
        {
            // Raw time is added before the early returns, so unmatched and non-WBSO work still
            // dilutes the shares.
            RawSeconds += seconds;
            if (Project is null || projects.Count is 0) return;
            var agreement = projects.FirstOrDefault(p => p.Includes(assigned.Development?.Rule));
            if (agreement is null) return;
            // Only the first agreement met counts; work under another is left out.
            Wbso ??= agreement;
            if (agreement != Wbso) return;
            switch (WbsoClassifier.Classify(assigned.Segment, claude))
            {
                case WbsoKind.Research: Research += seconds; break;
                case WbsoKind.Doubt: Doubt += seconds; break;
            }
        }

        /// The given seconds' share of a booking's minutes, rounded to whole units, measured against the
        /// seconds clocked here before any scaling.
        public int Share(double seconds, int minutes, int unit)
            => RawSeconds <= 0 || seconds <= 0 ? 0
                : Math.Clamp((int)Math.Round(minutes * seconds / RawSeconds / unit, MidpointRounding.AwayFromZero) * unit, 0, minutes);

        /// Records one clocking's share in this group.
        public void Note(AssignedSegment assigned)
        {
            // Unmatched groups gather no marks, so they never carry a development, tested projects
            // or starts.
            if (Project is null) return;
            Development ??= assigned.Development;
            Manual |= assigned.Manual;
            Starts.Add(assigned.Segment.Start);
            if (assigned.TestedWith is { } number)
                Tested.Add(number);
        }

        /// Absorbs another group's time and marks; the two share project and activity.
        public void Absorb(Group other)
        {
            Development ??= other.Development;
            Manual |= other.Manual;
            Starts.UnionWith(other.Starts);
            Tested.UnionWith(other.Tested);
            RawSeconds += other.RawSeconds;
            // WBSO time from a group under another agreement is dropped, as in Measure.
            if (other.Wbso is not null && (Wbso is null || Wbso == other.Wbso))
            { Wbso ??= other.Wbso; Research += other.Research; Doubt += other.Doubt; }
        }

        public void Add(string app, string text, DraftSourceKind kind, double seconds)
            => Sources[(app, text, kind)] = Sources.GetValueOrDefault((app, text, kind)) + seconds;
    }

    /// Assigns each segment, in time order: the project chosen for it by hand, else the development its rules
    /// match, else the project its title or document names, else what its program last had within the sticky
    /// time, else what was learned, else the <c>internal</c> project.
    public static IEnumerable<AssignedSegment> Assign(IEnumerable<Segment> segments, ProjectMatcher matcher, DayOptions? options = null)
    {
        options ??= new DayOptions();
        var lastMatch = new Dictionary<string, (Project? Project, Development? Development, DateTimeOffset End)>();
        foreach (var segment in segments.OrderBy(s => s.Start))
        {
            var chosen = segment.ProjectNumber;
            if (chosen is not null)
            {
                yield return Chosen(segment, chosen, matcher, options);
                continue;
            }
            if (options.Development.Match(segment) is { } pair)
            {
                var (development, found) = pair;
                lastMatch[segment.App] = (development.Project, development, segment.End);
                yield return new AssignedSegment(segment, development.Project, found, false, false)
                {
                    Development = development,
                    TestedWith = TestedWith(development, matcher, segment.Title, segment.Document),
                };
                continue;
            }
            var project = matcher.Match(segment.Title);
            var text = segment.Title;
            if (project is null)
            {
                project = matcher.Match(segment.Document);
                text = segment.Document;
            }
            if (project is not null)
            {
                lastMatch[segment.App] = (project, null, segment.End);
                yield return new AssignedSegment(segment, project, text, false, false);
                continue;
            }
            // Sticky only within the same program and only when the gap since its last match is
            // shorter than the sticky time.
            if (lastMatch.TryGetValue(segment.App, out var last) && segment.Start - last.End < options.Sticky)
            {
                // A development carried over keeps its activity and WBSO rule on the segment.
                if (last.Development is not null)
                {
                    yield return new AssignedSegment(segment, last.Project, null, false, false) { Development = last.Development };
                    continue;
                }
                project = last.Project;
            }
            // Learned prediction is tried only when nothing sticky applied.
            if (project is null && options.Learned.Predict(segment, matcher) is { } learned)
            {
                yield return new AssignedSegment(segment, learned.Project, null, false, false) { Learned = learned.Clue };
                continue;
            }
            // Without an internal project an unmatched segment stays unassigned.
            yield return project is null && options.Internal is not null
                ? new AssignedSegment(segment, options.Internal, null, false, true)
                : new AssignedSegment(segment, project, null, false, false);
        }
    }

    /// Assigns each Claude segment, in time order: the project chosen for it, else a development matched in its
    /// transcript, else the project its transcript's hints name, else the <c>internal</c> project.
    public static IEnumerable<AssignedSegment> AssignClaude(IEnumerable<Segment> segments, ProjectMatcher matcher, DayOptions? options = null)
    {
        options ??= new DayOptions();
        foreach (var segment in segments.OrderBy(s => s.Start))
        {
            var chosen = segment.ProjectNumber;
            if (chosen is not null)
            {
                yield return Chosen(segment, chosen, matcher, options);
                continue;
            }
            if (options.Development.MatchClaude(segment.Document) is { } pair)
            {
                var (development, path) = pair;
                yield return new AssignedSegment(segment, development.Project, path, false, false)
                {
                    Development = development,
                    TestedWith = ClaudeProject(segment.Document, matcher, development.Project?.Number)?.Project.Number
                        ?? ClaudeTranscript.ProjectHints(segment.Document).Select(h => DevelopmentMatcher.TestProjectIn(development.Rule, h)).FirstOrDefault(t => t is not null),
                };
                continue;
            }
            yield return ClaudeProject(segment.Document, matcher) is { } transcript
                ? new AssignedSegment(segment, transcript.Project, transcript.Hint, false, false)
                : options.Internal is { } internalProject ? new AssignedSegment(segment, internalProject, null, false, true) : new AssignedSegment(segment, null, null, false, false);
        }
    }

    /// The transcript's project: the first hint whose match is named in it, else the first hint the matcher
    /// finds at all; a project numbered <paramref name="except"/> never counts.
    static (Project Project, string Hint)? ClaudeProject(string? hints, ProjectMatcher matcher, string? except = null)
    {
        (Project, string)? first = null;
        foreach (var hint in ClaudeTranscript.ProjectHints(hints))
            if (matcher.Match(hint) is { } project && project.Number != except)
            {
                // A hint naming the matched project's own name wins at once; an empty name never
                // counts, since every text contains it.
                if (project.Name.Length > 0 && hint.Contains(project.Name, StringComparison.OrdinalIgnoreCase))
                    return (project, hint);
                first ??= (project, hint);
            }
        return first;
    }

    static AssignedSegment Chosen(Segment segment, string chosen, ProjectMatcher matcher, DayOptions options)
    {
        // An empty chosen number means the segment was set to no project by hand.
        if (chosen.Length > 0)
        {
            var development = options.Development.ForProject(chosen);
            if (development?.Project is { } project)
                return new(segment, project, null, true, false) { Development = development,
                    TestedWith = segment.App is ClaudeTranscript.App
                        ? ClaudeProject(segment.Document, matcher, project.Number) is (var link, _) ? link.Number : null
                        : TestedWith(development, matcher, segment.Title, segment.Document) };
            return new(segment, matcher.Find(chosen), null, true, false);
        }
        return new(segment, null, null, true, false);
    }

    /// The project a development's work was tested with: another project named in the texts, in order,
    /// else the test project the development's rule finds in them.
    static string? TestedWith(Development development, ProjectMatcher matcher, params string?[] texts)
    {
        foreach (var text in texts)
            if (matcher.Match(text) is { } project && project.Number != development.Project?.Number)
                return project.Number;
        return texts.Select(t => DevelopmentMatcher.TestProjectIn(development.Rule, t)).FirstOrDefault(t => t is not null);
    }

    /// The time the segments cover together, so concurrent work doesn't count double.
    public static TimeSpan Union(IEnumerable<Segment> segments)
    {
        var total = TimeSpan.Zero;
        DateTimeOffset? end = null;
        foreach (var s in segments.OrderBy(s => s.Start))
        {
            // A segment ending inside the covered span adds nothing; one that overlaps only adds
            // the part after the current end.
            if (end is { } e && s.End <= e) continue;
            total += s.End - (end is { } last && last > s.Start ? last : s.Start);
            end = s.End;
        }
        return total;
    }

    /// Splits the span the pieces cover into atoms — intervals with no piece start or end inside — and shares
    /// each atom's time equally among the keys present in it, so concurrent work doesn't count double.
    public static Dictionary<TKey, TimeSpan> Shared<TKey>(IEnumerable<(TKey Key, Segment Piece)> pieces) where TKey : notnull
    {
        // Zero-length and reversed pieces are dropped so that no key gains a start without an end.
        var valid = pieces.Where(p => p.Piece.End > p.Piece.Start).ToList();
        var seconds = valid.Select(p => p.Key).Distinct().ToDictionary(k => k, _ => TimeSpan.Zero);
        // Boundaries in order; at each one the keys' pieces start or end.
        var bounds = valid.SelectMany(p => new[] { p.Piece.Start, p.Piece.End }).Distinct().Order().ToList();
        var entries = valid.SelectMany(p => new[] { (Time: p.Piece.Start, p.Key, Count: 1), (Time: p.Piece.End, p.Key, Count: -1) })
            .GroupBy(e => e.Time).ToDictionary(g => g.Key, g => g.ToList());
        // The number of open pieces per key across the current atom.
        var concurrent = new Dictionary<TKey, int>();
        for (var i = 0; i < bounds.Count - 1; i++)
        {
            // Every bound but the last has entries, since bounds come from the same starts and
            // ends; the counts keep a key open while any of its pieces still runs, so overlapping
            // pieces of one key are counted once.
            foreach (var (_, key, count) in entries[bounds[i]])
                if ((concurrent[key] = concurrent.GetValueOrDefault(key) + count) is 0)
                    concurrent.Remove(key);
            if (concurrent.Count is 0) continue;
            // Each atom's length is split evenly among the keys open in it; two projects open
            // across the same ten minutes get five minutes each.
            var share = (bounds[i + 1] - bounds[i]) / concurrent.Count;
            foreach (var key in concurrent.Keys)
                seconds[key] += share;
        }
        return seconds;
    }

    /// The segments clipped to the given span: those outside it are left out and those crossing its edges
    /// clipped to it.
    public static IReadOnlyList<Segment> Within(IEnumerable<Segment> segments, DateTimeOffset from, DateTimeOffset to) => [.. segments.Select(s => s.Within(from, to)).OfType<Segment>()];

    /// Shares a day of <paramref name="unitMinutes"/>-minute units out among the groups by the rule of
    /// Hamilton: every group gets its whole units, then the leftover go to those closest to one more — the
    /// day comes out at its rounded length. One draft per group with any units.
    static IEnumerable<DraftEntry> Round(IReadOnlyCollection<Group> groups, int unitMinutes, DevelopmentMatcher development)
    {
        var unit = unitMinutes * 60d;
        // The day is rounded as a whole first; e.g. 7h52m at 15-minute units is 31.47 units,
        // rounded to 31, so the groups together get exactly 31 units.
        var left = (int)Math.Round(groups.Sum(g => g.Seconds) / unit, MidpointRounding.AwayFromZero);
        foreach (var group in groups)
        {
            group.Units = (int)Math.Floor(group.Seconds / unit);
            left -= group.Units;
        }
        // Leftover units go to the largest fractional remainders; with groups at 2.7, 1.6 and 0.9
        // units the floors give 3 and the day total 5 leaves 2, handed to the 0.9 and 2.7 groups.
        // A negative leftover hands out nothing.
        foreach (var group in groups.OrderByDescending(g => g.Seconds / unit - g.Units).Take(Math.Max(left, 0)))
            group.Units++;
        return groups.Where(g => g.Units > 0).Select(g =>
        {
            var minutes = g.Units * unitMinutes;
            var entry = new DraftEntry(g.Project, g.Activity, minutes,
                [.. g.Reasons.OrderByDescending(r => r.Value).Take(MaxReasons).Select(r => r.Key)], Describe(g), false)
            {
                Sources = [.. g.Sources.OrderByDescending(s => s.Value).Take(3)
                    .Select(s => new DraftSource(s.Key.App, s.Key.Text, s.Key.Kind, (int)Math.Round(s.Value / 60d, MidpointRounding.AwayFromZero)))],
                Starts = [.. g.Starts.Order()],
                Development = g.Development?.Rule,
                TestedWith = [.. g.Tested],
                Wbso = g.Wbso?.Number,
                WbsoMinutes = g.Share(g.Research, minutes, WbsoBackfill.Unit),
                WbsoDoubtMinutes = Math.Min(g.Share(g.Doubt, minutes, WbsoBackfill.Unit), minutes - g.Share(g.Research, minutes, WbsoBackfill.Unit)),
            };
            // Flagged only for a test project reached without a development or hand choice whose
            // name appears in none of the top sources.
            entry.PossibleTest = g.Project is { } project && g.Development is null && !g.Manual
                && development.IsTestProject(project.Number)
                && (project.Name.Length <= 0 || !g.Sources.Keys.Any(s => s.Text.Contains(project.Name, StringComparison.OrdinalIgnoreCase)));
            return entry;
        });
    }

    /// A draft's description: the work done, then the projects tested with unless the rule hides them.
    static string Describe(Group group)
    {
        var work = Describer.Compose(group.Work);
        // Tested projects are left out when the rule hides them; with no rule they are shown.
        if (group.Tested.Count == 0 || group.Development?.Rule.ShowTestProjects == false)
            return work;
        var tested = Strings.DescriptionTestedWith(string.Join(", ", group.Tested));
        return work.Length != 0 ? work + "; " + tested : tested;
    }

    /// Scales the matched work by the day's factor, agenda time left as it is, then all of it down to the
    /// day cap if the day overran it.
    static void Scale(Dictionary<(string Number, string Activity), Group> groups, DayOptions options)
    {
        // Groups without a project are neither scaled nor counted against the cap.
        var work = groups.Values.Where(g => g.Project is not null).ToList();
        // Agenda time is kept out of the factor; e.g. 2h of work plus 1h agenda at factor 1.1
        // totals 3h12m, and with a 3h cap every group is then multiplied by 0.9375.
        var total = work.Sum(g => (g.Seconds - g.Unscaled) * options.Factor + g.Unscaled);
        var scale = options.DayCap is { } cap && total > cap.TotalSeconds ? cap.TotalSeconds / total : 1;
        foreach (var group in work)
            group.Seconds = ((group.Seconds - group.Unscaled) * options.Factor + group.Unscaled) * scale;
    }

    /// Adds the day's Claude work to the groups, each project's time being its share of the time the Claude
    /// segments cover, so work done at once isn't counted twice.
    static void AddClaude(Dictionary<(string Number, string Activity), Group> groups, ProjectMatcher matcher, DayOptions options)
    {
        var claude = AssignClaude(options.Claude, matcher, options).ToList();
        // Unmatched Claude work is keyed by the shared empty project so it still takes its share
        // of concurrent time; a null key is not allowed.
        var dayTime = Shared(claude.Select(a => (a.Project ?? Nobody, a.Segment)));
        foreach (var byProject in claude.GroupBy(a => a.Project))
        {
            var project = byProject.Key;
            var key = (Number: project?.Number ?? "", Activity: project is null ? "" : options.ClaudeActivity);
            if (!groups.TryGetValue(key, out var group))
                groups[key] = group = new(project, key.Activity);
            // Claude groups gain their shared time unscaled, since Scale has already run.
            var seconds = dayTime.GetValueOrDefault(project ?? Nobody).TotalSeconds;
            group.Seconds += seconds;
            // The shared time also counts as raw time, so the WBSO shares of a group that mixes
            // Claude and tracked work stay in proportion.
            group.RawSeconds += seconds;
            foreach (var assigned in byProject)
            {
                var (segment, _, _, manual, fallback) = assigned;
                var secs = segment.Duration.TotalSeconds;
                group.Note(assigned);
                if (project is not null)
                    group.Work.Add((segment.App, Describer.Subject(segment, project), secs));
                var reason = project is null || fallback ? segment.App
                    : manual ? ManualReason
                    : string.IsNullOrWhiteSpace(segment.Title) ? "Claude" : "Claude: " + segment.Title;
                group.Reasons[reason] = group.Reasons.GetValueOrDefault(reason) + secs;
                group.Add(segment.App, segment.Title ?? "", manual ? DraftSourceKind.Manual : fallback ? DraftSourceKind.Internal : project is null ? DraftSourceKind.None : assigned.Development is not null ? DraftSourceKind.Development : DraftSourceKind.Claude, secs);
            }
        }
    }

    /// An entry short of the minimum is absorbed into the same project's largest entry of the day, so
    /// the day keeps its time.
    static void MergeSmall(Dictionary<(string Number, string Activity), Group> groups, DayOptions options)
    {
        // A zero or negative minimum turns merging off.
        if (options.MinEntry <= TimeSpan.Zero) return;
        foreach (var byProject in groups.Values.Where(g => g.Project is not null).ToList().GroupBy(g => g.Project!))
        {
            // Only groups of one project are merged; the largest absorbs the rest, so a project
            // whose entries are all small still keeps one.
            var largest = byProject.MaxBy(g => g.Seconds)!;
            foreach (var small in byProject.Where(g => !ReferenceEquals(g, largest) && g.Seconds < options.MinEntry.TotalSeconds))
            {
                largest.Seconds += small.Seconds;
                largest.Work.AddRange(small.Work);
                largest.Absorb(small);
                foreach (var (reason, seconds) in small.Reasons)
                    largest.Reasons[reason] = largest.Reasons.GetValueOrDefault(reason) + seconds;
                foreach (var ((app, text, kind), seconds) in small.Sources)
                    largest.Add(app, text, kind, seconds);
                // Safe to remove here because the outer loop walks a list copied before any
                // removal.
                groups.Remove((small.Project!.Number, small.Activity));
            }
        }
    }
}
