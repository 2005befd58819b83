using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Highlighting one project across the rows and the timeline; the other rows dim.
/// </summary>
public partial class DayWindow
{
    internal void ToggleHighlight(string? number)
    {
        // The same project, ignoring case, switches off; any other number, or null, replaces it.
        _highlight = number is not null && string.Equals(_highlight, number, StringComparison.OrdinalIgnoreCase) ? null : number;
        ApplyHighlight();
    }

    private void ApplyHighlight()
    {
        // A highlight whose project is in neither the rows nor the timeline is dropped.
        if (_highlight is { } number
            && !_rows.Any(r => Is(r, number))
            && !Timeline.Blocks.Any(b => string.Equals(b.Project?.Number, number, StringComparison.OrdinalIgnoreCase)))
            _highlight = null;
        foreach (var row in _rows)
        {
            row.IsHighlighted = _highlight is not null && Is(row, _highlight);
            row.IsDimmed = _highlight is not null && !row.IsHighlighted;
        }
        Timeline.Highlight = _highlight;
    }

    private static bool Is(DayRow row, string number) =>
        string.Equals(row.Choice.Project?.Number, number, StringComparison.OrdinalIgnoreCase);

    private void OnDot(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DayRow { Choice.Project: { } project } })
            ToggleHighlight(project.Number);
    }

    /// <summary>
    /// Pressing anywhere on a row highlights its project — except on the dot,
    /// which toggles, and on the selection box, which selects.
    /// </summary>
    private void OnRowPressed(object? sender, MouseButtonEventArgs e)
    {
        // Climbs visual parents for visuals and logical parents otherwise, since a Run inside text
        // has no visual parent.
        for (DependencyObject? element = e.OriginalSource as DependencyObject;
             element is not null;
             element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                 : LogicalTreeHelper.GetParent(element))
        {
            if (element is Button { Tag: "dot" } or CheckBox { Tag: "select" })
                return; // the button acts, the checkbox selects — neither picks the row
            if (element is FrameworkElement { DataContext: DayRow { Choice.Project: { } project } })
            {
                // Pressing a row only sets the highlight, never clears it; the dot and Enter do
                // that.
                if (!string.Equals(_highlight, project.Number, StringComparison.OrdinalIgnoreCase))
                {
                    _highlight = project.Number;
                    ApplyHighlight();
                }
                return;
            }
        }
    }
}
