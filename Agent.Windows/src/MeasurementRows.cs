using System;
using System.Windows.Media;

namespace Agent.Windows;

/// <summary>Per-project / per-app rollup row shown in the measurements window's totals table.</summary>
internal sealed record TotalRow(Brush? Color, string Project, string App, double Bar, string Time);

/// <summary>One timeline row shown in the segments table.</summary>
internal sealed record SegmentRow(Brush? Color, DateTimeOffset Key, string Start, string End, string Project, string App, string Source, string Minutes);
