using Velopack;

namespace Agent.Windows;

/// <summary>Updates from the chosen channel of this company's server - never the public internet.</summary>
internal sealed class Updater(Agent.Core.FileLog log)
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string RunValue = "Cybedor";

    /// <summary>Name of the environment variable for pointing a single process at another update feed.</summary>
    public const string SourceVariable = "CYBEDOR_UPDATE_SOURCE";

    /// <summary>
    /// Velopack needs a source even when only the install check is wanted; a host that cannot
    /// resolve serves for that.
    /// </summary>
    private const string NoSource = "https://geen-bron.invalid/";

    /// <summary>null when the user is not enrolled: only an Cybedor user gets updates.</summary>
    public static string? Source(Agent.Core.Enrollment? enrollment) =>
        enrollment is null
            ? null
            : enrollment.ServerUrl + (enrollment.UpdateChannel == "pilot" ? "updates/pilot" : "updates");

    /// <summary>
    /// Checks for, downloads (quietly, no dialog) and applies on next start. Never raises:
    /// a failed check must not look like a broken Agent.
    /// </summary>
    public async Task CheckAsync(string? source)
    {
        try
        {
            // With no source, the unresolvable placeholder lets IsInstalled still be checked
            // without any network request succeeding.
            var manager = new UpdateManager(source ?? NoSource);
            // A run that is not a Velopack install, such as from a build folder, gets neither an
            // autostart entry nor updates.
            if (!manager.IsInstalled)
                return;
            // Even when another update is already waiting: this only keeps Agent in this user's
            // autostart, idempotently and without raising anything, and that must not depend on
            // whether an update happens to be on offer.
            EnsureAutostart();
            if (source is null)
                return;
            // A downloaded update is already waiting for the next start, so checking again would
            // only fetch the same release.
            if (manager.UpdatePendingRestart is not null)
                return;

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
                return;

            await manager.DownloadUpdatesAsync(update);
            // Applying is left to the next start; the running process is never restarted from
            // here.
            log.Info($"Nieuwe versie {update.TargetFullRelease.Version} opgehaald; wordt gebruikt na de volgende start");
        }
        catch (Exception e)
        {
            // Logged, never raised.
            log.Error("Controle op nieuwe versie niet gelukt", e);
        }
    }

    /// <summary>
    /// Registers Agent with Windows itself, not with Cybedor's update client: an install that
    /// could no longer update should still come back after a restart. Idempotent; per user,
    /// so no elevation.
    /// </summary>
    private void EnsureAutostart()
    {
        // The path is quoted so a folder with spaces still resolves to one executable in the Run
        // entry.
        var command = $"\"{Environment.ProcessPath}\"";
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        // Only a differing value is rewritten, so repeated checks do not log or touch the
        // registry; a moved install path updates the entry.
        if (key.GetValue(RunValue) as string == command)
            return;

        key.SetValue(RunValue, command);
        log.Info("Start nu mee met Windows");
    }

    /// <summary>Stops the app from starting with Windows, for use after unenrolling.</summary>
    public static void RemoveAutostart()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error, so calling this when autostart was never set is
        // harmless.
        key?.DeleteValue(RunValue, throwOnMissingValue: false);
    }
}
