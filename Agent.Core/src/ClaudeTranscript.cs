using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Agent.Core;

/// Transcript parser for one Claude Code session.
public static partial class ClaudeTranscript
{
    public const string App = "claude (zelfstandig)";

    /// Column separator shared by spans built on the spot and spans read from the database.
    public const char HintSeparator = '|';

    /// Marks a span's match hints that stand for a folder, not a project.
    public const string FolderMark = "map:";

    public static readonly TimeSpan MaxSilence = TimeSpan.FromMinutes(15);

    private const int MaxTitle = 80;
    private const int MaxHints = 10;
    private const int MaxHint = 100;
    private const int MaxText = 4000;

    /// The most folders a span keeps.
    private const int MaxFolders = 5;

    /// Longest folder path that is kept.
    private const int MaxFolder = 260;

    /// The tool input fields that name the file or folder being worked on.
    private static readonly string[] PathFields = ["file_path", "path", "notebook_path", "command", "cwd"];
    private static readonly char[] Slashes = ['\\', '/'];
    private static readonly char[] Quotes = [' ', '"', '\'', '`'];

    /// Tallies how often each value occurred, most often first.
    private sealed class Tally
    {
        /// <summary>
        /// Hints are counted without regard to case, and the first spelling seen is the one kept.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);

        public void Add(IEnumerable<string> hints)
        {
            foreach (var hint in hints)
                _counts[hint] = _counts.GetValueOrDefault(hint) + 1;
        }

        /// <summary>
        /// Hints with equal counts keep the order in which they were first added, because
        /// OrderByDescending is a stable sort.
        /// </summary>
        public List<string> Ranked() => _counts.OrderByDescending(c => c.Value).Select(c => c.Key).ToList();

        public void Clear() => _counts.Clear();
    }

    /// Reads the spans of a Claude session. Only a real prompt starts a new span; helper transcripts, sidechains, compact summaries and meta-messages only add activity.
    /// @param helperLines Lines of the helper transcripts of this session, nested in a subagents folder.
    public static IReadOnlyList<ClaudeSpan> Read(string session, IEnumerable<string> lines, IEnumerable<string> helperLines, NumberPattern pattern)
    {
        var log = new Log(pattern);
        foreach (var raw in lines) Parse(raw, false, log);
        foreach (var raw in helperLines) Parse(raw, true, log);

        // The custom title is preferred, then the first line of the first real prompt; with
        // neither, the title is empty.
        var title = log.Title ?? log.FirstPrompt ?? "";
        // The path parts are reversed so the innermost folder ranks first, e.g. C:\work\4711
        // Bridge\src gives the parts in the order src, 4711 Bridge, work.
        var home = Names(log.Folder ?? "", pattern).Reverse().ToList();
        var spans = new List<ClaudeSpan>();
        var pieces = new List<(DateTimeOffset Start, DateTimeOffset Last)>();
        var names = new Tally();
        var numbers = new Tally();
        var folders = new Tally();
        var homeFolder = Folder(log.Folder ?? "");
        var earlierFolders = new List<string>();
        var earlierNames = new List<string>();
        var earlierNumbers = new List<string>();
        DateTimeOffset? start = null;
        var last = DateTimeOffset.MinValue;
        void Close()
        {
            // A piece with no duration is dropped, so a prompt that has no follow-up activity
            // yields no span.
            if (start is { } began && last > began) pieces.Add((began, last));
            start = null;
        }
        void Emit()
        {
            Close();
            var spanNames = names.Ranked();
            var spanNumbers = numbers.Ranked();
            var spanFolders = folders.Ranked();
            // Folders rank as: those used in this span, then the session's working folder, then
            // those from earlier spans, capped at five.
            var located = Distinct(spanFolders.Concat(homeFolder is null ? [] : [homeFolder]).Concat(earlierFolders), MaxFolders);
            // Names from this span come first, then the parts of the working folder from the
            // innermost outwards, then earlier names, then numbers; the list is capped at ten
            // before the folder hints are added.
            IEnumerable<string> hints = Distinct(spanNames.Concat(home).Concat(earlierNames).Concat(spanNumbers).Concat(earlierNumbers));
            hints = hints.Concat(located.Select(folder => FolderMark + folder));
            foreach (var (spanStart, spanLast) in pieces) spans.Add(new ClaudeSpan(session, spanStart, spanLast, title, string.Join(HintSeparator, hints)));
            // Earlier hints carry into later spans, so a follow-up prompt that names no project
            // still gets the last project worked on.
            earlierNames = Distinct(spanNames.Concat(earlierNames));
            earlierNumbers = Distinct(spanNumbers.Concat(earlierNumbers));
            earlierFolders = Distinct(spanFolders.Concat(earlierFolders), MaxFolders);
            pieces.Clear();
            names.Clear();
            numbers.Clear();
            folders.Clear();
        }
        // Events are sorted by time because helper transcripts are parsed after the main one, so
        // their lines arrive out of order.
        foreach (var (at, prompt, eventNames, eventNumbers, eventFolders) in log.Events.OrderBy(e => e.At))
        {
            if (prompt)
            {
                // A prompt closes the previous span and flushes its tallies, so the names gathered
                // before the prompt belong to the span that ends here.
                Emit();
                (start, last) = (at, at);
            }
            else if (start is null)
            {
                (start, last) = (at, at);
            }
            else if (at - last > MaxSilence)
            {
                // After more than fifteen minutes of silence the working period breaks, but the
                // tallies keep running, so every piece before the next prompt shares one set of
                // hints.
                Close();
                (start, last) = (at, at);
            }
            else last = at;
            names.Add(eventNames);
            numbers.Add(eventNumbers);
            folders.Add(eventFolders);
        }
        Emit();
        return spans;
    }

    private static List<string> Distinct(IEnumerable<string> hints, int max = MaxHints) => hints.Distinct(StringComparer.OrdinalIgnoreCase).Take(max).ToList();

    /// The folders of a record's match hints, without their folder marks.
    public static IEnumerable<string> Folders(string? hints) => Hints(hints).Where(IsFolder).Select(hint => hint[FolderMark.Length..]);

    /// The project parts of a record's match hints.
    public static IEnumerable<string> ProjectHints(string? hints) => Hints(hints).Where(hint => !IsFolder(hint));

    private static IEnumerable<string> Hints(string? hints) => (hints ?? "").Split(HintSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool IsFolder(string hint) => hint.StartsWith(FolderMark, StringComparison.Ordinal);

    private static void Parse(string line, bool helper, Log log)
    {
        // Lines that are not JSON objects are skipped without trying to parse them.
        if (line.Length == 0 || line[0] != '{') return;
        JsonDocument document;
        try { document = JsonDocument.Parse(line); }
        catch (JsonException) { return; }
        using (document)
        {
            var root = document.RootElement;
            var type = Text(root, "type");
            if (type == "custom-title")
            {
                // Only the main transcript may set a custom title, and a later one overwrites an
                // earlier one.
                if (!helper && Text(root, "customTitle") is { Length: > 0 } custom) log.Title = Heading(custom);
                return;
            }
            if (type is not "user" and not "assistant") return;
            if (!DateTimeOffset.TryParse(Text(root, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) return;
            at = at.ToLocalTime();
            // The first cwd of the main transcript becomes the home folder; helper lines never set
            // it.
            if (!helper) log.Folder ??= Text(root, "cwd");
            if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("content", out var content)) return;
            if (type == "assistant")
            {
                // Assistant lines carry only tool inputs; their text yields names and folders but
                // never numbers.
                log.Events.Add(new(at, false, [.. ToolTexts(content).SelectMany(text => Names(text, log.Pattern))], [], [.. ToolFolders(content)]));
                return;
            }
            // These lines count as activity that extends the period, but they never start a span
            // and add no hints.
            if (helper || Flag(root, "isSidechain") || Flag(root, "isMeta") || Flag(root, "isCompactSummary") || IsToolResult(content)) { log.Events.Add(new(at, false, [], [])); return; }
            var prompt = PromptText(content);
            // A prompt starting with '<' counts as a prompt for splitting but gives no numbers and
            // no title.
            var asked = prompt.Length > 0 && prompt[0] != '<';
            if (asked) log.FirstPrompt ??= Heading(prompt);
            // Numbers come only from the first 4000 characters of a prompt.
            log.Events.Add(new(at, true, [], asked ? [.. Numbers(Shorten(prompt, MaxText), log.Pattern)] : []));
        }
    }

    /// The project parts of a piece of text: the pieces between path separators that the pattern recognises, dates left out.
    private static IEnumerable<string> Names(string text, NumberPattern pattern) => text.Split(Slashes, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim(Quotes).Replace(HintSeparator, ' ')).Where(part => pattern.Leading(part) is { } lead && !IsDate(part, lead.Length)).Select(part => Shorten(part, MaxHint).TrimEnd());

    /// The numbers in a piece of text that are not part of a date, in reading order.
    private static IEnumerable<string> Numbers(string text, NumberPattern pattern) => pattern.Find(text)
        .Where(found => !IsDate(text[found.Index..], found.Match.Length) && !EndsDate(text[..found.Index])).Select(found => found.Match);

    /// <summary>
    /// A four-digit match that starts with 19 or 20 and is followed by '-', '.' or '_' and a digit
    /// counts as a year, e.g. 2024-05.
    /// </summary>
    private static bool IsDate(string text, int length) => length == 4 && (text.StartsWith("19", StringComparison.Ordinal) || text.StartsWith("20", StringComparison.Ordinal)) && text.Length > length + 1 && (text[length] is '-' or '.' or '_') && char.IsDigit(text[length + 1]);

    /// <summary>
    /// This skips a number that follows a digit and a separator, such as the day in 12-05.
    /// </summary>
    private static bool EndsDate(string before) => before.Length >= 2 && before[^1] is '-' or '.' or '/' && char.IsDigit(before[^2]);

    private static bool IsToolResult(JsonElement content) => content.ValueKind == JsonValueKind.Array && content.EnumerateArray().Any(block => Text(block, "type") == "tool_result");

    private static string PromptText(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => (content.GetString() ?? "").Trim(),
        JsonValueKind.Array => string.Join(' ', content.EnumerateArray().Where(block => Text(block, "type") == "text").Select(block => Text(block, "text") ?? "")).Trim(),
        _ => ""
    };

    private static List<string> ToolTexts(JsonElement content)
    {
        var texts = new List<string>();
        if (content.ValueKind != JsonValueKind.Array) return texts;
        foreach (var block in content.EnumerateArray())
        {
            if (Text(block, "type") != "tool_use" || !block.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object) continue;
            foreach (var field in PathFields)
                if (Text(input, field) is { Length: > 0 } value) texts.Add(Shorten(value, MaxText));
        }
        return texts;
    }

    private static IEnumerable<string> ToolFolders(JsonElement content)
    {
        if (content.ValueKind != JsonValueKind.Array) yield break;
        foreach (var block in content.EnumerateArray())
        {
            if (Text(block, "type") != "tool_use" || !block.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object) continue;
            foreach (var field in PathFields)
            {
                if (Text(input, field) is not { Length: > 0 } value) continue;
                // A command can hold several paths, so only its quoted or unquoted parts that are
                // absolute paths are kept.
                foreach (var path in field == "command" ? CommandPaths(Shorten(value, MaxText)) : [value])
                    if (Folder(path) is { } folder) yield return folder;
            }
        }
    }

    /// The parts of a shell command that are absolute windows paths.
    private static IEnumerable<string> CommandPaths(string command) => CommandParts().Matches(command)
        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value)
        .Where(part => AbsolutePath().IsMatch(part));

    /// The folder named by one path. Quotes and trailing slashes are trimmed, a file name is cut off, and anything that is not an absolute path gives null.
    private static string? Folder(string path)
    {
        // Trailing slashes are trimmed first, so C:\work\ and C:\work give the same folder.
        path = path.Trim().Trim(Quotes).TrimEnd(Slashes);
        if (!AbsolutePath().IsMatch(path)) return null;
        var cut = path.LastIndexOfAny(Slashes);
        // A last part containing a dot is treated as a file name and cut off, except directly
        // under a drive root: for C:\a.txt the cut is at index 2, so the path stays as it is.
        if (cut > 2 && path[(cut + 1)..].Contains('.')) path = path[..cut];
        // The '|' is replaced because it separates hints in the joined string.
        return Shorten(path.Replace(HintSeparator, ' '), MaxFolder);
    }

    /// <summary>
    /// Each match is a double-quoted part, a single-quoted part or a bare word cut at shell
    /// operators; exactly one group succeeds.
    /// </summary>
    [GeneratedRegex("\"([^\"]+)\"|'([^']+)'|([^\\s\"';|&<>()]+)")]
    private static partial Regex CommandParts();

    /// <summary>
    /// The path must begin with a drive letter, a one-letter mount like /c/, or a UNC prefix.
    /// </summary>
    [GeneratedRegex(@"^([a-zA-Z]:[\\/]|/[a-zA-Z]/|\\\\)")]
    private static partial Regex AbsolutePath();

    private static string? Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only a JSON true counts; a missing flag or the string "true" does not.
    /// </summary>
    private static bool Flag(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string Shorten(string text, int max) => text.Length > max ? text[..max] : text;

    private static string Heading(string text)
    {
        var end = text.IndexOfAny(['\r', '\n']);
        return Shorten((end < 0 ? text : text[..end]).Trim(), MaxTitle);
    }

    /// One line of activity: the time it happened, whether someone wrote a prompt, and the names, numbers and folders it carries.
    private sealed record Event(DateTimeOffset At, bool Prompt, IReadOnlyList<string> Names, IReadOnlyList<string> Numbers, IReadOnlyList<string>? Folders = null)
    {
        /// <summary>
        /// A missing folder list becomes empty, so the tallies never see null.
        /// </summary>
        public IReadOnlyList<string> Folders { get; } = Folders ?? [];
    }

    /// What has been read of a transcript so far: the events in order, and the long name for the whole conversation.
    private sealed class Log
    {
        public Log(NumberPattern pattern) => Pattern = pattern;

        public NumberPattern Pattern { get; }
        public List<Event> Events { get; } = [];
        public string? Title { get; set; }
        public string? FirstPrompt { get; set; }
        public string? Folder { get; set; }
    }
}
