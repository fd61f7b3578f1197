using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.ViewModel.SystemSettings;

namespace Inverter.Tests;

/// <summary>
/// A change of language reaches every text of the process, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(UiLanguageCollection), DisableParallelization = true)]
public sealed class UiLanguageCollection;

/// <summary>
/// The interface language as the top menu's language list changes it.
/// </summary>
[Collection(nameof(UiLanguageCollection))]
public sealed class UiLanguageTests
{
    [Fact]
    public void LanguageChange_RetranslatesTheTexts_AndSavesTheChoiceForTheUser()
    {
        var languageService = UiLanguageService.Instance;
        var originalLanguage = languageService.CurrentLanguage;
        // The choice is saved under the user's local application data, which on Linux follows
        // XDG_DATA_HOME: a folder of the test's own keeps the user's settings untouched.
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The folder must exist: GetFolderPath gives an empty path for a missing one.
        var dataHome = Directory.CreateTempSubdirectory("ui-language-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        var settingsPage = new SystemSettingsViewModel(new DocumentNavigationRequest(SystemSettingsViewModel.PageKey));
        try
        {
            languageService.SetLanguage(UiLanguage.Chinese);

            languageService.SetLanguage(UiLanguage.English);
            var settingsFile = Assert.Single(Directory.GetFiles(dataHome, "settings.ini", SearchOption.AllDirectories));

            Assert.Equal("System Settings", settingsPage.Title);
            Assert.Equal("Function Code", languageService.Translate("Ui.TopMenu.Home.FunctionCode|功能码"));
            Assert.Contains("language=en-US", File.ReadAllLines(settingsFile));

            languageService.SetLanguage(UiLanguage.Chinese);

            Assert.Equal("系统设置", settingsPage.Title);
            Assert.Equal("功能码", languageService.Translate("Ui.TopMenu.Home.FunctionCode|功能码"));
            Assert.Contains("language=zh-CHS", File.ReadAllLines(settingsFile));
        }
        finally
        {
            languageService.SetLanguage(originalLanguage);
            settingsPage.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            if (Directory.Exists(dataHome))
            {
                Directory.Delete(dataHome, recursive: true);
            }
        }
    }
}
