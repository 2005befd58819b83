using Agent.Core;

namespace Agent.Windows;

/// <summary>How the tray item reads and what it means.</summary>
internal enum TrayMode { Measuring, Paused, NotMeasuring }
