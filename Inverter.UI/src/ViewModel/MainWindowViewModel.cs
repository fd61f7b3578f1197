/*
 * Builds the main window's view-model graph and drives the status bar from the current device
 * session. The constructor creates the online-state, status and alarm monitors, the fault recorder
 * and the pause and run-control coordinators. It passes them into the dock page registry, attaches
 * them to the host's session manager, then builds the workspace, left menu and top menu, handing
 * the top menu callbacks back into this class. The window starts in project-navigation mode:
 * HandleProjectOpened switches to the workspace and ShowProjectNavigation switches back. Session
 * changes, session updates and alarm snapshots all end in RefreshStatusBarSessionInfo, marshalled
 * onto the UI dispatcher when needed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Factories;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.ViewModel.ProjectNavigation;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 主窗口总入口，也是一级页面的统一调度器。
    /// 除业务页面和业务 Dock 外，菜单命令触发的工程打开、页面创建等交互仍优先落在 MVVM ViewModel 中。
    /// 顶部菜单、左侧菜单、主工作区都会经过这里协调。
    /// </summary>
    public sealed partial class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Built from the alarm monitor's Pause, WaitUntilIdleAsync and Resume methods, passed in
        /// as delegates, and disposed in Dispose.
        /// </summary>
        private readonly RunControlCoordinatorService _runControlCoordinatorService;
        private readonly OnlineStateBackgroundService _onlineStateMonitorService;
        private readonly AlarmMonitorBackgroundService _alarmMonitorService;
        private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;
        private readonly DispatcherTimer _windowClockTimer;
        /// <summary>
        /// The one session whose SessionUpdated event this class is subscribed to; null means the
        /// status bar shows the no-device texts.
        /// </summary>
        private IDeviceSession? _statusSession;
        /// <summary>
        /// The user's own status bar switch; StatusBarVisibility also hides the bar in navigation
        /// mode, so the switch survives a trip through navigation.
        /// </summary>
        [ObservableProperty]
        private bool _isStatusBarVisible = true;

        /// <summary>
        /// Starts true; the constructor also puts the top menu into navigation mode and hides the
        /// left pane, so all three agree at startup.
        /// </summary>
        [ObservableProperty]
        private bool _isProjectNavigationMode = true;

        /// <summary>
        /// These initial texts match the null-session branch of RefreshStatusBarSessionInfo, so the
        /// bar reads the same before and after the first refresh.
        /// </summary>
        [ObservableProperty]
        private string _currentDeviceStatusText = F("Ui.Status.DeviceSummary|设备：{0}（{1}）", T("Ui.Status.None|无"), T("Ui.Common.Offline|离线"));

        [ObservableProperty]
        private string _currentProtocolStatusText = F("Ui.Status.ProtocolSummary|通讯：{0}", T("Ui.Status.None|无"));

        /// <summary>
        /// Despite its name, this holds the alarm summary line, filled with the alarm text or the
        /// no-device text.
        /// </summary>
        [ObservableProperty]
        private string _currentConnectionStatusText = F("Ui.Status.AlarmSummary|当前报警：{0}", T("Ui.FaultRecord.Alarm.NoDevice|无设备"));

        [ObservableProperty]
        private string _currentDeviceNameText = T("Ui.Status.None|无");

        [ObservableProperty]
        private string _currentDeviceOnlineStateText = T("Ui.Common.Offline|离线");

        /// <summary>
        /// Red when there is no session or the session is not online; the system control-text brush
        /// when online.
        /// </summary>
        [ObservableProperty]
        private Brush _currentDeviceOnlineStateBrush = Brushes.Red;

        /// <summary>
        /// Empty unless the current alarm snapshot reports an alarm.
        /// </summary>
        [ObservableProperty]
        private string _currentAlarmDetailText = string.Empty;

        /// <summary>
        /// 状态栏当前报警文本是否需要展示。
        /// 只有当前设备在线并且存在报警码时才显示。
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentAlarmVisibility))]
        private bool _hasCurrentAlarm;

        [ObservableProperty]
        private string _currentWorkspaceStatusText = string.Empty;

        [ObservableProperty]
        private string _currentWindowTimeText = string.Empty;

        /// <summary>
        /// The initial value is overwritten from setup.ini by RefreshVersionText in the
        /// constructor, and each change re-raises AppTitleText.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AppTitleText))]
        private string _currentVersionText = "V1.0.1";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AppTitleText))]
        private string _currentVersionDateText = "2026.07.17";

        [ObservableProperty]
        private ProjectNavigationViewModel? _projectNavigation;

        /// <summary>
        /// Set only by CreateInstance, since the constructor is private.
        /// </summary>
        public static MainWindowViewModel? Instance { get; private set; }

        public InverterApplicationHost ApplicationHost { get; }

        public FaultHistoryRecorderService FaultHistoryRecorder { get; }

        /// <summary>
        /// Recomputed on read; the NotifyPropertyChangedFor attributes on the version and date
        /// fields make bindings re-read it.
        /// </summary>
        public string AppTitleText => "PELTARO VFD DriveShop " + CurrentVersionText + " " + CurrentVersionDateText;

        public TopMenuViewModel TopMenu { get; }

        public CenterDockViewModel Workspace { get; }

        public LeftMenuViewModel LeftMenu { get; }

        /// <summary>
        /// Construction order matters: the services must exist before the dock registry, the
        /// workspace before the left menu, and the top menu before the ProjectNavigationViewModel
        /// that takes it. Event subscriptions come last, followed by the first status refresh.
        /// </summary>
        private MainWindowViewModel(InverterApplicationHost applicationHost)
        {
            ApplicationHost = applicationHost;
            _onlineStateMonitorService = new OnlineStateBackgroundService();
            // A local because it is only handed to the dock registry and the pause coordinator; it
            // is built on top of the online-state monitor.
            var statusMonitorService = new StatusMonitorBackgroundService(_onlineStateMonitorService);
            _alarmMonitorService = new AlarmMonitorBackgroundService();
            FaultHistoryRecorder = new FaultHistoryRecorderService();
            // The alarm monitor gets the shared recorder here; the same instance is exposed as
            // FaultHistoryRecorder and given to the dock registry.
            _alarmMonitorService.FaultHistoryRecorder = FaultHistoryRecorder;
            _monitoringPauseCoordinatorService = new MonitoringPauseCoordinatorService(
                statusMonitorService,
                _onlineStateMonitorService,
                _alarmMonitorService);
            _runControlCoordinatorService = new RunControlCoordinatorService(
                _alarmMonitorService.Pause,
                _alarmMonitorService.WaitUntilIdleAsync,
                _alarmMonitorService.Resume);

            var dockPageRegistry = DockPageRegistry.CreateDefault(
                applicationHost,
                statusMonitorService,
                _onlineStateMonitorService,
                _alarmMonitorService,
                _monitoringPauseCoordinatorService,
                _runControlCoordinatorService,
                FaultHistoryRecorder);

            var treeFactory = new InverterProjectTreeFactory();
            // The online-state monitor, the alarm monitor and the fault recorder all attach to the
            // same host session manager that drives CurrentSessionChanged below.
            _onlineStateMonitorService.AttachSessionManager(ApplicationHost.Sessions);
            _alarmMonitorService.AttachSessionManager(ApplicationHost.Sessions);
            FaultHistoryRecorder.AttachSessionManager(ApplicationHost.Sessions);

            Workspace = new CenterDockViewModel(applicationHost, dockPageRegistry);
            LeftMenu = new LeftMenuViewModel(applicationHost, Workspace, treeFactory, _monitoringPauseCoordinatorService);
            // This back-reference can only be set after both view models exist, because LeftMenu
            // itself takes Workspace.
            Workspace.LeftMenu = LeftMenu;
            // The callbacks let the top menu toggle or force-show the status bar, read its state,
            // report an opened project and return to navigation mode without holding a reference
            // to this class.
            TopMenu = new TopMenuViewModel(
                Workspace,
                _runControlCoordinatorService,
                ToggleStatusBar,
                ShowStatusBar,
                () => IsStatusBarVisible,
                HandleProjectOpened,
                ShowProjectNavigation);
            ProjectNavigation = new ProjectNavigationViewModel(ApplicationHost, TopMenu);
            TopMenu.SetProjectNavigationMode(true);
            Workspace.HideLeftPane();
            // Background priority keeps clock updates below input and rendering work; the
            // one-second interval matches the seconds shown in the time format.
            _windowClockTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _windowClockTimer.Tick += WindowClockTimer_Tick;
            // Filled once now so the clock is not empty during the first second before the timer
            // first ticks.
            RefreshWindowClockText();
            RefreshVersionText();
            _windowClockTimer.Start();
            // Registered before the event subscriptions, so these same instances are already in
            // the manager when the first change notifications fire.
            RegisterCompatibilityViewModels();
            ApplicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
            _alarmMonitorService.SnapshotChanged += AlarmMonitorService_SnapshotChanged;
            Workspace.PropertyChanged += Workspace_PropertyChanged;
            RefreshWorkspaceStatusText();
            // Picks up a session that was already current before the CurrentSessionChanged
            // subscription existed.
            RefreshStatusSession(ApplicationHost.Sessions.CurrentSession);
        }

        /// <summary>
        /// 项目目录界面显示状态
        /// </summary>
        public Visibility ProjectNavigationVisibility => IsProjectNavigationMode
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// 工作区界面显示状态
        /// </summary>
        public Visibility WorkspaceVisibility => IsProjectNavigationMode
            ? Visibility.Collapsed
            : Visibility.Visible;

        /// <summary>
        /// 状态栏显示状态
        /// 工程导航模式下始终隐藏，退出导航模式后恢复原有用户开关状态。
        /// </summary>
        public Visibility StatusBarVisibility => IsStatusBarVisible && !IsProjectNavigationMode
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// 状态栏当前报警区显示状态。
        /// 未存在报警码时收起，和底部状态栏的增强显示状态保持一致。
        /// </summary>
        public Visibility CurrentAlarmVisibility =>
            HasCurrentAlarm && !IsProjectNavigationMode
                ? Visibility.Visible
                : Visibility.Collapsed;

        partial void OnIsStatusBarVisibleChanged(bool value)
        {
            OnPropertyChanged(nameof(StatusBarVisibility));
        }

        /// <summary>
        /// Navigation mode feeds four computed visibilities, so each is re-raised, and the top menu
        /// is kept in the same mode.
        /// </summary>
        partial void OnIsProjectNavigationModeChanged(bool value)
        {
            OnPropertyChanged(nameof(ProjectNavigationVisibility));
            OnPropertyChanged(nameof(WorkspaceVisibility));
            OnPropertyChanged(nameof(StatusBarVisibility));
            OnPropertyChanged(nameof(CurrentAlarmVisibility));
            TopMenu.SetProjectNavigationMode(value);
        }

        /// <summary>
        /// Leaves navigation mode, shows the left pane, clears the top menu's recent-projects
        /// refresh callback and drops the navigation view model. When autoConnect is true,
        /// auto-connect is queued on the dispatcher instead of being awaited here.
        /// </summary>
        private void HandleProjectOpened(bool autoConnect)
        {
            IsProjectNavigationMode = false;
            Workspace.ShowLeftPane();
            TopMenu.SetProjectNavigationRecentProjectsRefresh(null);
            ProjectNavigation = null;

            if (autoConnect)
            {
                // 打开完成后再发起自动连接，避免循环依赖，也避免把连接动作卡在视图切换路径里。
                Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await LeftMenu.AutoConnectConfiguredDevicesOnStartupAsync();
                }));
            }
        }

        /// <summary>
        /// Reverses HandleProjectOpened: open documents are closed and a new navigation view model
        /// is created each time, and only then is the mode flag set, so bindings see the new
        /// instance.
        /// </summary>
        private void ShowProjectNavigation()
        {
            Workspace.CloseAllDocuments();
            Workspace.HideLeftPane();
            ProjectNavigation = new ProjectNavigationViewModel(ApplicationHost, TopMenu);
            IsProjectNavigationMode = true;
        }

        /// <summary>
        /// Only the first call constructs; later calls return the existing instance and ignore
        /// their argument.
        /// </summary>
        public static MainWindowViewModel CreateInstance(InverterApplicationHost applicationHost)
        {
            Instance ??= new MainWindowViewModel(applicationHost);
            return Instance;
        }

        /// <summary>
        /// On success it reloads the tree, reports the project name, re-reads the current session
        /// in case opening changed it, and enters the workspace with auto-connect. On failure, a
        /// non-blank error is shown and the window stays in navigation mode.
        /// </summary>
        public void TryOpenLastProjectOnStartup()
        {
            if (ApplicationHost.Projects.TryOpenLastProject(out var projectPath, out var errorText))
            {
                LeftMenu.ReloadProjectTree();
                Workspace.StatusMessage = $"已恢复上次工程：{Path.GetFileNameWithoutExtension(projectPath)}";
                RefreshStatusSession(ApplicationHost.Sessions.CurrentSession);
                HandleProjectOpened(autoConnect: true);
                return;
            }

            if (!string.IsNullOrWhiteSpace(errorText))
            {
                Workspace.StatusMessage = $"恢复上次工程失败：{errorText}";
            }
        }

        private void RegisterCompatibilityViewModels()
        {
            // Cleared first so the manager holds exactly these four instances.
            ViewModelManager.Instance.Clear();
            ViewModelManager.Instance.Register(this);
            ViewModelManager.Instance.Register(Workspace);
            ViewModelManager.Instance.Register(LeftMenu);
            ViewModelManager.Instance.Register(TopMenu);

            // 历史 XAML 实际绑定在根层 DataContext 上，必须继续注入同一批实例，
            // 否则页面卡片和左侧菜单会因为上下文不匹配而看不到实际运行状态。
        }

        private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
        {
            RefreshStatusSession(ApplicationHost.Sessions.CurrentSession);
        }

        private void WindowClockTimer_Tick(object? sender, EventArgs e)
        {
            RefreshWindowClockText();
        }

        private void RefreshWindowClockText()
        {
            CurrentWindowTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void RefreshVersionText()
        {
            (CurrentVersionText, CurrentVersionDateText) = ReadVersionInfoFromIni();
        }

        /// <summary>
        /// SessionUpdated may fire off the UI thread, so the refresh is posted to the dispatcher in
        /// that case. With no Application, the comparison is null rather than false, and the
        /// refresh runs inline.
        /// </summary>
        private void StatusSession_SessionUpdated(object? sender, EventArgs e)
        {
            if (Application.Current?.Dispatcher.CheckAccess() == false)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(RefreshStatusBarSessionInfo));
                return;
            }

            RefreshStatusBarSessionInfo();
        }

        /// <summary>
        /// Snapshots are raised for every session; only those whose SessionId matches the status
        /// session, compared case-insensitively, refresh the bar.
        /// </summary>
        private void AlarmMonitorService_SnapshotChanged(object? sender, AlarmMonitorSnapshotChangedEventArgs e)
        {
            if (_statusSession is null || !string.Equals(_statusSession.SessionId, e.Snapshot.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Application.Current?.Dispatcher.CheckAccess() == false)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(RefreshStatusBarSessionInfo));
                return;
            }

            RefreshStatusBarSessionInfo();
        }

        /// <summary>
        /// Unsubscribes from the old session before subscribing to the new one, so updates only
        /// ever arrive from one session. Passing the same session again leaves exactly one
        /// subscription.
        /// </summary>
        private void RefreshStatusSession(IDeviceSession? session)
        {
            if (_statusSession is not null)
            {
                _statusSession.SessionUpdated -= StatusSession_SessionUpdated;
            }

            _statusSession = session;

            if (_statusSession is not null)
            {
                _statusSession.SessionUpdated += StatusSession_SessionUpdated;
            }

            RefreshStatusBarSessionInfo();
        }

        /// <summary>
        /// Only StatusMessage changes matter; every other workspace property change is ignored.
        /// </summary>
        private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CenterDockViewModel.StatusMessage))
            {
                return;
            }

            RefreshWorkspaceStatusText();
        }

        /// <summary>
        /// With no session, everything resets to the no-device texts. Otherwise the device,
        /// protocol and alarm texts are rebuilt from the session and its alarm snapshot, and the
        /// detail text and HasCurrentAlarm are set only when the snapshot has an alarm.
        /// </summary>
        private void RefreshStatusBarSessionInfo()
        {
            var session = _statusSession;
            if (session is null)
            {
                var noneText = T("Ui.Status.None|无");
                var offlineText = T("Ui.Common.Offline|离线");
                CurrentDeviceStatusText = F("Ui.Status.DeviceSummary|设备：{0}（{1}）", noneText, offlineText);
                CurrentDeviceNameText = noneText;
                CurrentDeviceOnlineStateText = offlineText;
                CurrentDeviceOnlineStateBrush = Brushes.Red;
                CurrentProtocolStatusText = F("Ui.Status.ProtocolSummary|通讯：{0}", noneText);
                CurrentConnectionStatusText = F("Ui.Status.AlarmSummary|当前报警：{0}", T("Ui.FaultRecord.Alarm.NoDevice|无设备"));
                CurrentAlarmDetailText = string.Empty;
                HasCurrentAlarm = false;
                return;
            }

            var deviceStateText = GetDeviceOnlineStateText(session);
            // 状态栏是“会话级”的共享信息，这里统一汇总当前设备的通讯、在线和报警摘要，避免各页面自己拼文案。
            var alarmSnapshot = _alarmMonitorService.GetSnapshot(session.SessionId);
            CurrentDeviceNameText = session.DisplayName;
            CurrentDeviceOnlineStateText = deviceStateText;
            CurrentDeviceOnlineStateBrush = session.IsOnline ? SystemColors.ControlTextBrush : Brushes.Red;
            CurrentDeviceStatusText = F("Ui.Status.DeviceSummary|设备：{0}（{1}）", session.DisplayName, deviceStateText);
            CurrentProtocolStatusText = F("Ui.Status.ProtocolSummary|通讯：{0}", GetProtocolDisplayName(session.ConfiguredProfile.Protocol));
            var alarmText = ResolveAlarmDetailText(alarmSnapshot);
            CurrentConnectionStatusText = F("Ui.Status.AlarmSummary|当前报警：{0}", alarmText);
            CurrentAlarmDetailText = alarmSnapshot.HasAlarm ? alarmText : string.Empty;
            HasCurrentAlarm = alarmSnapshot.HasAlarm;
        }

        /// <summary>
        /// The offline check comes first, so an offline snapshot reads as offline even if it still
        /// carries an alarm. Otherwise the result is the resolved code, a dash, then FaultText
        /// passed through translation, which falls back to the raw text.
        /// </summary>
        private static string ResolveAlarmDetailText(AlarmMonitorSnapshot snapshot)
        {
            if (!snapshot.IsOnline)
            {
                return T("Ui.Common.Offline|离线");
            }

            if (!snapshot.HasAlarm)
            {
                return T("Ui.FaultRecord.Alarm.NoAlarm|无报警");
            }

            return AlarmMonitorBackgroundService.ResolveAlarmCode(snapshot.FaultCode) + "-" + T(snapshot.FaultText);
        }

        /// <summary>
        /// Every status text is built through translation, so a language change rebuilds them all
        /// from current state.
        /// </summary>
        protected override void OnLanguageChangedInternal()
        {
            RefreshStatusBarSessionInfo();
            RefreshWorkspaceStatusText();
        }

        /// <summary>
        /// The argument uses the key|fallback form seen throughout, such as Ui.Common.Offline|离线.
        /// </summary>
        private static string T(string keyWithFallback)
        {
            return UiLanguageService.Instance.Translate(keyWithFallback);
        }

        /// <summary>
        /// Translates first and then formats, so placeholders such as {0} must survive translation
        /// in every language.
        /// </summary>
        private static string F(string keyWithFallback, params object[] arguments)
        {
            return string.Format(T(keyWithFallback), arguments);
        }

        /// <summary>
        /// Trailing punctuation is removed before translation, so "Saved." and "Saved" map to the
        /// same lookup.
        /// </summary>
        private void RefreshWorkspaceStatusText()
        {
            var normalizedMessage = NormalizeStatusMessage(Workspace.StatusMessage);
            CurrentWorkspaceStatusText = UiLanguageService.Instance.Translate(normalizedMessage);
        }

        /// <summary>
        /// Only the legacy protocol label goes through translation; the others are fixed names, and
        /// any other enum value shows its member name.
        /// </summary>
        private static string GetProtocolDisplayName(DeviceProtocolKind protocol)
        {
            return protocol switch
            {
                DeviceProtocolKind.LegacyInverter => T("自定义串口通讯"),
                DeviceProtocolKind.ModbusRtu => "ModbusRTU",
                DeviceProtocolKind.EtherCat => "EtherCAT",
                _ => protocol.ToString()
            };
        }

        /// <summary>
        /// IsOnline takes priority; only an offline session looks at ConnectionState, and any state
        /// other than Connecting or Faulted reads as offline.
        /// </summary>
        private static string GetDeviceOnlineStateText(IDeviceSession session)
        {
            if (session.IsOnline)
            {
                return T("Ui.Common.Online|在线");
            }

            return session.ConnectionState switch
            {
                DeviceConnectionState.Connecting => T("Ui.Common.Connecting|连接中"),
                DeviceConnectionState.Faulted => T("Ui.Status.Faulted|故障"),
                _ => T("Ui.Common.Offline|离线")
            };
        }

        /// <summary>
        /// Trims whitespace, then every trailing character from the set, so " Done?! " becomes
        /// "Done"; null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeStatusMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }

            return message.Trim().TrimEnd('。', '.', '!', '！', '?', '？', '；', ';', '：', ':');
        }

        /// <summary>
        /// Reads the ver and date keys from the [AboutForm] section of config/setup.ini beside the
        /// executable. A missing file, a missing key or a blank value keeps the built-in defaults.
        /// Blank lines and lines starting with ; or # are skipped, and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private static (string Version, string Date) ReadVersionInfoFromIni()
        {
            var setupIniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "setup.ini");
            if (!File.Exists(setupIniPath))
            {
                return ("V1.0.1", "2026.07.17");
            }

            var currentSection = string.Empty;
            var version = "V1.0.1";
            var date = "2026.07.17";

            foreach (var rawLine in File.ReadLines(setupIniPath))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Strips the brackets and inner spaces, so "[ AboutForm ]" matches the section
                    // name below; the match ignores case.
                    currentSection = line[1..^1].Trim();
                    continue;
                }

                if (!string.Equals(currentSection, "AboutForm", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Splits at the first '=', so "ver = V2=x" gives key "ver" and value "V2=x"; lines
                // with no '=' are skipped.
                var separatorIndex = line.IndexOf('=');
                if (separatorIndex < 0)
                {
                    continue;
                }

                var key = line[..separatorIndex].Trim();
                var value = line[(separatorIndex + 1)..].Trim();
                if (string.Equals(key, "ver", StringComparison.OrdinalIgnoreCase))
                {
                    version = string.IsNullOrWhiteSpace(value) ? "V1.0.1" : value;
                    continue;
                }

                if (string.Equals(key, "date", StringComparison.OrdinalIgnoreCase))
                {
                    date = string.IsNullOrWhiteSpace(value) ? "2026.07.17" : value;
                }
            }

            return (version, date);
        }

        private void ToggleStatusBar()
        {
            IsStatusBarVisible = !IsStatusBarVisible;
        }

        private void ShowStatusBar()
        {
            IsStatusBarVisible = true;
        }

        /// <summary>
        /// Stops the clock and detaches handlers before disposing the services, so no tick or
        /// snapshot reaches this instance while they shut down.
        /// </summary>
        public override void Dispose()
        {
            _windowClockTimer.Stop();
            _windowClockTimer.Tick -= WindowClockTimer_Tick;
            _alarmMonitorService.SnapshotChanged -= AlarmMonitorService_SnapshotChanged;
            Workspace.PropertyChanged -= Workspace_PropertyChanged;
            _alarmMonitorService.Dispose();
            _onlineStateMonitorService.Dispose();
            _runControlCoordinatorService.Dispose();
            base.Dispose();
        }
    }
}
