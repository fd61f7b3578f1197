/*
 * Backs a settings page that stores two startup preferences through StartupPageSettingsService:
 * which page opens at startup, and whether project navigation is shown. The constructor loads both
 * stored values. Choosing a page saves it at once and raises change notifications for the four
 * derived flags. Toggling the navigation flag saves through the generated change hook. The title
 * is translated again when the language changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Settings;

namespace Inverter.UI.ViewModel.SystemSettings;

/// <summary>
/// 系统设置 ViewModel。
/// </summary>
public sealed partial class SystemSettingsViewModel : DockDocumentViewModel
{
    public const string PageKey = "SystemSettings";

    private StartupPageKind _startupPage;

    public SystemSettingsViewModel(DocumentNavigationRequest request)
        : base(PageKey, GetTitle(), request.ResolveRegion(DockDocumentRegion.Center))
    {
        _startupPage = StartupPageSettingsService.Load();
        // Assigning the backing field directly skips OnShowProjectNavigationOnStartupChanged, so
        // loading does not save the same value back.
        _showProjectNavigationOnStartup = StartupPageSettingsService.LoadShowProjectNavigationOnStartup();
    }

    /// <summary>
    /// 是否勾选软件启动后显示“功能码”页面。
    /// </summary>
    public bool IsFunctionCodeStartupPage => _startupPage == StartupPageKind.FunctionCode;

    /// <summary>
    /// 是否勾选软件启动后显示“示波地址”页面。
    /// </summary>
    public bool IsOscilloscopeStartupPage => _startupPage == StartupPageKind.Oscilloscope;

    /// <summary>
    /// 是否勾选软件启动后显示“控制面板”页面。
    /// </summary>
    public bool IsControlPanelStartupPage => _startupPage == StartupPageKind.ControlPanel;

    /// <summary>
    /// 是否勾选软件启动后显示“系统设置”页面。
    /// </summary>
    public bool IsSystemSettingsStartupPage => _startupPage == StartupPageKind.SystemSettings;

    /// <summary>
    /// 是否勾选软件启动后显示“项目导航”页面。
    /// </summary>
    [ObservableProperty]
    private bool _showProjectNavigationOnStartup;

    /// <summary>
    /// 选择软件启动后显示的默认页面。
    /// </summary>
    /// <param name="startupPageName">启动页枚举名称。</param>
    [RelayCommand]
    private void SelectStartupPage(string? startupPageName)
    {
        // Parsing ignores case, so "functioncode" selects FunctionCode. A null or unknown name
        // returns without saving or notifying, and so does choosing the page that is already
        // selected.
        if (!Enum.TryParse(startupPageName, true, out StartupPageKind startupPage)
            || _startupPage == startupPage)
        {
            return;
        }

        _startupPage = startupPage;
        StartupPageSettingsService.Save(startupPage);
        // The four Is...StartupPage flags are computed from _startupPage and have no setters. Each
        // one must be raised by name so that bound checkmarks refresh.
        OnPropertyChanged(nameof(IsFunctionCodeStartupPage));
        OnPropertyChanged(nameof(IsOscilloscopeStartupPage));
        OnPropertyChanged(nameof(IsControlPanelStartupPage));
        OnPropertyChanged(nameof(IsSystemSettingsStartupPage));
    }

    protected override void OnLanguageChangedInternal()
    {
        Title = GetTitle();
    }

    private static string GetTitle()
    {
        return UiLanguageService.Instance.Translate("Ui.SystemSettings.Title|系统设置");
    }

    partial void OnShowProjectNavigationOnStartupChanged(bool value)
    {
        StartupPageSettingsService.SaveShowProjectNavigationOnStartup(value);
    }
}
