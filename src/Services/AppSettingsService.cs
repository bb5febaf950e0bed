using System.IO;
using System.Text.Json;

namespace ObraRex.Spike001.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The folder for settings and the diagnostics log. A non-blank DESKTOPBEAST_CONFIG_HOME
    /// overrides the per-user application data folder.
    /// </summary>
    internal static string GetConfigFolder()
    {
        var configHome = Environment.GetEnvironmentVariable("DESKTOPBEAST_CONFIG_HOME");
        return !string.IsNullOrWhiteSpace(configHome)
            ? configHome
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopBeast EA Beta");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a bad settings file never stops startup.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            var path = GetSettingsPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(GetConfigFolder());
        File.WriteAllText(GetSettingsPath(), JsonSerializer.Serialize(settings, JsonOptions));
    }

    private static string GetSettingsPath() => Path.Combine(GetConfigFolder(), "settings.json");
}
