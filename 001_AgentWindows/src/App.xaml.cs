using System.Diagnostics;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

public partial class App : Application
{
    /// <summary>Opens the employee manual in the default browser.</summary>
    internal static void OpenManual() =>
        Process.Start(new ProcessStartInfo(Manual.EmployeeUrl) { UseShellExecute = true });
}
