/*
 * Drives the top ribbon. It keeps one selected top tab and builds that tab's toolbar actions, and
 * it marks each action as selected from the CenterDockViewModel workspace: either whether the
 * action's page is open or what a supplied predicate returns. Workspace property and
 * document-collection events keep the selection and the current tab in step with the active
 * document. Session events re-raise CanUseRunControlButtons whenever the current device session
 * changes or reports an update. Run-control commands share one path that checks for a current,
 * online session and an idle oscilloscope before calling RunControlCoordinatorService. Project
 * commands release communications and close documents before swapping the project, then notify the
 * host through the injected callbacks, and Dispose detaches every subscription made by the
 * constructor and the session tracking.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Models.AddDevice;
using Inverter.UI.Services.RunControl;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ControlPanel;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.UI.ViewModel.ParamConfig;
using Inverter.UI.ViewModel.StatusParam;
using Inverter.UI.ViewModel.SystemSettings;
using Inverter.Project.Projects;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Inverter.UI.ViewModel;

public partial class TopMenuViewModel : BaseViewModel
{
    /// <summary>
    /// Shared workspace that most commands read from and report to through StatusMessage; its
    /// LeftMenu can be null, which many commands check before use.
    /// </summary>
    private readonly CenterDockViewModel _workspace;
    private readonly Action _toggleStatusBar;
    private readonly Action _showStatusBar;
    private readonly Func<bool> _isStatusBarVisible;
    /// <summary>
    /// Called with false after a new project is created and with true after an existing project
    /// file is opened.
    /// </summary>
    private readonly Action<bool> _projectOpened;
    private readonly Action _projectClosed;
    /// <summary>
    /// Set later through SetProjectNavigationRecentProjectsRefresh; only ClearRecentProjectRecords
    /// invokes it, and while it is null that call is skipped.
    /// </summary>
    private Action? _refreshProjectNavigationRecentProjects;
    private readonly RunControlCoordinatorService _runControlCoordinator;
    /// <summary>
    /// Session whose SessionUpdated event is currently subscribed, kept so the handler can be
    /// removed when the current session changes or on Dispose.
    /// </summary>
    private IDeviceSession? _runControlSession;
    /// <summary>
    /// One brush instance shared by the selected tab background and the second bar background.
    /// </summary>
    private readonly Brush _selectedBlue = new SolidColorBrush(Color.FromRgb(248, 248, 248));
    /// <summary>
    /// When true, only the Proj and Help tabs can be chosen and the Proj tab shows a reduced action
    /// set.
    /// </summary>
    private bool _isProjectNavigationMode;

    /// <summary>
    /// Key of the selected top tab; RebuildCurrentActions switches on it, so its values must match
    /// the keys used in SwitchTabCore.
    /// </summary>
    [ObservableProperty]
    private string _currentTabName = "Home";

    [ObservableProperty]
    private Visibility _secondBarVisibility;

    /// <summary>
    /// Only SetProjectNavigationMode assigns this, so until then it holds Visibility.Visible, the
    /// enum's default value.
    /// </summary>
    [ObservableProperty]
    private Visibility _primaryBarVisibility;

    /// <summary>
    /// Collapsed in project navigation mode; before SetProjectNavigationMode runs it holds the
    /// default Visibility.Visible.
    /// </summary>
    [ObservableProperty]
    private Visibility _runtimeControlsVisibility;

    [ObservableProperty]
    private Visibility _workspacePrimaryTabsVisibility;

    /// <summary>
    /// Icon of the second-bar toggle: 13.png while the bar is shown and 14.png while it is
    /// collapsed.
    /// </summary>
    [ObservableProperty]
    private string _toggleImageSource = "/Inverter.UI;component/Image/13.png";

    [ObservableProperty]
    private Brush _homeBackground = Brushes.White;

    [ObservableProperty]
    private Brush _projBackground = Brushes.White;

    [ObservableProperty]
    private Brush _toolBackground = Brushes.White;

    [ObservableProperty]
    private Brush _viewBackground = Brushes.White;

    [ObservableProperty]
    private Brush _helpBackground = Brushes.White;

    [ObservableProperty]
    private Brush _secondBarBackground = Brushes.White;

    /// <summary>
    /// Replaced as a whole collection on each tab switch or language change instead of being edited
    /// in place, so bindings see the property change.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ToolbarActionViewModel> _currentActions = new();

    /// <summary>
    /// Shorthand that passes a key-with-fallback string to the shared UiLanguageService instance.
    /// </summary>
    private static string T(string keyWithFallback)
    {
        return UiLanguageService.Instance.Translate(keyWithFallback);
    }

    /// <summary>
    /// Translates the format string first and then fills its placeholders using the current
    /// culture, so a translation must keep the placeholders; a placeholder index past the end of
    /// args makes string.Format throw FormatException.
    /// </summary>
    private static string F(string keyWithFallback, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, T(keyWithFallback), args);
    }

    /// <summary>
    /// Optional callbacks default to no-ops and the status-bar check defaults to always visible, so
    /// later code calls them without null checks.
    /// </summary>
    public TopMenuViewModel(
        CenterDockViewModel workspace,
        RunControlCoordinatorService runControlCoordinator,
        Action toggleStatusBar,
        Action showStatusBar,
        Func<bool>? isStatusBarVisible = null,
        Action<bool>? projectOpened = null,
        Action? projectClosed = null)
    {
        _workspace = workspace;
        _runControlCoordinator = runControlCoordinator;
        _toggleStatusBar = toggleStatusBar;
        _showStatusBar = showStatusBar;
        _isStatusBarVisible = isStatusBarVisible ?? (() => true);
        _projectOpened = projectOpened ?? (_ => { });
        _projectClosed = projectClosed ?? (() => { });

        // Every subscription made here is removed in Dispose; adding another one needs a matching
        // removal there.
        _workspace.PropertyChanged += Workspace_PropertyChanged;
        _workspace.CenterDocuments.CollectionChanged += WorkspaceDocuments_CollectionChanged;
        _workspace.RightDocuments.CollectionChanged += WorkspaceDocuments_CollectionChanged;
        _workspace.ApplicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;
        _workspace.ApplicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;

        // SwitchTabCore builds the Home actions first so RefreshMenuStateFromWorkspace has actions
        // to mark, and may then move to the tab of an already active document.
        SwitchTabCore("Home");
        RefreshRunControlSessionSubscription();
        RefreshMenuStateFromWorkspace();
    }

    /// <summary>
    /// Enabling hides the runtime controls and workspace tabs and lands on Proj with its reduced
    /// actions; disabling shows them again and returns to Home. It calls SwitchTabCore directly, so
    /// the mode filter in SwitchTab does not apply.
    /// </summary>
    public void SetProjectNavigationMode(bool isEnabled)
    {
        _isProjectNavigationMode = isEnabled;
        PrimaryBarVisibility = Visibility.Visible;
        RuntimeControlsVisibility = isEnabled ? Visibility.Collapsed : Visibility.Visible;
        WorkspacePrimaryTabsVisibility = isEnabled ? Visibility.Collapsed : Visibility.Visible;
        SwitchTabCore(isEnabled ? "Proj" : "Home");
    }

    /// <summary>
    /// Computed on every read: a null current session or one whose IsOnline is false gives false.
    /// Nothing stores it, so the session handlers raise its change notification by hand.
    /// </summary>
    public bool CanUseRunControlButtons => _workspace.ApplicationHost.Sessions.CurrentSession?.IsOnline == true;

    [RelayCommand]
    private void OpenCurrentAlarm()
    {
        var currentSession = _workspace.ApplicationHost.Sessions.CurrentSession;
        // With no current session the command does nothing and shows no message.
        if (currentSession == null)
        {
            return;
        }

        // Opens the FaultRecord page for the current session, passing CurrentFault as its page
        // argument.
        _workspace.OpenDocument(
            "FaultRecord",
            currentSession.DisplayName,
            sessionId: currentSession.SessionId,
            pageArgument: "CurrentFault");
    }

    [RelayCommand]
    private async Task TopForwardRunAsync()
    {
        // Each Top*Async command pairs a translated display name with one coordinator call and
        // leaves the checks and status reporting to ExecuteTopRunCommandAsync.
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.Forward|正转运行"), session => _runControlCoordinator.ForwardRunAsync(session));
    }

    [RelayCommand]
    private async Task TopReverseRunAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.Reverse|反转运行"), session => _runControlCoordinator.ReverseRunAsync(session));
    }

    [RelayCommand]
    private async Task TopDecelerationStopAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.DecelerationStop|减速停机"), session => _runControlCoordinator.DecelerationStopAsync(session));
    }

    [RelayCommand]
    private async Task TopCoastStopAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.CoastStop|自由停机"), session => _runControlCoordinator.CoastStopAsync(session));
    }

    [RelayCommand]
    private async Task TopJogStopAsync()
    {
        // The jog-stop click and press commands share a display name but call different
        // coordinator methods.
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.JogStop|点动停机"), session => _runControlCoordinator.JogStopClickAsync(session));
    }

    [RelayCommand]
    private async Task TopJogStopPressAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.JogStop|点动停机"), session => _runControlCoordinator.JogStopPressAsync(session));
    }

    [RelayCommand]
    private async Task TopJogStopReleaseAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.JogStopRelease|点动停机松开"), session => _runControlCoordinator.JogStopReleaseAsync(session));
    }

    [RelayCommand]
    private async Task TopForwardJogStartAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.ForwardJog|正转点动"), session => _runControlCoordinator.ForwardJogStartAsync(session));
    }

    [RelayCommand]
    private async Task TopForwardJogStopAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.ForwardJogStop|正转点动停止"), session => _runControlCoordinator.ForwardJogStopAsync(session));
    }

    [RelayCommand]
    private async Task TopReverseJogStartAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.ReverseJog|反转点动"), session => _runControlCoordinator.ReverseJogStartAsync(session));
    }

    [RelayCommand]
    private async Task TopReverseJogStopAsync()
    {
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.ReverseJogStop|反转点动停止"), session => _runControlCoordinator.ReverseJogStopAsync(session));
    }

    [RelayCommand]
    private async Task TopFaultRecoveryAsync()
    {
        // Fault recovery is the only run command that also shows its result in a dialog.
        await ExecuteTopRunCommandAsync(T("Ui.ControlPanel.Run.FaultReset|故障恢复"), session => _runControlCoordinator.FaultResetAsync(session), showResultDialog: true);
    }

    /// <summary>
    /// Returns true when the write succeeded or was skipped. It returns false when no session is
    /// selected, the session is offline, a sampling oscilloscope blocks the command, or the write
    /// failed. Example: a result with Success false and Skipped true produces the skipped message
    /// and returns true.
    /// </summary>
    private async Task<bool> ExecuteTopRunCommandAsync(string displayName, Func<IDeviceSession, Task<RunControlWriteResult>> executeAsync, bool showResultDialog = false)
    {
        var session = _workspace.ApplicationHost.Sessions.CurrentSession;
        if (session == null)
        {
            // The missing-session message always goes to the status bar, and to a dialog only when
            // showResultDialog is set.
            _workspace.StatusMessage = T("Ui.ControlPanel.RunCommand.SelectDevice|请先选择要控制的设备。");
            if (showResultDialog)
            {
                AppMessageBox.ShowInfo(_workspace.StatusMessage, displayName);
            }
            return false;
        }

        if (!session.IsOnline)
        {
            // An offline session has its coordinator state cleared, and the command returns false
            // without any status message.
            _runControlCoordinator.ClearSessionState(session);
            return false;
        }

        // Runs after the session checks, so a sampling block is only reported when an online
        // current session exists.
        if (TryBlockRunCommandWhenOscilloscopeSampling(displayName))
        {
            return false;
        }

        // Set before the await so the status bar shows progress while the write runs.
        _workspace.StatusMessage = F("Ui.ControlPanel.RunCommand.Executing|正在下发{0}命令...", displayName);
        var result = await executeAsync(session);
        // Success is checked before Skipped; only when both are false is the failure text built,
        // with result.Message translated before it is inserted.
        var message = result.Success
            ? F("Ui.ControlPanel.RunCommand.Succeeded|已下发{0}命令。", displayName)
            : result.Skipped
                ? F("Ui.ControlPanel.RunCommand.Skipped|已跳过{0}命令。", displayName)
                : F("Ui.ControlPanel.RunCommand.Failed|{0}命令下发失败：{1}", displayName, UiLanguageService.Instance.Translate(result.Message));

        _workspace.StatusMessage = message;
        if (showResultDialog)
        {
            AppMessageBox.ShowInfo(message, displayName);
        }

        return result.Success || result.Skipped;
    }

    private bool TryBlockRunCommandWhenOscilloscopeSampling(string displayName)
    {
        // Only the first oscillogram document is checked, searching the center documents and then
        // the right documents; if none is open, the command goes ahead.
        var oscilloscope = _workspace.CenterDocuments
            .Concat(_workspace.RightDocuments)
            .OfType<OscillogramConfigViewModel>()
            .FirstOrDefault();
        // Comparing against true treats both a null document and a false flag as not sampling.
        if (oscilloscope?.IsSamplingActive != true)
        {
            return false;
        }

        var message = T("Ui.ControlPanel.RunCommand.OscilloscopeSampling|示波器正在采样，请先停止采样后再执行运行控制。");
        _workspace.StatusMessage = message;
        // A block always shows a dialog, whatever showResultDialog the caller passed.
        AppMessageBox.ShowInfo(message, displayName);
        return true;
    }

    [RelayCommand]
    private void SwitchTab(string tabName)
    {
        // In project navigation mode only Proj and Help can be selected; clicks on other tabs are
        // ignored without feedback.
        if (_isProjectNavigationMode && tabName is not ("Proj" or "Help"))
        {
            return;
        }

        SwitchTabCore(tabName);
    }

    /// <summary>
    /// Always shows the second bar again and resets its icon. It clears every tab background,
    /// highlights the chosen tab, then rebuilds CurrentActions from scratch and re-evaluates their
    /// selection. An unknown tab name leaves every tab background white and gives an empty action
    /// list.
    /// </summary>
    private void SwitchTabCore(string tabName)
    {
        SecondBarVisibility = Visibility.Visible;
        ToggleImageSource = "/Inverter.UI;component/Image/13.png";
        CurrentTabName = tabName;

        HomeBackground = Brushes.White;
        ProjBackground = Brushes.White;
        ToolBackground = Brushes.White;
        ViewBackground = Brushes.White;
        HelpBackground = Brushes.White;

        switch (tabName)
        {
            case "Home":
                HomeBackground = _selectedBlue;
                break;
            case "Proj":
                ProjBackground = _selectedBlue;
                break;
            case "Tool":
                ToolBackground = _selectedBlue;
                break;
            case "View":
                ViewBackground = _selectedBlue;
                break;
            case "Help":
                HelpBackground = _selectedBlue;
                break;
        }

        SecondBarBackground = _selectedBlue;

        CurrentActions = tabName switch
        {
            "Home" => BuildHomeActions(),
            "Proj" when _isProjectNavigationMode => BuildProjectNavigationActions(),
            "Proj" => BuildProjectActions(),
            "Tool" => BuildToolActions(),
            "View" => BuildViewActions(),
            "Help" => BuildHelpActions(),
            _ => new ObservableCollection<ToolbarActionViewModel>()
        };

        // Freshly built actions carry no selection yet, so it is evaluated right after the
        // rebuild.
        RefreshCurrentActionSelection();
    }

    /// <summary>
    /// A language change rebuilds the current tab's actions so their captions are translated again.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        RebuildCurrentActions();
    }

    [RelayCommand]
    private void ToggleSecondBar()
    {
        // Flips between shown and collapsed and swaps the icon to match.
        if (SecondBarVisibility == Visibility.Visible)
        {
            SecondBarVisibility = Visibility.Collapsed;
            ToggleImageSource = "/Inverter.UI;component/Image/14.png";
        }
        else
        {
            SecondBarVisibility = Visibility.Visible;
            ToggleImageSource = "/Inverter.UI;component/Image/13.png";
        }
    }

    /// <summary>
    /// Home actions toggle workspace pages, and each one is selected while its page key is open;
    /// the control panel passes CommunicationType as its page argument.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildHomeActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreatePageToggleAction("Home", UiLanguageService.Instance.Translate("Ui.TopMenu.Home.FunctionCode|功能码"), "/Inverter.UI;component/Image/1.png", "ParamConfig"),
            CreatePageToggleAction("Home", UiLanguageService.Instance.Translate("Ui.TopMenu.Home.Oscilloscope|示波器"), "/Inverter.UI;component/Image/2.png", "OscillogramConfig"),
            CreatePageToggleAction("Home", UiLanguageService.Instance.Translate("Ui.TopMenu.Home.CurveAcquisition|曲线采集"), "/Inverter.UI;component/Image/2.png", "CurveAcquisitionConfig"),
            CreatePageToggleAction("Home", UiLanguageService.Instance.Translate("Ui.TopMenu.Home.ControlPanel|控制面板"), "/Inverter.UI;component/Image/3.png", "ControlPanel", null, "CommunicationType"),
            CreatePageToggleAction("Home", UiLanguageService.Instance.Translate("Ui.TopMenu.Home.SystemSettings|系统设置"), "/Inverter.UI;component/Image/4.png", "SystemSettings")
        };
    }

    /// <summary>
    /// Full project action set; the first entry is the recent-projects drop-down, which
    /// RefreshRecentProjectActions finds by its clear-records command.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildProjectActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreateRecentProjectAction(),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.New|新建"), "/Inverter.UI;component/Image/16.png", NewProject),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.Open|打开"), "/Inverter.UI;component/Image/17.png", OpenProject),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.SaveAs|另存为"), "/Inverter.UI;component/Image/18.png", SaveProjectAs),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.SaveAsRefresh|另存为(刷新参数)"), "/Inverter.UI;component/Image/19.png", SaveProjectAsWithRefresh),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.Close|关闭"), "/Inverter.UI;component/Image/20.png", CloseProject),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.ResetLayout|恢复默认布局"), "/Inverter.UI;component/Image/21.png", RestoreDefaultLayout)
        };
    }

    /// <summary>
    /// Reduced set for navigation mode: recent, new and open only.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildProjectNavigationActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreateRecentProjectAction(),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.New|新建"), "/Inverter.UI;component/Image/16.png", NewProject),
            CreateAction("Proj", UiLanguageService.Instance.Translate("Ui.TopMenu.Project.Open|打开"), "/Inverter.UI;component/Image/17.png", OpenProject)
        };
    }

    /// <summary>
    /// Shows the status bar and second bar again and expands the project tree before the workspace
    /// layout reset. Afterwards the tab and the action selection are synced to whatever the
    /// workspace then shows.
    /// </summary>
    private async void RestoreDefaultLayout()
    {
        _showStatusBar();
        SecondBarVisibility = Visibility.Visible;
        ToggleImageSource = "/Inverter.UI;component/Image/13.png";
        _workspace.LeftMenu?.ExpandAllNodes();
        await _workspace.RestoreDefaultLayoutAsync();
        RefreshMenuStateFromWorkspace();
    }

    /// <summary>
    /// Navigation mode skips the close confirmation.
    /// </summary>
    private async void NewProject()
    {
        await NewProjectCoreAsync(showCloseConfirmation: !_isProjectNavigationMode);
    }

    /// <summary>
    /// Steps run in a fixed order. It confirms, collects a plan with at least one device, releases
    /// communications, and closes the documents and the old project. It then creates the new
    /// project, adds devices, saves, and notifies the host. If adding devices fails, the new
    /// project is closed again. Any exception goes to the status bar and a dialog.
    /// </summary>
    private async Task NewProjectCoreAsync(bool showCloseConfirmation)
    {
        try
        {
            if (showCloseConfirmation &&
                !AppMessageBox.ShowConfirm("确定要关闭当前工程并新建工程吗？\n\n当前在线驱动器会先切换离线并释放串口，当前工程窗口也会关闭。", "新建工程确认", Application.Current?.MainWindow))
            {
                _workspace.StatusMessage = "已取消新建工程";
                return;
            }

            var plan = _workspace.LeftMenu?.ShowNewProjectDialog();
            // A null plan, from a cancelled dialog or a missing LeftMenu, or a plan with no device
            // plans, cancels before anything is disconnected.
            if (plan == null || plan.DevicePlans.Count == 0)
            {
                _workspace.StatusMessage = "已取消新建工程：必须至少添加一台驱动器";
                return;
            }

            // Communications are released before the old project is closed.
            await DisconnectProjectCommunicationsAsync();
            _workspace.CloseAllDocuments();
            _workspace.ApplicationHost.Projects.CloseProject();
            // The tree is reloaded after the close and again after the new project is created, so
            // it reflects each state in turn.
            _workspace.LeftMenu?.ReloadProjectTree();

            _workspace.ApplicationHost.Projects.NewProject(plan.ProjectName, plan.ProjectFilePath);
            _workspace.LeftMenu?.ReloadProjectTree();

            // A missing LeftMenu counts as a failed add, which closes the project that was just
            // created.
            var added = _workspace.LeftMenu != null && await _workspace.LeftMenu.AddDevicePlansAsync(plan.DevicePlans);
            if (!added)
            {
                _workspace.ApplicationHost.Projects.CloseProject();
                _workspace.LeftMenu?.ReloadProjectTree();
                return;
            }

            // Saves to the plan's path and reports the path SaveProject returns; the host is then
            // told a new project was created.
            var savedPath = _workspace.ApplicationHost.Projects.SaveProject(plan.ProjectFilePath);
            _workspace.StatusMessage = "已新建工程：" + savedPath;
            _projectOpened(false);
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "新建工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "新建工程失败");
        }
    }

    /// <summary>
    /// The action is built with a placeholder command because the real command's closure needs the
    /// action instance itself; the real command and the clear-records command are assigned
    /// afterwards. The clear-records command is also the marker RefreshRecentProjectActions uses to
    /// find this action.
    /// </summary>
    private ToolbarActionViewModel CreateRecentProjectAction()
    {
        var action = new ToolbarActionViewModel(
            "Proj",
            UiLanguageService.Instance.Translate("Ui.TopMenu.Project.Recent|最近"),
            "/Inverter.UI;component/Image/15.png",
            new RelayCommand(() => { }),
            null,
            null);

        action.Command = new RelayCommand(() => ToggleRecentProjectList(action));
        action.ClearRecentProjectRecordsCommand = new RelayCommand(() => ClearRecentProjectRecords(action));
        return action;
    }

    /// <summary>
    /// Opening always rebuilds the list first, so files that have disappeared drop out; closing
    /// leaves the list untouched.
    /// </summary>
    private void ToggleRecentProjectList(ToolbarActionViewModel action)
    {
        if (action.IsRecentProjectListOpen)
        {
            action.IsRecentProjectListOpen = false;
            return;
        }

        RefreshRecentProjects(action);
        action.IsRecentProjectListOpen = true;
    }

    /// <summary>
    /// Builds numbered items in display order, each with a command that opens its path through
    /// OpenRecentProjectAsync, then refills the action's own collection in place.
    /// </summary>
    private void RefreshRecentProjects(ToolbarActionViewModel action)
    {
        var recentProjectPaths = BuildRecentProjectDisplayPaths();
        // Numbers start at 1: three displayed paths become items 1, 2 and 3.
        var items = recentProjectPaths
            .Select((path, index) => new RecentProjectItemViewModel(index + 1, path, new AsyncRelayCommand(async () =>
            {
                await OpenRecentProjectAsync(action, path);
            })))
            .ToArray();

        action.RecentProjects.Clear();
        foreach (var item in items)
        {
            action.RecentProjects.Add(item);
        }

        // An empty list only sets a status message; the drop-down still opens.
        if (action.RecentProjects.Count == 0)
        {
            _workspace.StatusMessage = "没有可打开的最近工程";
        }
    }

    /// <summary>
    /// Keeps the order of RecentProjectFilePaths and leaves out missing files, the current project,
    /// and case-insensitive duplicates after full-path normalisation.
    /// </summary>
    private IReadOnlyList<string> BuildRecentProjectDisplayPaths()
    {
        var currentProjectFilePath = _workspace.ApplicationHost.Projects.CurrentProjectFilePath;
        var displayedPaths = new List<string>();
        // Case-insensitive, so C:\A\p.ivp and c:\a\P.ivp count as one entry.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in _workspace.ApplicationHost.Projects.RecentProjectFilePaths)
        {
            AddRecentProjectDisplayPath(path, currentProjectFilePath, displayedPaths, seenPaths);
        }

        return displayedPaths;
    }

    /// <summary>
    /// Lets the host register a callback that refreshes another recent-project list; it runs after
    /// the records are cleared.
    /// </summary>
    public void SetProjectNavigationRecentProjectsRefresh(Action refreshAction)
    {
        _refreshProjectNavigationRecentProjects = refreshAction;
    }

    /// <summary>
    /// Refreshes every recent-projects action on the current tab; tabs without one are unaffected.
    /// </summary>
    public void RefreshRecentProjectActions()
    {
        foreach (var action in CurrentActions.Where(item => item.ClearRecentProjectRecordsCommand != null))
        {
            RefreshRecentProjects(action);
        }
    }

    /// <summary>
    /// Blank or missing paths are skipped, and the rest are made absolute with Path.GetFullPath so
    /// relative and absolute forms of one file compare equal. Example: with current project
    /// D:\P\a.ivp, the entry D:\p\A.ivp is skipped. A second D:\Q\b.ivp is dropped because
    /// seenPaths.Add returns false.
    /// </summary>
    private static void AddRecentProjectDisplayPath(
        string? projectFilePath,
        string? currentProjectFilePath,
        ICollection<string> displayedPaths,
        ISet<string> seenPaths)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath) || !File.Exists(projectFilePath))
        {
            return;
        }

        var normalizedProjectFilePath = Path.GetFullPath(projectFilePath);
        if (!string.IsNullOrWhiteSpace(currentProjectFilePath) &&
            string.Equals(normalizedProjectFilePath, Path.GetFullPath(currentProjectFilePath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (seenPaths.Add(normalizedProjectFilePath))
        {
            displayedPaths.Add(normalizedProjectFilePath);
        }
    }

    /// <summary>
    /// Lists every .ivp file under the default projects directory and its subfolders, newest write
    /// time first; a missing directory gives an empty sequence. ToArray runs the enumeration at
    /// once, so file-system errors surface here rather than when the result is read.
    /// </summary>
    private static IEnumerable<string> EnumerateDefaultProjectFiles()
    {
        var projectsDirectory = InverterProjectStorageService.DefaultProjectsDirectory;
        if (!Directory.Exists(projectsDirectory))
        {
            return [];
        }

        return Directory.EnumerateFiles(projectsDirectory, "*.ivp", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .ToArray();
    }

    /// <summary>
    /// Closes the drop-down first. A file that vanished after the list was built is reported, and
    /// the list is rebuilt without it; errors from opening are caught and reported.
    /// </summary>
    private async Task OpenRecentProjectAsync(ToolbarActionViewModel action, string projectFilePath)
    {
        action.IsRecentProjectListOpen = false;

        if (!File.Exists(projectFilePath))
        {
            _workspace.StatusMessage = "最近工程不存在：" + projectFilePath;
            AppMessageBox.ShowInfo(projectFilePath, "最近工程不存在");
            RefreshRecentProjects(action);
            return;
        }

        try
        {
            await OpenProjectFileAsync(projectFilePath);
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "打开最近工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "打开最近工程失败");
        }
    }

    /// <summary>
    /// After confirmation, only the records are cleared. The local list is emptied and closed
    /// directly instead of rebuilt, and the navigation list is refreshed through its callback when
    /// one is registered.
    /// </summary>
    private void ClearRecentProjectRecords(ToolbarActionViewModel action)
    {
        if (!AppMessageBox.ShowConfirm("是否确认清空全部最近工程记录？\n\n清空后不会删除工程文件，只删除最近打开记录。", "清空记录确认", Application.Current?.MainWindow))
        {
            return;
        }

        _workspace.ApplicationHost.Projects.ClearRecentProjectRecords();
        action.RecentProjects.Clear();
        action.IsRecentProjectListOpen = false;
        _refreshProjectNavigationRecentProjects?.Invoke();
        _workspace.StatusMessage = "最近工程记录已清空";
    }

    /// <summary>
    /// Shows an open dialog for .ivp files in the current project's folder or the default
    /// directory; cancelling only sets a status message. Errors from opening are caught here
    /// because an async void method has no caller to pass them to.
    /// </summary>
    private async void OpenProject()
    {
        var dialog = new OpenFileDialog
        {
            Title = UiLanguageService.Instance.Translate("打开变频工程"),
            Filter = UiLanguageService.Instance.TranslateFileDialogFilter("变频工程 (*.ivp)|*.ivp|所有文件 (*.*)|*.*"),
            InitialDirectory = ResolveInitialProjectDirectory()
        };

        if (dialog.ShowDialog() != true)
        {
            _workspace.StatusMessage = "已取消打开工程";
            return;
        }

        try
        {
            await OpenProjectFileAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "打开工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "打开工程失败");
        }
    }

    public Task NewProjectFromNavigationAsync()
    {
        // Same flow as the New button but without the close confirmation.
        return NewProjectCoreAsync(showCloseConfirmation: false);
    }

    public void OpenProjectFromNavigation()
    {
        // OpenProject is async void, so this returns as soon as the dialog closes and the open
        // reaches its first incomplete await.
        OpenProject();
    }

    /// <summary>
    /// Opens a given path with the same error reporting as the Open button.
    /// </summary>
    public async Task OpenProjectFromNavigationAsync(string projectFilePath)
    {
        try
        {
            await OpenProjectFileAsync(projectFilePath);
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "打开工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "打开工程失败");
        }
    }

    /// <summary>
    /// Catches nothing; each caller reports errors. Communications are released and documents
    /// closed before OpenProject, so if it throws, those steps have already happened. The host is
    /// notified before the tree reload, and the status shows the returned path's file name without
    /// extension.
    /// </summary>
    private async Task OpenProjectFileAsync(string projectFilePath)
    {
        await DisconnectProjectCommunicationsAsync();
        _workspace.CloseAllDocuments();
        var path = _workspace.ApplicationHost.Projects.OpenProject(projectFilePath);
        _projectOpened(true);
        _workspace.LeftMenu?.ReloadProjectTree();
        _workspace.StatusMessage = "已打开工程：" + Path.GetFileNameWithoutExtension(path);
    }

    private void SaveProjectAs()
    {
        // Starts the save-as flow without awaiting it.
        SaveProjectAsCore(refreshOnlineParametersBeforeSave: false);
    }

    private async void SaveProjectAsWithRefresh()
    {
        await SaveProjectAsCoreAsync(refreshOnlineParametersBeforeSave: true);
    }

    /// <summary>
    /// Proposes the current project's file name, or the file name of a generated default path when
    /// none is set. With a refresh requested, it refreshes online drive parameters after the dialog
    /// and abandons the save if LeftMenu is missing or the refresh fails.
    /// </summary>
    private async Task SaveProjectAsCoreAsync(bool refreshOnlineParametersBeforeSave)
    {
        var projectService = _workspace.ApplicationHost.Projects;
        var currentFileName = string.IsNullOrWhiteSpace(projectService.CurrentProjectFilePath)
            ? Path.GetFileName(InverterProjectStorageService.CreateDefaultProjectFilePath())
            : Path.GetFileName(projectService.CurrentProjectFilePath);

        var dialog = new SaveFileDialog
        {
            Title = UiLanguageService.Instance.Translate("保存变频工程"),
            Filter = UiLanguageService.Instance.TranslateFileDialogFilter("变频工程 (*.ivp)|*.ivp|所有文件 (*.*)|*.*"),
            InitialDirectory = ResolveSaveAsProjectDirectory(),
            FileName = currentFileName,
            AddExtension = true,
            DefaultExt = ".ivp"
        };

        if (dialog.ShowDialog() != true)
        {
            // Cancelling the dialog stops before any refresh or write.
            _workspace.StatusMessage = "已取消保存工程";
            return;
        }

        try
        {
            if (refreshOnlineParametersBeforeSave)
            {
                if (_workspace.LeftMenu == null)
                {
                    _workspace.StatusMessage = "刷新参数失败：工程窗口未初始化。";
                    AppMessageBox.ShowInfo(_workspace.StatusMessage, "保存工程失败");
                    return;
                }

                var refreshResult = await _workspace.LeftMenu.RefreshOnlineSessionsBeforeProjectSaveAsync();
                if (!refreshResult.Success)
                {
                    // Uses the refresh's own error message when it has one, else a fixed fallback.
                    _workspace.StatusMessage = refreshResult.ErrorMessage ?? "刷新在线驱动器参数失败，已取消保存工程。";
                    AppMessageBox.ShowInfo(_workspace.StatusMessage, "保存工程失败");
                    return;
                }
            }

            // SaveProject returns the path it wrote, which is what the status message shows.
            var savedPath = projectService.SaveProject(dialog.FileName);
            _workspace.StatusMessage = refreshOnlineParametersBeforeSave
                ? "已刷新在线驱动器参数并保存工程：" + savedPath
                : "已保存工程：" + savedPath;
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "保存工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "保存工程失败");
        }
    }

    private void SaveProjectAsCore(bool refreshOnlineParametersBeforeSave)
    {
        // The returned task is discarded; errors raised after the dialog are caught inside the
        // core.
        _ = SaveProjectAsCoreAsync(refreshOnlineParametersBeforeSave);
    }

    /// <summary>
    /// After confirmation it shows a progress message, releases communications, closes documents
    /// and the project, reloads the tree, and only then calls the host's close callback.
    /// </summary>
    private async void CloseProject()
    {
        if (!AppMessageBox.ShowConfirm("是否确定关闭当前工程？\n\n关闭后，当前在线驱动器会切换为离线，并释放串口等通讯资源。", "关闭工程确认", Application.Current?.MainWindow))
        {
            _workspace.StatusMessage = "已取消关闭工程";
            return;
        }

        try
        {
            _workspace.StatusMessage = "正在断开在线驱动器并释放通讯资源...";
            await DisconnectProjectCommunicationsAsync();
            _workspace.CloseAllDocuments();
            _workspace.ApplicationHost.Projects.CloseProject();
            _workspace.LeftMenu?.ReloadProjectTree();
            _workspace.StatusMessage = "已关闭当前工程，在线驱动器已离线，通讯资源已释放";
            _projectClosed();
        }
        catch (Exception ex)
        {
            _workspace.StatusMessage = "关闭工程失败：" + ex.Message;
            AppMessageBox.ShowInfo(ex.Message, "关闭工程失败");
        }
    }

    private async Task DisconnectProjectCommunicationsAsync()
    {
        // Without a LeftMenu there is nothing to release and the call completes at once.
        if (_workspace.LeftMenu == null)
        {
            return;
        }

        await _workspace.LeftMenu.DisconnectAllCommunicationsForProjectSwitchAsync();
    }

    /// <summary>
    /// Uses the current project's folder, else the default projects directory, and creates it so
    /// the dialog can open there. A null or blank result from GetDirectoryName, such as for a bare
    /// file name, falls back to the default.
    /// </summary>
    private string ResolveInitialProjectDirectory()
    {
        var currentProjectFilePath = _workspace.ApplicationHost.Projects.CurrentProjectFilePath;
        var directory = !string.IsNullOrWhiteSpace(currentProjectFilePath)
            ? Path.GetDirectoryName(currentProjectFilePath)
            : InverterProjectStorageService.DefaultProjectsDirectory;

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
            return directory;
        }

        Directory.CreateDirectory(InverterProjectStorageService.DefaultProjectsDirectory);
        return InverterProjectStorageService.DefaultProjectsDirectory;
    }

    private string ResolveSaveAsProjectDirectory()
    {
        // “另存为”应打开上一级目录，而不是当前工程文件夹本身。
        var currentProjectFilePath = _workspace.ApplicationHost.Projects.CurrentProjectFilePath;
        if (!string.IsNullOrWhiteSpace(currentProjectFilePath))
        {
            var currentDirectory = Path.GetDirectoryName(currentProjectFilePath);
            // Example: for D:\Projects\Pump\Pump.ivp the dialog opens in D:\Projects; a project
            // folder at a drive root has no parent, so the default directory is used.
            var parentDirectory = string.IsNullOrWhiteSpace(currentDirectory)
                ? null
                : Directory.GetParent(currentDirectory)?.FullName;

            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
                return parentDirectory;
            }
        }

        Directory.CreateDirectory(InverterProjectStorageService.DefaultProjectsDirectory);
        return InverterProjectStorageService.DefaultProjectsDirectory;
    }

    /// <summary>
    /// The add, delete, burn, connect and disconnect actions each delegate to LeftMenu after a null
    /// check; the communication log window needs no LeftMenu.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildToolActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreateAction("Tool", UiLanguageService.Instance.Translate("Ui.TopMenu.Tool.Add|添加"), "/Inverter.UI;component/Image/22.png", OpenAddDeviceDialog),
            CreateAction("Tool", UiLanguageService.Instance.Translate("Ui.TopMenu.Tool.Delete|删除"), "/Inverter.UI;component/Image/23.png", OpenDeleteDeviceDialog),
            CreateAction("Tool", UiLanguageService.Instance.Translate("Ui.TopMenu.Tool.ConnectAll|连接所有"), "/Inverter.UI;component/Image/24.png", ConnectAllDevices),
            CreateAction("Tool", UiLanguageService.Instance.Translate("Ui.TopMenu.Tool.DisconnectAll|断开所有"), "/Inverter.UI;component/Image/25.png", DisconnectAllDevices),
            CreateAction("Tool", UiLanguageService.Instance.Translate("本地烧录工具"), "/Inverter.UI;component/Image/LocalBurning.png", OpenLocalBurnTool),
            CreateAction("Tool", UiLanguageService.Instance.Translate("Ui.TopMenu.Tool.CommunicationLog|通讯日志"), "/Inverter.UI;component/Image/debug.png", ShowCommunicationLogWindow)
        };
    }

    /// <summary>
    /// The project tree and status bar entries use predicates for their selection; status
    /// parameters is a page toggle opened in the right region.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildViewActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreateStateToggleAction(
                topTabKey: "View",
                text: UiLanguageService.Instance.Translate("Ui.TopMenu.View.ProjectTree|工程窗口"),
                iconSource: "/Inverter.UI;component/Image/30.png",
                isSelectedEvaluator: () => _workspace.IsLeftPaneVisible,
                execute: _workspace.ToggleLeftPane),
            CreatePageToggleAction("View", UiLanguageService.Instance.Translate("Ui.TopMenu.View.StatusParameters|状态参数"), "/Inverter.UI;component/Image/31.png", "StatusParam", DockDocumentRegion.Right),
            CreateStateToggleAction("View", UiLanguageService.Instance.Translate("Ui.TopMenu.View.StatusBar|状态栏"), "/Inverter.UI;component/Image/32.png", _isStatusBarVisible, _toggleStatusBar)
        };
    }

    /// <summary>
    /// Help tab: three drop-downs followed by the modal about dialog.
    /// </summary>
    private ObservableCollection<ToolbarActionViewModel> BuildHelpActions()
    {
        return new ObservableCollection<ToolbarActionViewModel>
        {
            CreateHelpDropDownAction(),
            CreateLanguageDropDownAction(),
            CreateStartupDropDownAction(),
            CreateAction("Help", UiLanguageService.Instance.Translate("Ui.TopMenu.Help.About|关于"), "/Inverter.UI;component/Image/37.png", ShowAboutDialog)
        };
    }

    private ToolbarActionViewModel CreateHelpDropDownAction()
    {
        var action = new ToolbarActionViewModel(
            "Help",
            UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Help|帮助"),
            "/Inverter.UI;component/Image/33.png",
            new RelayCommand(() => { }),
            null,
            null);

        // Replaces the placeholder command with one whose closure captures this action.
        action.Command = new RelayCommand(() => ToggleHelpDropDown(action));
        return action;
    }

    /// <summary>
    /// Rebuilds the entries on each opening so their names follow the current language: four series
    /// entries first and the software manual last, none checked.
    /// </summary>
    private void ToggleHelpDropDown(ToolbarActionViewModel action)
    {
        if (action.IsDropDownOpen)
        {
            action.IsDropDownOpen = false;
            return;
        }

        action.DropDownItems.Clear();
        foreach (var series in new[] { "VH1", "VH5", "VH6", "VHL" })
        {
            action.DropDownItems.Add(new ToolbarDropDownItemViewModel(
                GetHelpSeriesDisplayName(series),
                false,
                new RelayCommand(() => OpenHelpManual(action, series))));
        }

        action.DropDownItems.Add(new ToolbarDropDownItemViewModel(
            GetSoftwareManualDisplayName(),
            false,
            new RelayCommand(() => OpenSoftwareManual(action))));

        action.IsDropDownOpen = true;
    }

    private static string GetHelpSeriesDisplayName(string series)
    {
        return UiLanguageService.Instance.CurrentLanguage == UiLanguage.English
            ? $"{series} Series"
            : $"{series} 系列";
    }

    private static string GetSoftwareManualDisplayName()
    {
        return UiLanguageService.Instance.CurrentLanguage == UiLanguage.English
            ? "Software User Manual"
            : "软件使用手册";
    }

    /// <summary>
    /// Looks for the language-specific PDF in the Help folder under AppContext.BaseDirectory. If it
    /// is missing, a message in the current language is shown; otherwise the file opens in its
    /// associated program.
    /// </summary>
    private void OpenSoftwareManual(ToolbarActionViewModel action)
    {
        action.IsDropDownOpen = false;

        var language = UiLanguageService.Instance.CurrentLanguage == UiLanguage.English ? "EN" : "CN";
        var manualName = language == "EN" ? "DriveShop_EN.pdf" : "DriveShop_CN.pdf";
        var manualPath = Path.Combine(AppContext.BaseDirectory, "Help", manualName);
        if (!File.Exists(manualPath))
        {
            var message = UiLanguageService.Instance.CurrentLanguage == UiLanguage.English
                ? "The software user manual was not found. Please reinstall the software."
                : "未找到软件使用手册，请重新安装软件。";
            var caption = UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Help|帮助");
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // UseShellExecute lets the shell open a document rather than start it as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = manualPath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Example: series VH5 in English resolves to Help\VH5_EN.pdf under AppContext.BaseDirectory;
    /// every non-English language uses CN.
    /// </summary>
    private void OpenHelpManual(ToolbarActionViewModel action, string series)
    {
        action.IsDropDownOpen = false;

        var language = UiLanguageService.Instance.CurrentLanguage == UiLanguage.English ? "EN" : "CN";
        var manualPath = Path.Combine(AppContext.BaseDirectory, "Help", series + "_" + language + ".pdf");
        if (!File.Exists(manualPath))
        {
            var message = UiLanguageService.Instance.CurrentLanguage == UiLanguage.English
                ? "The " + series + " user manual was not found. Please reinstall the software."
                : "未找到 " + series + " 系列帮助文档，请重新安装软件。";
            var caption = UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Help|帮助");
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = manualPath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Modal and owned by the main window when one exists.
    /// </summary>
    private static void ShowAboutDialog()
    {
        var dialog = new AboutDialog
        {
            Owner = Application.Current?.MainWindow
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// Modeless, so the log can be watched while the drive is worked with.
    /// </summary>
    private static void ShowCommunicationLogWindow()
    {
        new View.Diagnostics.CommunicationLogWindow { Owner = Application.Current?.MainWindow }.Show();
    }

    /// <summary>
    /// Same placeholder-then-replace pattern as the other drop-down actions.
    /// </summary>
    private ToolbarActionViewModel CreateLanguageDropDownAction()
    {
        var action = new ToolbarActionViewModel(
            "Help",
            UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Language|语言"),
            "/Inverter.UI;component/Image/34.png",
            new RelayCommand(() => { }),
            null,
            null);

        action.Command = new RelayCommand(() => ToggleLanguageDropDown(action));
        return action;
    }

    private ToolbarActionViewModel CreateStartupDropDownAction()
    {
        var action = new ToolbarActionViewModel(
            "Help",
            UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Start|启动"),
            "/Inverter.UI;component/Image/35.png",
            new RelayCommand(() => { }),
            null,
            null);

        action.Command = new RelayCommand(() => ToggleStartupDropDown(action));
        return action;
    }

    /// <summary>
    /// The single entry's checked state is read from the stored setting each time the drop-down
    /// opens.
    /// </summary>
    private void ToggleStartupDropDown(ToolbarActionViewModel action)
    {
        if (action.IsDropDownOpen)
        {
            action.IsDropDownOpen = false;
            return;
        }

        action.DropDownItems.Clear();
        action.DropDownItems.Add(new ToolbarDropDownItemViewModel(
            UiLanguageService.Instance.Translate("启动软件时提示工程向导"),
            Services.Settings.StartupPageSettingsService.LoadShowProjectNavigationOnStartup(),
            new RelayCommand(() => ToggleProjectNavigationOnStartup(action))));
        action.IsDropDownOpen = true;
    }

    /// <summary>
    /// Inverts the stored value rather than the displayed check and saves it. The new value is then
    /// pushed to every open SystemSettings document that differs, so both views agree.
    /// </summary>
    private void ToggleProjectNavigationOnStartup(ToolbarActionViewModel action)
    {
        var enabled = !Services.Settings.StartupPageSettingsService.LoadShowProjectNavigationOnStartup();
        Services.Settings.StartupPageSettingsService.SaveShowProjectNavigationOnStartup(enabled);
        foreach (var document in _workspace.CenterDocuments.Concat(_workspace.RightDocuments).OfType<SystemSettingsViewModel>())
        {
            if (document.ShowProjectNavigationOnStartup != enabled)
            {
                document.ShowProjectNavigationOnStartup = enabled;
            }
        }

        action.IsDropDownOpen = false;
        _workspace.StatusMessage = enabled
            ? "已启用启动软件时提示工程向导"
            : "已关闭启动软件时提示工程向导";
    }

    /// <summary>
    /// Lists Chinese then English and checks the entry matching the current language.
    /// </summary>
    private void ToggleLanguageDropDown(ToolbarActionViewModel action)
    {
        if (action.IsDropDownOpen)
        {
            action.IsDropDownOpen = false;
            return;
        }

        action.DropDownItems.Clear();
        foreach (var language in new[] { UiLanguage.Chinese, UiLanguage.English })
        {
            var text = language == UiLanguage.English
                ? UiLanguageService.Instance.Translate("Ui.TopMenu.Help.English|英文")
                : UiLanguageService.Instance.Translate("Ui.TopMenu.Help.Chinese|中文");

            action.DropDownItems.Add(new ToolbarDropDownItemViewModel(
                text,
                UiLanguageService.Instance.CurrentLanguage == language,
                new RelayCommand(() => SelectLanguageFromDropDown(action, language))));
        }

        action.IsDropDownOpen = true;
    }

    private void SelectLanguageFromDropDown(ToolbarActionViewModel action, UiLanguage language)
    {
        action.IsDropDownOpen = false;
        ChangeUiLanguage(language);
    }

    /// <summary>
    /// Switches the language first, then sets a status message matching the chosen language.
    /// </summary>
    private void ChangeUiLanguage(UiLanguage language)
    {
        UiLanguageService.Instance.SetLanguage(language);
        _workspace.StatusMessage = UiLanguageService.Instance.Translate(
            language == UiLanguage.English
                ? "Ui.Language.SwitchEnglish|界面语言已切换为英文。"
                : "Ui.Language.SwitchChinese|界面语言已切换为中文。");
    }

    /// <summary>
    /// The add, delete and burn-tool commands only report a status message when no project tree is
    /// attached.
    /// </summary>
    private void OpenAddDeviceDialog()
    {
        if (_workspace.LeftMenu == null)
        {
            _workspace.StatusMessage = "当前未接入工程树，无法添加设备。";
            return;
        }

        _workspace.LeftMenu.ShowAddDeviceDialog();
    }

    private void OpenDeleteDeviceDialog()
    {
        if (_workspace.LeftMenu == null)
        {
            _workspace.StatusMessage = "当前未接入工程树，无法删除设备。";
            return;
        }

        _workspace.LeftMenu.ShowDeleteDeviceDialog();
    }

    private void OpenLocalBurnTool()
    {
        if (_workspace.LeftMenu == null)
        {
            _workspace.StatusMessage = "当前未接入工程树，无法打开本地烧录工具。";
            return;
        }

        _workspace.LeftMenu.OpenLocalBurnTool();
    }

    /// <summary>
    /// Awaited inside async void, so exceptions from the LeftMenu call have no caller to reach.
    /// </summary>
    private async void ConnectAllDevices()
    {
        if (_workspace.LeftMenu == null)
        {
            _workspace.StatusMessage = "当前未接入工程树，无法连接所有设备。";
            return;
        }

        await _workspace.LeftMenu.ConnectAllDevicesFromToolbarAsync();
    }

    private async void DisconnectAllDevices()
    {
        if (_workspace.LeftMenu == null)
        {
            _workspace.StatusMessage = "当前未接入工程树，无法断开所有设备。";
            return;
        }

        await _workspace.LeftMenu.DisconnectAllDevicesFromToolbarAsync();
    }

    /// <summary>
    /// The page key stored on the action makes EvaluateIsSelected follow the workspace's
    /// open-document state. After toggling, the selection is refreshed without a tab switch, so a
    /// page button never moves the ribbon to another tab.
    /// </summary>
    private ToolbarActionViewModel CreatePageToggleAction(string topTabKey, string text, string iconSource, string pageKey, DockDocumentRegion? preferredRegion = null, string? pageArgument = null)
    {
        return new ToolbarActionViewModel(topTabKey, text, iconSource, new RelayCommand(() =>
        {
            _workspace.ToggleDocument(
                pageKey,
                preferredRegion: preferredRegion,
                pageArgument: pageArgument);
            RefreshMenuStateFromWorkspace(syncTabToActiveDocument: false);
        }), pageKey, preferredRegion);
    }

    /// <summary>
    /// No page key is passed, so selection comes from isSelectedEvaluator, which is read again
    /// right after execute runs.
    /// </summary>
    private ToolbarActionViewModel CreateStateToggleAction(string topTabKey, string text, string iconSource, Func<bool> isSelectedEvaluator, Action execute)
    {
        return new ToolbarActionViewModel(topTabKey, text, iconSource, new RelayCommand(() =>
        {
            execute();
            RefreshCurrentActionSelection();
        }), null, null, isSelectedEvaluator);
    }

    /// <summary>
    /// Wraps execute in a command that runs it and returns.
    /// </summary>
    private ToolbarActionViewModel CreateAction(string topTabKey, string text, string iconSource, Action? execute = null)
    {
        return new ToolbarActionViewModel(topTabKey, text, iconSource, new RelayCommand(() =>
        {
            if (execute != null)
            {
                execute();
                return;
            }

            _workspace.StatusMessage = text + " 功能待接入";
        }));
    }

    /// <summary>
    /// Adding or removing documents changes which pages are open, so the selection is refreshed,
    /// but the tab is kept.
    /// </summary>
    private void WorkspaceDocuments_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshMenuStateFromWorkspace(syncTabToActiveDocument: false);
    }

    /// <summary>
    /// An active-document change syncs the tab unless it came from closing a document, so closing a
    /// page does not move the ribbon to another tab. A left-pane visibility change only refreshes
    /// the selection, which drives the project tree button.
    /// </summary>
    private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CenterDockViewModel.ActiveDocument))
        {
            RefreshMenuStateFromWorkspace(!_workspace.IsActiveDocumentChangeFromClose);
            return;
        }

        if (e.PropertyName == nameof(CenterDockViewModel.IsLeftPaneVisible))
        {
            RefreshCurrentActionSelection();
        }
    }

    /// <summary>
    /// When syncing and the active document maps to a different tab, it switches tabs and returns,
    /// because SwitchTabCore already refreshes the selection. The same tab only shows the second
    /// bar again, and unmapped documents leave the tab as it is.
    /// </summary>
    private void RefreshMenuStateFromWorkspace(bool syncTabToActiveDocument = true)
    {
        if (syncTabToActiveDocument && TryResolveTabName(_workspace.ActiveDocument, out var tabName))
        {
            if (!string.Equals(CurrentTabName, tabName, StringComparison.Ordinal))
            {
                SwitchTabCore(tabName);
                return;
            }

            SecondBarVisibility = Visibility.Visible;
            ToggleImageSource = "/Inverter.UI;component/Image/13.png";
        }

        RefreshCurrentActionSelection();
    }

    private void RefreshCurrentActionSelection()
    {
        foreach (var action in CurrentActions)
        {
            action.IsSelected = EvaluateIsSelected(action);
        }
    }

    /// <summary>
    /// Same mapping as SwitchTabCore but keeps tab backgrounds and bar visibility; the two switch
    /// expressions must stay in step.
    /// </summary>
    private void RebuildCurrentActions()
    {
        CurrentActions = CurrentTabName switch
        {
            "Home" => BuildHomeActions(),
            "Proj" when _isProjectNavigationMode => BuildProjectNavigationActions(),
            "Proj" => BuildProjectActions(),
            "Tool" => BuildToolActions(),
            "View" => BuildViewActions(),
            "Help" => BuildHelpActions(),
            _ => new ObservableCollection<ToolbarActionViewModel>()
        };
        RefreshCurrentActionSelection();
    }

    /// <summary>
    /// An action with a page key is selected while that page is open; otherwise its evaluator
    /// decides, and a missing evaluator means not selected.
    /// </summary>
    private bool EvaluateIsSelected(ToolbarActionViewModel action)
    {
        if (!string.IsNullOrWhiteSpace(action.PageKey))
        {
            return _workspace.IsDocumentOpen(action.PageKey);
        }

        return action.IsSelectedEvaluator?.Invoke() == true;
    }

    /// <summary>
    /// Example: an active StatusParamViewModel maps to View and a ParamConfigViewModel to Home;
    /// null or any other document type returns false.
    /// </summary>
    private static bool TryResolveTabName(DockDocumentViewModel? document, out string tabName)
    {
        if (document is ControlPanelViewModel or ParamConfigViewModel or CurveAcquisitionConfigViewModel or OscillogramConfigViewModel)
        {
            tabName = "Home";
            return true;
        }

        if (document is StatusParamViewModel)
        {
            tabName = "View";
            return true;
        }

        tabName = string.Empty;
        return false;
    }

    public override void Dispose()
    {
        // Mirrors every subscription made in the constructor and by
        // RefreshRunControlSessionSubscription.
        _workspace.PropertyChanged -= Workspace_PropertyChanged;
        _workspace.CenterDocuments.CollectionChanged -= WorkspaceDocuments_CollectionChanged;
        _workspace.RightDocuments.CollectionChanged -= WorkspaceDocuments_CollectionChanged;
        _workspace.ApplicationHost.Sessions.SessionsChanged -= Sessions_SessionsChanged;
        _workspace.ApplicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;
        if (_runControlSession != null)
        {
            _runControlSession.SessionUpdated -= RunControlSession_SessionUpdated;
            _runControlSession = null;
        }
        base.Dispose();
    }

    /// <summary>
    /// The current session may have changed, so the subscription is moved and the computed
    /// run-button state is re-raised.
    /// </summary>
    private void Sessions_SessionsChanged(object? sender, EventArgs e)
    {
        RefreshRunControlSessionSubscription();
        OnPropertyChanged(nameof(CanUseRunControlButtons));
    }

    private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
    {
        RefreshRunControlSessionSubscription();
        OnPropertyChanged(nameof(CanUseRunControlButtons));
    }

    /// <summary>
    /// A session update can change IsOnline, so the computed run-button state is re-raised.
    /// </summary>
    private void RunControlSession_SessionUpdated(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUseRunControlButtons));
    }

    /// <summary>
    /// Moves the SessionUpdated subscription to the current session and does nothing when it is the
    /// same instance, so the handler is never attached twice to one session. A null current session
    /// leaves nothing subscribed.
    /// </summary>
    private void RefreshRunControlSessionSubscription()
    {
        var session = _workspace.ApplicationHost.Sessions.CurrentSession;
        if (ReferenceEquals(_runControlSession, session))
        {
            return;
        }

        if (_runControlSession != null)
        {
            _runControlSession.SessionUpdated -= RunControlSession_SessionUpdated;
        }

        _runControlSession = session;
        if (_runControlSession != null)
        {
            _runControlSession.SessionUpdated += RunControlSession_SessionUpdated;
        }
    }
}
