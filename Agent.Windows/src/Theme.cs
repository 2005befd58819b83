using System.Windows;

namespace Agent.Windows;

/// <summary>Sizes the windows' XAML reads through x:Static.</summary>
public static class Theme
{
    /// <summary>The corner radius <see cref="Ui"/> gives the windows.</summary>
    public static CornerRadius Radius { get; } = (CornerRadius)Ui.CornerRadiusProperty.DefaultMetadata.DefaultValue;
    public static double SmallSize { get; } = 12;
    public static double BodySize { get; } = 14;
}
