/*
 * One test checks that AppSettingsService round-trips settings through settings.json in a
 * temporary config home. It also checks that Load falls back to default AppSettings both when the
 * file is missing and when it is not valid JSON.
 */
using ObraRex.Spike001.Services;

namespace CaptureApp.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAndABadFileGivesTheDefaults()
    {
        var configHome = Directory.CreateTempSubdirectory("capture-app-config-").FullName;
        // Set before the service is built, so settings.json lives in the fresh temp folder that is
        // overwritten below.
        Environment.SetEnvironmentVariable("DESKTOPBEAST_CONFIG_HOME", configHome);
        var service = new AppSettingsService();
        var saved = new AppSettings
        {
            OutputFolder = Path.Combine(configHome, "captures"),
            BrowserCaptureFolder = Path.Combine(configHome, "browser"),
            OcrEnabled = false,
            ShowCompletionWindow = false,
            PrivacyWarningsEnabled = false
        };

        // The new folder has no settings file yet, so Load must give the defaults.
        Assert.Equal(new AppSettings(), service.Load());
        service.Save(saved);
        Assert.Equal(saved, service.Load());
        // Unparseable content must not throw; Load returns the defaults.
        File.WriteAllText(Path.Combine(configHome, "settings.json"), "{ not json");
        Assert.Equal(new AppSettings(), service.Load());
    }
}
