using System.Windows;

namespace Agent.Windows;

/// <summary>Shared visual constants and helpers for Agent's WPF windows.</summary>
public static class Ui
{
    /// <summary>
    /// Rounded window corners for the borderless windows, read by the window's own template.
    /// Defaults to 15.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Ui),
            new FrameworkPropertyMetadata(new CornerRadius(15)));

    /// <summary>
    /// Reads the value set on the element or inherited from the registration default of 15.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject element) =>
        (CornerRadius)element.GetValue(CornerRadiusProperty);

    /// <summary>
    /// Sets a per-window corner radius, overriding the default of 15.
    /// </summary>
    public static void SetCornerRadius(DependencyObject element, CornerRadius value) =>
        element.SetValue(CornerRadiusProperty, value);
}
