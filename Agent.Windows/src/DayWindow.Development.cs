using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Development hours on the day: the day's work set apart from the clients'
/// without anyone deciding about every meeting. One target books at once;
/// several are asked between, once per row.
/// </summary>
public partial class DayWindow
{
    private void OnDevThis(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: DayRow row })
            return;
        var settings = _settings();
        var targets = DevelopmentActions.Targets(settings, new ProjectMatcher(settings.Pattern(), _projects()));
        // No development rules: say so rather than book nowhere.
        if (targets.Count == 0)
        {
            StatusText.Text = Strings.DayDevNoRules;
            return;
        }
        // One target books straight away, without a menu.
        if (targets.Count == 1)
        {
            MarkDevelopment(row, targets[0]);
            return;
        }
        // Several targets: a menu under the button asks, and booking happens only on a pick.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var target in targets)
        {
            var item = new MenuItem { Header = target.Rule.Name };
            item.Click += (_, _) => MarkDevelopment(row, target);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Book the row as development on the chosen card, and offer — once — to remember it.</summary>
    internal void MarkDevelopment(DayRow row, Development target)
    {
        DevelopmentActions.Book(_store, row.Starts, target);
        // A rule is offered only when settings can be saved and are not managed; otherwise any
        // earlier offer is dropped.
        _offer = _saveSettings is not null && !_managed()
            ? DevelopmentActions.Offer(target.Rule, DevelopmentActions.Segments(_store, _day, row.Starts))
            : null;
        // Redraw first, then show the offer, so the bar appears over the rebuilt rows.
        Load(_day, _fromMeasurements, _rows);
        ShowOffer();
    }

    /// <summary>Undo a mark the system made or a card that no longer fits: back to its named activity.</summary>
    private void OnDevBack(object? sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DayRow row && row.BackTo is { } number)
            BookBack(row, number);
    }

    internal void BookBack(DayRow row, string number)
    {
        DevelopmentActions.BookOn(_store, row.Starts, number);
        // Booking back withdraws any standing offer.
        _offer = null;
        Load(_day, _fromMeasurements, _rows);
        ShowOffer();
    }

    private void ShowOffer()
    {
        RememberBar.Visibility = _offer is null ? Visibility.Collapsed : Visibility.Visible;
        RememberText.Text = _offer?.Text ?? "";
    }

    internal void OnRememberYes(object? sender, RoutedEventArgs e)
    {
        if (_offer is { } offer && _saveSettings is not null)
        {
            // Applies the offer to the settings as they are now, not as they were when offered.
            _saveSettings(offer.Apply(_settings()));
            StatusText.Text = Strings.DayDevRemembered(offer.RuleName);
        }
        _offer = null;
        ShowOffer();
    }

    private void OnRememberNo(object? sender, RoutedEventArgs e)
    {
        _offer = null;
        ShowOffer();
    }
}
