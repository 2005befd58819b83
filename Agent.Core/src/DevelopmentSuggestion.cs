using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

/// <summary>What the development stage suggests for a timeline that has none set by hand: the folder the development
/// time is worked in, and the application that spent the most time.</summary>
public sealed record DevelopmentSuggestion(string Folder, string App)
{
    private static readonly char[] Slashes = ['\\', '/'];

    /// <summary>The suggestion for the given segments, with null for the folder or application where there is none.</summary>
    public static DevelopmentSuggestion For(IEnumerable<Segment> segments)
    {
        var folders = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        var apps = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var segment in segments)
        {
            // Time is summed in seconds, so a 90-minute segment adds 5400.
            var seconds = segment.Duration.TotalSeconds;
            // A standalone Claude session's folder is the first one its transcript names
            var folder = segment.App == ClaudeTranscript.App
                ? ClaudeTranscript.Folders(segment.Document).FirstOrDefault()
                : FolderOf(segment.Document);
            // A segment with no folder still counts towards its application; only the folder total
            // skips it.
            if (folder != null) folders[folder] = folders.GetValueOrDefault(folder) + seconds;
            // A standalone Claude session's time is not counted towards any application
            if (segment.App != ClaudeTranscript.App) apps[segment.App] = apps.GetValueOrDefault(segment.App) + seconds;
        }
        return new DevelopmentSuggestion(Top(folders), Top(apps));
    }

    private static string FolderOf(string document)
    {
        // A document without any slash names no folder, so a bare window title never becomes a
        // folder.
        if (string.IsNullOrWhiteSpace(document) || document.IndexOfAny(Slashes) < 0) return null;
        // Trailing slashes are stripped first, so "C:\src\app\" yields "C:\src" as the folder,
        // just like "C:\src\app". The index is taken on the trimmed text and is also valid on the
        // original.
        var separator = document.TrimEnd(Slashes).LastIndexOfAny(Slashes);
        // A separator at position 0, as in "/file", leaves an empty folder, which counts as none.
        return separator <= 0 ? null : document[..separator];
    }

    /// <summary>
    /// Ties between equal totals go to whichever entry the dictionary yields first.
    /// </summary>
    private static string Top(Dictionary<string, double> times) =>
        times.Count == 0 ? null : times.MaxBy(t => t.Value).Key;
}
