using System.IO;
using System.Text.Json;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// The choices <see cref="AgentSettings"/> has no place for: the language, the calendar and browser
/// switches, and whether the company manages the settings. Kept in a small file in the data folder.
/// </summary>
internal sealed record AppPrefs(string Language = AppLanguage.Auto, bool Calendar = false, bool Browser = false, bool Managed = false)
{
    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppPrefs Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));
}
