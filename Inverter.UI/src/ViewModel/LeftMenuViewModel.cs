/*
 * Runs the project tree in the left pane. It builds one project root with a node for each device
 * session and keeps each device node's header, online text and icon in step with its session.
 * Clicks on tree nodes open documents or dialogs in the central workspace. Selection has two
 * layers: SelectedNode is the highlighted tree item, and CurrentSelectDevice is the bold device
 * whose session also becomes the host's current session. Device commands (connect, disconnect,
 * refresh, add, rename, delete) work on sessions one after another, pause monitoring while
 * reading, report through the workspace status line and auto-save the project after changes or
 * successful online reads. A per-session set records which devices have manufacturer parameter
 * groups unlocked, and every tree rebuild reapplies that set.
 */
#pragma warning disable MVVMTK0034 // Direct field reference to [ObservableProperty] backing field

using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Sessions;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using CommunityToolkit.Mvvm.Input;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Factories;
using Inverter.UI.Localization;
using Inverter.UI.Models.AddDevice;
using Inverter.UI.Models;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.ViewModel.ControlPanel;
using Inverter.UI.ViewModel.ControlBlockDiagram;
using Inverter.UI.ViewModel.FaultRecord;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.UI.ViewModel.ParameterWizard;
using Inverter.UI.ViewModel.ParamConfig;
using Inverter.UI.ViewModel.RecipeExport;
using Inverter.UI.ViewModel.SelfLearning;
using System.Windows;
using System.Windows.Threading;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View;
using Inverter.UI.ViewModel.Dialogs;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Inverter.UI.Services.Settings;

namespace Inverter.UI.ViewModel
{
    public partial class LeftMenuViewModel : BaseViewModel
    {
        /// <summary>
        /// Upper bound for the full connect-and-read of a non-offline session in
        /// ConnectSessionWithProgressAsync. When it expires, the cancellation reaches
        /// ConnectSelectedDeviceAsync as an OperationCanceledException, which it reports as a
        /// timeout.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Separate, shorter budget used only by ConnectSelectedDeviceAsync. It covers getting the
        /// monitoring pause and releasing the session's current communication before the real
        /// connect starts.
        /// </summary>
        private static readonly TimeSpan ConnectPreparationTimeout = TimeSpan.FromSeconds(10);

        private readonly InverterApplicationHost _applicationHost;
        private readonly CenterDockViewModel _workspace;
        private readonly InverterProjectTreeFactory _treeFactory;
        private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;
        /// <summary>
        /// Session IDs whose manufacturer parameter groups are unlocked, compared without regard to
        /// case. Only OpenManufacturerFunctionGroup changes this set. The tree factory and the
        /// header text read it, so unlocked groups survive tree rebuilds but live only as long as
        /// this view model.
        /// </summary>
        private readonly HashSet<string> _manufacturerUnlockedSessionIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Re-entry guard for AutoConnectConfiguredDevicesOnStartupAsync. It is set only after the
        /// method finds at least one configured session, and it is cleared in a finally block so a
        /// failed run does not block later calls.
        /// </summary>
        private bool _isStartupAutoConnectRunning;

        [ObservablePropertyAttribute]
        private ObservableCollection<TreeNodeModel> _treeNodes = new();

        [ObservablePropertyAttribute]
        private TreeNodeModel? _currentSelectDevice;

        [ObservablePropertyAttribute]
        private TreeNodeModel? _selectedNode;

        /// <summary>
        /// The view model subscribes to SessionsChanged before building the tree, so sessions added
        /// later also get their SessionUpdated handler attached.
        /// </summary>
        public LeftMenuViewModel(
            InverterApplicationHost applicationHost,
            CenterDockViewModel workspace,
            InverterProjectTreeFactory treeFactory,
            MonitoringPauseCoordinatorService monitoringPauseCoordinatorService)
        {
            _applicationHost = applicationHost;
            _workspace = workspace;
            _treeFactory = treeFactory;
            _monitoringPauseCoordinatorService = monitoringPauseCoordinatorService;
            _applicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;
            InitializeTree();
        }

        /// <summary>
        /// Falls back to a fixed placeholder when no device is highlighted.
        /// OnCurrentSelectDeviceChanged and NotifyCurrentSelectDeviceNameChanged raise its change
        /// notification.
        /// </summary>
        public string CurrentSelectDeviceName => CurrentSelectDevice?.Header ?? "无";

        /// <summary>
        /// Depends on both SelectedNode and the unlocked-session set. Its notification is therefore
        /// raised by hand on selection change, on the manufacturer toggle and on language change.
        /// </summary>
        public string ManufacturerFunctionGroupHeader
            => IsManufacturerParametersVisibleForSelectedDevice()
                ? UiLanguageService.Instance.Translate("隐藏厂家参数组")
                : UiLanguageService.Instance.Translate("打开厂家参数组");

        partial void OnCurrentSelectDeviceChanged(TreeNodeModel? value)
        {
            OnPropertyChanged(nameof(CurrentSelectDeviceName));
        }

        partial void OnSelectedNodeChanged(TreeNodeModel? value)
        {
            OnPropertyChanged(nameof(ManufacturerFunctionGroupHeader));
        }

        /// <summary>
        /// Arguments use a "Key|fallback text" form, as the calls in this class show. Translate is
        /// given the whole string.
        /// </summary>
        private static string T(string keyWithFallback)
        {
            return UiLanguageService.Instance.Translate(keyWithFallback);
        }

        /// <summary>
        /// Translates first, then formats with the current culture. For example, with successCount
        /// 3, the connect-summary key's text gets 3 in place of {0}.
        /// </summary>
        private static string F(string keyWithFallback, params object[] args)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, T(keyWithFallback), args);
        }

        /// <summary>
        /// Rebuilding the tree recreates every node from the factory, so headers made by the
        /// factory are produced again after a language switch. The header property is then
        /// notified, because it does not depend on the tree nodes.
        /// </summary>
        protected override void OnLanguageChangedInternal()
        {
            ReloadProjectTree();
            OnPropertyChanged(nameof(ManufacturerFunctionGroupHeader));
        }

        /// <summary>
        /// Replaces the whole tree with a single project root whose children are one device node
        /// per session, in the order the session list gives them. Old node references become stale.
        /// Callers that care about selection must point it at the new nodes, as ReloadProjectTree
        /// does.
        /// </summary>
        private void InitializeTree()
        {
            TreeNodes.Clear();

            var root = _treeFactory.CreateProjectRoot(_applicationHost.Projects.CurrentProjectName);
            TreeNodes.Add(root);
            foreach (var session in _applicationHost.Sessions.Sessions)
            {
                SubscribeSession(session);
                // The unlocked flag is passed in so a rebuilt device node still shows its
                // manufacturer groups if they were unlocked before the rebuild.
                root.Children.Add(_treeFactory.CreateDeviceNode(
                    root,
                    session,
                    _manufacturerUnlockedSessionIds.Contains(session.SessionId)));
            }

            root.IsExpanded = true;
        }

        /// <summary>
        /// Rebuilds the tree, then re-points highlight and selection at the new nodes. With no
        /// current session, selection falls back to the project root. If the current session has no
        /// device node, the selection properties are left as they were.
        /// </summary>
        public void ReloadProjectTree()
        {
            InitializeTree();

            var currentSession = _applicationHost.Sessions.CurrentSession;
            if (currentSession is null)
            {
                CurrentSelectDevice = null;
                SelectedNode = TreeNodes.FirstOrDefault();
                return;
            }

            // Searches only the root's direct children. Device nodes always sit there because
            // InitializeTree and AddDevicePlansAsync add them as children of the root.
            var currentNode = TreeNodes
                .SelectMany(node => node.Children)
                .FirstOrDefault(node => string.Equals(node.SessionId, currentSession.SessionId, StringComparison.OrdinalIgnoreCase));

            if (currentNode is not null)
            {
                currentNode.IsExpanded = true;
                SetCurrentDeviceHighlight(currentNode);
                SetSelectedTreeNode(currentNode);
            }
        }

        /// <summary>
        /// Tries every session whose configured connection is not Offline, one at a time, with a
        /// short probe before each full read. It then always opens the startup page. With no
        /// configured sessions it opens that page straight away, without the guard or any status
        /// text.
        /// </summary>
        public async Task AutoConnectConfiguredDevicesOnStartupAsync()
        {
            if (_isStartupAutoConnectRunning)
            {
                return;
            }

            // Captured before any connect attempt and handed to OpenConfiguredStartupPage, which
            // prefers this session as the main drive if it ended up online.
            var savedMainSessionId = _applicationHost.Sessions.CurrentSession?.SessionId;
            var configuredSessions = _applicationHost.Sessions.Sessions
                .Where(session => session.ConfiguredProfile.Kind != ConnectionKind.Offline)
                .ToArray();
            if (configuredSessions.Length == 0)
            {
                OpenConfiguredStartupPage(savedMainSessionId);
                return;
            }

            _isStartupAutoConnectRunning = true;
            int successCount = 0;
            try
            {
                _workspace.StatusMessage = $"正在按工程通讯配置尝试连接 {configuredSessions.Length} 台设备...";
                foreach (var session in configuredSessions)
                {
                    var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                    // Sessions whose transport fails validation are skipped without a dialog.
                    // Their node visual is still refreshed so the tree shows them offline.
                    if (!TryValidateSessionTransportReady(session, showDialog: false, out _))
                    {
                        UpdateDeviceConnectionVisual(deviceNode, session);
                        continue;
                    }

                    if (await TryAutoConnectStartupSessionAsync(session, deviceNode))
                    {
                        successCount++;
                    }

                    UpdateDeviceConnectionVisual(deviceNode, session);
                }

                _workspace.StatusMessage = successCount == 0
                    ? T("Ui.AutoConnect.Complete.NoOnlineDevice|启动自动通讯完成，未发现可在线设备。")
                    : F("Ui.AutoConnect.Complete.Read|启动自动通讯完成，已连接并读取 {0} 台设备。", successCount);
            }
            finally
            {
                _isStartupAutoConnectRunning = false;
            }

            // Runs after the finally block, so the guard is already cleared while the startup
            // document opens.
            OpenConfiguredStartupPage(savedMainSessionId);
        }

        /// <summary>
        /// Picks the main drive, makes it the current session, opens the startup page chosen in
        /// settings, and selects the matching tree node. Does nothing when the project has no
        /// sessions.
        /// </summary>
        private void OpenConfiguredStartupPage(string? savedMainSessionId)
        {
            var sessions = _applicationHost.Sessions.Sessions;
            if (sessions.Count == 0)
            {
                return;
            }

            // A blank saved ID or an ID that no longer exists gives null, so the choice below
            // falls through to other sessions.
            var savedMainSession = string.IsNullOrWhiteSpace(savedMainSessionId)
                ? null
                : sessions.FirstOrDefault(session => string.Equals(session.SessionId, savedMainSessionId, StringComparison.OrdinalIgnoreCase));
            // Choice order: the saved main session if it is online, otherwise the first online
            // session, otherwise the saved session even though it is offline, otherwise the first
            // session. For example, saved session A offline and session B online gives B. Saved A
            // offline with nothing online gives A.
            var session = savedMainSession is not { IsOnline: true }
                ? sessions.FirstOrDefault(session => session.IsOnline) ?? savedMainSession ?? sessions[0]
                : savedMainSession ?? sessions[0];
            _applicationHost.Sessions.SetCurrentSession(session.SessionId);

            var sessionNode = FindDeviceNodeBySessionId(session.SessionId);
            if (sessionNode is not null)
            {
                sessionNode.IsExpanded = true;
                SetCurrentDeviceHighlight(sessionNode);
                SetSelectedTreeNode(sessionNode);
            }

            StartupPageKind startupPage = StartupPageSettingsService.Load();
            // Maps the startup setting to a document key. FunctionCode and any value without its
            // own branch open ParamConfig.
            var pageKey = startupPage switch
            {
                StartupPageKind.Oscilloscope => "OscillogramConfig",
                StartupPageKind.ControlPanel => "ControlPanel",
                StartupPageKind.SystemSettings => "SystemSettings",
                _ => "ParamConfig"
            };

            // Extra argument for the opened page. FunctionCode opens ParamConfig on group "P0",
            // and ControlPanel opens its "CommunicationType" section. Other pages get no argument.
            var localPageKey = startupPage switch
            {
                StartupPageKind.FunctionCode => "P0",
                StartupPageKind.ControlPanel => "CommunicationType",
                _ => null
            };

            // System settings is a project-wide document with no device title or session. It is
            // also excluded from the tree selection below because it has no node under the device.
            if (startupPage == StartupPageKind.SystemSettings)
            {
                _workspace.OpenDocument("SystemSettings");
            }
            else
            {
                _workspace.OpenDocument(pageKey, session.DisplayName, pageArgument: localPageKey, sessionId: session.SessionId);
            }
            // Uses the same key and argument as the opened document, so the selected tree node
            // matches the page the user sees.
            if (sessionNode is not null && startupPage != StartupPageKind.SystemSettings)
            {
                var pageNode = FindPageNode(sessionNode, pageKey, localPageKey);
                if (pageNode is not null)
                {
                    ExpandAncestorChain(pageNode);
                    SetSelectedTreeNode(pageNode);
                }
            }

            _workspace.StatusMessage = "启动主驱动器：" + session.DisplayName;
        }

        private static string GetStartupPageDisplayName(StartupPageKind startupPage)
        {
            return startupPage switch
            {
                StartupPageKind.Oscilloscope => "示波器",
                StartupPageKind.ControlPanel => "控制面板",
                StartupPageKind.SystemSettings => "系统设置",
                _ => "功能码 P0"
            };
        }

        /// <summary>
        /// Reads all function-group parameters of every online session before a project save,
        /// without auto-saving each one. The first failure stops the loop and returns Failed with
        /// the count refreshed so far, so the caller can cancel the save. No online sessions counts
        /// as success with zero.
        /// </summary>
        public async Task<ProjectSaveParameterRefreshResult> RefreshOnlineSessionsBeforeProjectSaveAsync()
        {
            var onlineSessions = _applicationHost.Sessions.Sessions
                .Where(session => session.IsOnline)
                .ToArray();

            if (onlineSessions.Length == 0)
            {
                _workspace.StatusMessage = "当前没有在线驱动器，直接保存工程。";
                return ProjectSaveParameterRefreshResult.Succeeded(0);
            }

            _workspace.StatusMessage = $"另存工程前正在刷新 {onlineSessions.Length} 台在线驱动器参数...";
            var refreshedCount = 0;
            foreach (var session in onlineSessions)
            {
                var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                // showOfflineDialog is false so a batch save does not pop up dialogs.
                // autoSaveProject is false because the save is left to the caller once this result
                // is known.
                if (!await TryRefreshSessionAllParametersAsync(
                        session,
                        deviceNode,
                        showOfflineDialog: false,
                        autoSaveProject: false))
                {
                    var failedMessage = $"刷新 {session.DisplayName} 参数失败，已取消保存工程。";
                    _workspace.StatusMessage = failedMessage;
                    return ProjectSaveParameterRefreshResult.Failed(failedMessage, refreshedCount);
                }

                refreshedCount++;
            }

            _workspace.StatusMessage = $"已刷新 {refreshedCount} 台在线驱动器参数，正在保存工程...";
            return ProjectSaveParameterRefreshResult.Succeeded(refreshedCount);
        }

        /// <summary>
        /// Moves the tree highlight to node. Unless told not to, it also bolds the node's device
        /// ancestor and makes it the current session, which may trigger an auto-save.
        /// </summary>
        public void UpdateSelectionContext(TreeNodeModel node, bool updateLockedDevice = true)
        {
            SetSelectedTreeNode(node);
            if (!updateLockedDevice)
            {
                return;
            }
            UpdateLockedDeviceFromNode(node);
        }

        /// <summary>
        /// Selects the tree node for a control panel section of a device. An unknown or missing
        /// section key is normalized to CommunicationType. When no section node matches, the device
        /// node itself is selected. Returns false only when the session ID is blank or has no
        /// device node.
        /// </summary>
        public bool SelectControlPanelNode(string? sessionId, string? sectionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            var deviceNode = FindDeviceNodeBySessionId(sessionId);
            if (deviceNode is null)
            {
                return false;
            }

            var normalized = NormalizeControlPanelSectionKey(sectionKey);
            // BaudRateSwitch only updates the bold device and current session and leaves the tree
            // selection where it is.
            if (string.Equals(normalized, "BaudRateSwitch", StringComparison.OrdinalIgnoreCase))
            {
                SetCurrentDeviceHighlight(deviceNode);
                SyncCurrentSession(deviceNode);
                return true;
            }

            var targetNode = FindControlPanelSectionNode(deviceNode, normalized) ?? deviceNode;
            ExpandAncestorChain(targetNode);
            SetSelectedTreeNode(targetNode);
            SetCurrentDeviceHighlight(deviceNode);
            SyncCurrentSession(deviceNode);
            return true;
        }

        /// <summary>
        /// Maps the active workspace document back to its tree node and selects it. Returns false
        /// for document types not listed here, and the tree is then left unchanged.
        /// FindNodeForDocument repeats this type list without side effects, and the two must stay
        /// in step.
        /// </summary>
        public bool SyncSelectionFromDocument(DockDocumentViewModel? document)
        {
            if (document is ControlPanelViewModel controlPanelDocument)
            {
                return SelectControlPanelNode(controlPanelDocument.SelectedDeviceOption?.Session?.SessionId, controlPanelDocument.SelectedSectionItem?.Key);
            }

            if (document is ParamConfigViewModel paramConfigDocument)
            {
                return SelectPageNode(paramConfigDocument.SessionId, "ParamConfig", paramConfigDocument.SelectedGroup);
            }

            if (document is FaultRecordViewModel faultRecordDocument)
            {
                return SelectPageNode(faultRecordDocument.CurrentSessionId, "FaultRecord");
            }

            if (document is CurveAcquisitionConfigViewModel curveDocument)
            {
                return SelectPageNode(curveDocument.SessionId, "CurveAcquisitionConfig");
            }

            if (document is OscillogramConfigViewModel oscillogramDocument)
            {
                return SelectPageNode(oscillogramDocument.SessionId, "OscillogramConfig");
            }

            // These documents carry no session property that is read here, so the session is taken
            // from the "PageKey:sessionId" document ID.
            if (document is ControlBlockDiagramViewModel controlBlockDiagramDocument)
            {
                var sessionId = ParseSessionIdFromDocumentId(controlBlockDiagramDocument.Id, "ControlBlockDiagram");
                return SelectPageNode(sessionId, "ControlBlockDiagram");
            }

            if (document is ParameterWizardViewModel parameterWizardDocument)
            {
                var sessionId = ParseSessionIdFromDocumentId(parameterWizardDocument.Id, "ParameterWizard");
                return SelectPageNode(sessionId, "ParameterWizard");
            }

            if (document is SelfLearningViewModel selfLearningDocument)
            {
                return SelectPageNode(selfLearningDocument.SessionId, "SelfLearning");
            }

            // Recipe export and download are project-level pages, so they are found among the
            // root's children rather than under a device.
            if (document is MultiRecipeExportViewModel)
            {
                return SelectProjectPageNode("MultiRecipeExport");
            }

            if (document is MultiRecipeDownloadViewModel)
            {
                return SelectProjectPageNode("MultiRecipeDownload");
            }

            return false;
        }

        /// <summary>
        /// Decides whether a click on the already-selected node should activate it again. Nodes
        /// flagged AllowRepeatClick always do, and nodes without a page key never do. Page nodes do
        /// only when the active document maps to a different node, for example after the user
        /// switched tabs without touching the tree.
        /// </summary>
        public bool ShouldReactivateNodeOnRepeatClick(TreeNodeModel? node)
        {
            if (node is null)
            {
                return false;
            }

            if (node.AllowRepeatClick)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(node.PageKey))
            {
                return false;
            }

            var activeNode = FindNodeForDocument(_workspace.ActiveDocument);
            return !ReferenceEquals(activeNode, node);
        }

        /// <summary>
        /// Keeps each node's IsSelected flag in step with SelectedNode. The previous node is
        /// cleared before the new one is set. Passing null clears the selection entirely.
        /// </summary>
        private void SetSelectedTreeNode(TreeNodeModel? node)
        {
            // Setting the same node again still sets IsSelected true, so a node whose flag was
            // cleared elsewhere is shown selected again.
            if (ReferenceEquals(SelectedNode, node))
            {
                if (node is not null)
                {
                    node.IsSelected = true;
                }
                return;
            }

            if (SelectedNode is not null)
            {
                SelectedNode.IsSelected = false;
            }

            SelectedNode = node;
            if (node is not null)
            {
                node.IsSelected = true;
            }
        }

        /// <summary>
        /// Clears the tree selection only when the selected node's page key equals the closed
        /// document's ID, compared without regard to case. Per-device documents whose IDs carry a
        /// session suffix leave the selection alone.
        /// </summary>
        public void ClearSingleDocumentSelectionIfClosed(string documentId)
        {
            if (SelectedNode is null || !string.Equals(SelectedNode.PageKey, documentId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SetSelectedTreeNode(null);
        }

        /// <summary>
        /// The generator exposes this as ActivateNodeCommand. Selection and current device are
        /// updated first, so even special nodes such as AddDevice move the bold device. The node
        /// type is then routed: add-device dialog, local tool, modal recipe dialogs, and finally a
        /// workspace document for nodes with a page key.
        /// </summary>
        [RelayCommand]
        private void ActivateNode(TreeNodeModel? node)
        {
            if (node is null)
            {
                return;
            }

            UpdateSelectionContext(node);

            if (node.NodeType == "AddDevice")
            {
                ShowAddDeviceDialog();
                return;
            }

            if (node.NodeType == "LocalBurnTool")
            {
                OpenLocalBurnTool();
                return;
            }

            if (TryOpenProjectModalDialog(node.PageKey))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(node.PageKey))
            {
                return;
            }

            // The document is titled and bound to the node's device ancestor. Project-level nodes
            // have none, so header and session ID are null for them.
            var deviceNode = ResolveDeviceRoot(node);
            _workspace.OpenDocument(new DocumentNavigationRequest(
                node.PageKey,
                deviceNode?.Header,
                deviceNode?.SessionId,
                node.PageArgument,
                node.DocumentRegion));
        }

        /// <summary>
        /// Recipe export and download open as modal dialogs instead of workspace documents. Returns
        /// true when it handled the key, so ActivateNode stops there.
        /// </summary>
        private bool TryOpenProjectModalDialog(string? pageKey)
        {
            if (string.IsNullOrWhiteSpace(pageKey))
            {
                return false;
            }

            if (string.Equals(pageKey, "MultiRecipeExport", StringComparison.OrdinalIgnoreCase))
            {
                MultiRecipeExportDialogService.ShowDialog(_applicationHost);
                return true;
            }

            if (string.Equals(pageKey, "MultiRecipeDownload", StringComparison.OrdinalIgnoreCase))
            {
                MultiRecipeDownloadDialogService.ShowDialog(_applicationHost, _monitoringPauseCoordinatorService);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both expand and collapse walk the whole tree recursively, including every device
        /// subtree.
        /// </summary>
        [RelayCommand]
        private void ExpandAll()
        {
            ExpandAllNodes();
        }

        public void ExpandAllNodes()
        {
            SetAllExpanded(TreeNodes, expand: true);
        }

        [RelayCommand]
        private void CollapseAll()
        {
            SetAllExpanded(TreeNodes, expand: false);
        }

        /// <summary>
        /// Toggles the manufacturer parameter groups of the selected node's device. If the device
        /// is unlocked, the groups are hidden without asking. Otherwise a password dialog must
        /// succeed before they are shown. After either change the ParamConfig page and the tree
        /// selection are restored. On unlock, an online session also queues a read of the newly
        /// visible parameters.
        /// </summary>
        [RelayCommand]
        private void OpenManufacturerFunctionGroup()
        {
            var deviceNode = ResolveDeviceRoot(SelectedNode);
            var session = GetSessionFromNode(deviceNode);
            if (deviceNode is null || session is null || string.IsNullOrWhiteSpace(session.SessionId))
            {
                AppMessageBox.ShowInfo("请先选择一台设备。", "厂家功能密码");
                return;
            }

            // The group is captured before the tree and document change: taken from the active
            // ParamConfig document of this session if there is one, otherwise from the selected
            // node's page argument with any manufacturer wrapping removed.
            string? preservedManufacturerSelectedGroup =
                _workspace.ActiveDocument is ParamConfigViewModel paramConfig &&
                paramConfig.BelongsToSession(session.SessionId)
                    ? paramConfig.SelectedGroup
                    : NormalizeParamConfigTreeArgument(SelectedNode?.PageArgument);

            // Remove returning true means the device was unlocked, so this branch hides the
            // groups. The page is reopened in its normal form, so the document no longer shows
            // manufacturer parameters.
            if (_manufacturerUnlockedSessionIds.Remove(session.SessionId))
            {
                _treeFactory.DisableManufacturerParameters(deviceNode, session);
                deviceNode.IsExpanded = true;
                RestoreNormalParameterPage(session);
                RestoreParameterGroupTreeSelection(session.SessionId, preservedManufacturerSelectedGroup);
                OnPropertyChanged(nameof(ManufacturerFunctionGroupHeader));
                _workspace.StatusMessage = UiLanguageService.Instance.Translate("厂家参数组已隐藏。");
                return;
            }

            if (!_manufacturerUnlockedSessionIds.Contains(session.SessionId) && !ManufacturerPasswordDialogService.ShowDialog())
            {
                return;
            }

            _manufacturerUnlockedSessionIds.Add(session.SessionId);
            _treeFactory.EnableManufacturerParameters(deviceNode, session);
            deviceNode.IsExpanded = true;
            // The function code folder is found by exact header text among the device's direct
            // children. A missing folder just stays as it is.
            var functionCodeNode = deviceNode.Children.FirstOrDefault(node => string.Equals(node.Header, "功能码", StringComparison.Ordinal));
            if (functionCodeNode is not null)
            {
                functionCodeNode.IsExpanded = true;
            }

            RestoreManufacturerParameterPage(session, preservedManufacturerSelectedGroup);
            RestoreParameterGroupTreeSelection(session.SessionId, preservedManufacturerSelectedGroup);
            OnPropertyChanged(nameof(ManufacturerFunctionGroupHeader));
            _workspace.StatusMessage = UiLanguageService.Instance.Translate("厂家参数组已打开。");

            // Offline sessions get no read. Their manufacturer values stay as the catalog or
            // project holds them.
            if (session.IsOnline)
            {
                QueueManufacturerParameterRead(session);
            }
        }

        private bool IsManufacturerParametersVisibleForSelectedDevice()
        {
            var deviceNode = ResolveDeviceRoot(SelectedNode);
            return deviceNode is not null &&
                   !string.IsNullOrWhiteSpace(deviceNode.SessionId) &&
                   _manufacturerUnlockedSessionIds.Contains(deviceNode.SessionId);
        }

        /// <summary>
        /// Starts the manufacturer read at ContextIdle priority, so the document reopen and tree
        /// changes queued just before run first. Without a dispatcher the read starts at once.
        /// Either way the task is not awaited, and the method catches its own errors.
        /// </summary>
        private void QueueManufacturerParameterRead(IDeviceSession session)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                _ = ReadManufacturerParametersWhenReadyAsync(session);
                return;
            }

            dispatcher.BeginInvoke(new Action(() => _ = ReadManufacturerParametersWhenReadyAsync(session)), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Holds a monitoring pause for the whole read. It waits, checking every 100 ms, while the
        /// session is still loading its regular parameters, and only then reads the hidden
        /// definitions. If the session goes offline or the groups are hidden again during the wait,
        /// it ends without reading, without auto-save and without a status change.
        /// </summary>
        private async Task ReadManufacturerParametersWhenReadyAsync(IDeviceSession session)
        {
            var manufacturerDefinitions = GetManufacturerRefreshDefinitions(session);
            if (manufacturerDefinitions.Count == 0)
            {
                _workspace.StatusMessage = "当前设备没有厂家隐藏参数。";
                return;
            }

            try
            {
                var manufacturerReadStarted = false;
                // The lease is disposed when the try block ends, so monitoring resumes after the
                // dialog closes, including when an exception is thrown.
                using var pauseLease = await _monitoringPauseCoordinatorService.PauseAsync();
                await ParameterReadProgressDialogService.ShowAsync(
                    $"正在读取 {session.DisplayName} 的厂家参数",
                    async progress =>
                    {
                        while (session.IsActualParameterLoading)
                        {
                            if (!session.IsOnline ||
                                !_manufacturerUnlockedSessionIds.Contains(session.SessionId))
                            {
                                return;
                            }

                            await Task.Delay(100);
                        }

                        if (!session.IsOnline ||
                            !_manufacturerUnlockedSessionIds.Contains(session.SessionId))
                        {
                            return;
                        }

                        // Set just before the read so the code after the dialog can tell a real
                        // read from an early abort.
                        manufacturerReadStarted = true;
                        await session.RefreshAsync(
                            manufacturerDefinitions,
                            progress);
                    },
                    style: ParameterReadProgressDialogStyle.DownloadProgress);

                if (!manufacturerReadStarted)
                {
                    return;
                }

                AutoSaveProjectAfterOnlineRead(session, "读取厂家参数");
                _workspace.StatusMessage = UiLanguageService.Instance.Translate("厂家参数读取完成。");
            }
            catch (Exception exception)
            {
                var message = "厂家参数读取失败：" + exception.Message;
                _workspace.StatusMessage = message;
                AppMessageBox.ShowInfo(UiLanguageService.Instance.Translate(message), UiLanguageService.Instance.Translate("厂家功能密码"));
            }
        }

        /// <summary>
        /// Reopens the active ParamConfig document of this session in its manufacturer form for the
        /// given group, keeping the document's region. It does nothing if another document is
        /// active or no group can be resolved from the argument or the document's SelectedGroup.
        /// </summary>
        private void RestoreManufacturerParameterPage(IDeviceSession session, string? selectedGroup)
        {
            var activeDocument = _workspace.ActiveDocument;
            if (activeDocument is not ParamConfigViewModel paramConfig || !paramConfig.BelongsToSession(session.SessionId))
            {
                return;
            }

            // An argument that is null or whitespace falls back to the document's own
            // SelectedGroup.
            var resolvedGroup = string.IsNullOrWhiteSpace(selectedGroup)
                ? paramConfig.SelectedGroup
                : selectedGroup;
            if (string.IsNullOrWhiteSpace(resolvedGroup))
            {
                return;
            }

            _workspace.OpenDocument(new DocumentNavigationRequest(
                "ParamConfig",
                session.DisplayName,
                session.SessionId,
                ParamConfigViewModel.CreateManufacturerPageArgument(resolvedGroup),
                paramConfig.Region));
        }

        /// <summary>
        /// Counterpart of RestoreManufacturerParameterPage. It reopens the active ParamConfig of
        /// this session with its plain SelectedGroup as the page argument.
        /// </summary>
        private void RestoreNormalParameterPage(IDeviceSession session)
        {
            var activeDocument = _workspace.ActiveDocument;
            if (activeDocument is not ParamConfigViewModel paramConfig || !paramConfig.BelongsToSession(session.SessionId))
            {
                return;
            }

            _workspace.OpenDocument(new DocumentNavigationRequest(
                "ParamConfig",
                session.DisplayName,
                session.SessionId,
                paramConfig.SelectedGroup,
                paramConfig.Region));
        }

        /// <summary>
        /// Depth-first over every node. A null collection ends that branch.
        /// </summary>
        private static void SetAllExpanded(IEnumerable<TreeNodeModel>? nodes, bool expand)
        {
            if (nodes is null)
            {
                return;
            }

            foreach (var node in nodes)
            {
                node.IsExpanded = expand;
                SetAllExpanded(node.Children, expand);
            }
        }

        /// <summary>
        /// Only a real device node under the root qualifies. The delete goes through
        /// DeleteDevicesBySessionIdsAsync, so it shares its cleanup, status text and auto-save.
        /// </summary>
        [RelayCommand]
        private async Task DeleteSelectedDeviceAsync()
        {
            var deviceNode = ResolveDeviceRoot(SelectedNode);
            if (deviceNode is null || deviceNode.ParentNode is null || deviceNode.NodeType != "Device" || string.IsNullOrWhiteSpace(deviceNode.SessionId))
            {
                return;
            }

            await DeleteDevicesBySessionIdsAsync([deviceNode.SessionId]);
        }

        [RelayCommand]
        private void RenameSelectedDevice()
        {
            var deviceNode = ResolveDeviceRoot(SelectedNode);
            var session = GetSessionFromNode(deviceNode);
            if (deviceNode is null || session is null || deviceNode.NodeType != "Device" || string.IsNullOrWhiteSpace(deviceNode.SessionId))
            {
                _workspace.StatusMessage = "请先选中要重命名的设备。";
                return;
            }

            // All current display names, including this device's own, are passed to the dialog,
            // compared without regard to case.
            var existingNames = _applicationHost.Sessions.Sessions
                .Select(item => item.DisplayName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var newName = RenameDeviceDialogService.ShowDialog(session.DisplayName, existingNames);
            // An empty result means the dialog was cancelled. The ordinal comparison means a
            // change in letter case alone still counts as a rename.
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(session.DisplayName, newName, StringComparison.Ordinal))
            {
                return;
            }

            var oldName = session.DisplayName;
            session.UpdateDisplayName(newName);
            UpdateDeviceConnectionVisual(deviceNode, session);
            NotifyCurrentSelectDeviceNameChanged(deviceNode);
            _workspace.StatusMessage = "已将 " + oldName + " 重命名为 " + newName;
            AutoSaveProject("重命名设备");
        }

        /// <summary>
        /// Nodes without children are left alone, so leaf pages never change their expanded state.
        /// </summary>
        [RelayCommand]
        private static void ExpandCurrentNode(TreeNodeModel? node)
        {
            if (node is not null && node.Children.Count > 0)
            {
                node.IsExpanded = true;
            }
        }

        [RelayCommand]
        private static void CollapseCurrentNode(TreeNodeModel? node)
        {
            if (node is not null && node.Children.Count > 0)
            {
                node.IsExpanded = false;
            }
        }

        /// <summary>
        /// Connects a single device on demand, with a dialog for transport errors. Monitoring is
        /// paused and the current link released within the 10 s preparation budget. The full read
        /// then runs under the 60 s connect timeout. A project auto-save follows only if the
        /// session ends up online.
        /// </summary>
        [RelayCommand]
        private async Task ConnectSelectedDeviceAsync(TreeNodeModel? targetNode)
        {
            var deviceNode = ResolveDeviceRoot(targetNode ?? SelectedNode);
            var session = GetSessionFromNode(deviceNode);
            if (deviceNode is null || session is null)
            {
                _workspace.StatusMessage = "未找到要连接的设备。";
                return;
            }

            // Declared outside a using statement so the lease is disposed in finally, after any
            // catch handler has shown its message.
            IDisposable? monitoringPauseLease = null;
            try
            {
                using var preparationTimeout = new CancellationTokenSource(ConnectPreparationTimeout);
                monitoringPauseLease = await _monitoringPauseCoordinatorService.PauseAsync(preparationTimeout.Token);
                // Any failure here, cancellation included, comes back wrapped as
                // InvalidOperationException. It therefore ends in the general catch below, not the
                // timeout branch.
                await ReleaseCurrentCommunicationBeforeConnectAsync(session, "连接前释放通讯", preparationTimeout.Token);
                if (!TryValidateSessionTransportReady(session, showDialog: true, out var transportMessage))
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    _workspace.StatusMessage = transportMessage ?? "连接 " + deviceNode.Header + " 失败";
                    return;
                }

                await ConnectSessionWithProgressAsync(session);
                UpdateDeviceConnectionVisual(deviceNode, session);
                if (session.IsOnline)
                {
                    AutoSaveProjectAfterOnlineRead(session, "连接读取参数");
                }
                _workspace.StatusMessage = session.IsOnline
                    ? F("Ui.Device.Connect.Success|已连接 {0}", deviceNode.Header)
                    : session.LastConnectionMessage ?? F("Ui.Device.Connect.StillOffline|{0} 当前仍为离线模式", deviceNode.Header);
            }
            catch (OperationCanceledException)
            {
                // Reached when the 60 s connect token or a cancellable wait is cancelled. The
                // session's own last message is preferred over the generic timeout hint.
                UpdateDeviceConnectionVisual(deviceNode, session);
                _workspace.StatusMessage = session.LastConnectionMessage ?? "连接 " + deviceNode.Header + " 超时，已自动中断，请检查通讯线、站号、波特率和通讯方式。";
                AppMessageBox.ShowInfo(_workspace.StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
            }
            catch (Exception exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                _workspace.StatusMessage = "连接 " + deviceNode.Header + " 失败：" + exception.Message;
                AppMessageBox.ShowInfo(_workspace.StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
            }
            finally
            {
                monitoringPauseLease?.Dispose();
            }
        }

        /// <summary>
        /// Disconnects without pausing monitoring. The node visual is refreshed on success and on
        /// failure so the tree shows the real state.
        /// </summary>
        [RelayCommand]
        private async Task DisconnectSelectedDeviceAsync(TreeNodeModel? targetNode)
        {
            var deviceNode = ResolveDeviceRoot(targetNode ?? SelectedNode);
            var session = GetSessionFromNode(deviceNode);
            if (deviceNode is null || session is null)
            {
                _workspace.StatusMessage = "未找到要断开的设备。";
                return;
            }

            try
            {
                await session.DisconnectAsync();
                UpdateDeviceConnectionVisual(deviceNode, session);
                _workspace.StatusMessage = "已断开 " + deviceNode.Header;
            }
            catch (Exception exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                _workspace.StatusMessage = "断开 " + deviceNode.Header + " 失败：" + exception.Message;
            }
        }

        /// <summary>
        /// Offline sessions are rejected with a dialog before any read. On failure the status line
        /// keeps whatever TryRefreshSessionAllParametersAsync wrote.
        /// </summary>
        [RelayCommand]
        private async Task RefreshSelectedDeviceParametersAsync()
        {
            var deviceNode = ResolveDeviceRoot(SelectedNode);
            var session = GetSessionFromNode(deviceNode);
            if (deviceNode is null || session is null)
            {
                _workspace.StatusMessage = "未找到要刷新的设备。";
                return;
            }

            if (IsOfflineSession(session))
            {
                ShowOfflineRefreshMessage(session.DisplayName + " 当前为离线模式，不能刷新设备参数。");
                _workspace.StatusMessage = session.DisplayName + " 当前为离线模式，未刷新参数。";
                return;
            }

            var success = await TryRefreshSessionAllParametersAsync(session, deviceNode, showOfflineDialog: true);
            _workspace.StatusMessage = success
                ? "已刷新 " + session.DisplayName + " 的全部参数"
                : _workspace.StatusMessage;
        }

        /// <summary>
        /// Refreshes every non-offline session in list order and names the offline ones in a single
        /// dialog. A failed refresh is added to the failure list only when the session has a
        /// LastConnectionMessage, so the failed count may be lower than the number of devices that
        /// did not succeed.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAllDevicesParametersAsync()
        {
            var sessions = _applicationHost.Sessions.Sessions.ToArray();
            if (sessions.Length == 0)
            {
                _workspace.StatusMessage = "当前没有可刷新的设备。";
                return;
            }

            var offlineNames = sessions.Where(IsOfflineSession).Select(session => session.DisplayName).ToArray();
            if (offlineNames.Length > 0)
            {
                ShowOfflineRefreshMessage("以下设备为离线模式，不能刷新设备参数：" + string.Join("、", offlineNames));
            }

            var successCount = 0;
            var failedMessages = new List<string>();
            foreach (var session in sessions.Where(session => !IsOfflineSession(session)))
            {
                var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                var success = await TryRefreshSessionAllParametersAsync(session, deviceNode, showOfflineDialog: false);
                if (success)
                {
                    successCount++;
                }
                else if (!string.IsNullOrWhiteSpace(session.LastConnectionMessage))
                {
                    failedMessages.Add(session.DisplayName + "：" + session.LastConnectionMessage);
                }
            }

            _workspace.StatusMessage = failedMessages.Count == 0
                ? $"已刷新 {successCount} 台设备参数，跳过离线 {offlineNames.Length} 台"
                : $"已刷新 {successCount} 台设备参数，跳过离线 {offlineNames.Length} 台，失败 {failedMessages.Count} 台：{string.Join("；", failedMessages)}";
        }

        /// <summary>
        /// Connects every session in turn. Each device gets its own monitoring pause, which ends
        /// when that device's iteration ends. Devices whose transport is unusable, or that do not
        /// answer a 1 s quick probe, are skipped before the long full-parameter read. Failures
        /// never stop the loop.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAllDevicesAsync()
        {
            var sessions = _applicationHost.Sessions.Sessions.ToArray();
            if (sessions.Length == 0)
            {
                _workspace.StatusMessage = "当前没有可连接的设备。";
                return;
            }

            var successCount = 0;
            var failedMessages = new List<string>();
            foreach (var session in sessions)
            {
                var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                try
                {
                    using var pauseLease = await _monitoringPauseCoordinatorService.PauseAsync();
                    await ReleaseCurrentCommunicationBeforeConnectAsync(session, "连接前释放通讯");
                    if (!TryValidateSessionTransportReady(session, showDialog: false, out var transportMessage))
                    {
                        UpdateDeviceConnectionVisual(deviceNode, session);
                        failedMessages.Add(transportMessage ?? session.DisplayName + " 串口不可用");
                        continue;
                    }

                    // Offline or already-online sessions pass the probe without being tried, so
                    // only unreachable configured devices are skipped here.
                    if (!await TryQuickProbeSessionBeforeConnectAsync(session))
                    {
                        UpdateDeviceConnectionVisual(deviceNode, session);
                        failedMessages.Add(session.LastConnectionMessage
                            ?? session.DisplayName + " 当前未响应，已跳过全参数读取");
                        continue;
                    }

                    await ConnectSessionWithProgressAsync(session);
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    if (session.IsOnline)
                    {
                        AutoSaveProjectAfterOnlineRead(session, "连接读取参数");
                        successCount++;
                    }
                    else
                    {
                        failedMessages.Add(session.LastConnectionMessage ?? session.DisplayName + " 当前仍为离线模式");
                    }
                }
                catch (Exception exception)
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    failedMessages.Add(session.DisplayName + "：" + exception.Message);
                }
            }

            _workspace.StatusMessage = failedMessages.Count == 0
                ? F("Ui.DeviceBatch.Connect.Success|已连接 {0} 台设备", successCount)
                : F("Ui.DeviceBatch.Connect.Partial|已连接 {0} 台设备，失败 {1} 台：{2}", successCount, failedMessages.Count, string.Join("；", failedMessages));
        }

        /// <summary>
        /// Public entry points so the toolbar can run the same batch commands as the tree menu.
        /// </summary>
        public Task ConnectAllDevicesFromToolbarAsync()
        {
            return ConnectAllDevicesAsync();
        }

        [RelayCommand]
        private async Task DisconnectAllDevicesAsync()
        {
            var sessions = _applicationHost.Sessions.Sessions.ToArray();
            if (sessions.Length == 0)
            {
                _workspace.StatusMessage = "当前没有可断开的设备。";
                return;
            }

            var successCount = 0;
            var failedMessages = new List<string>();
            foreach (var session in sessions)
            {
                var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                try
                {
                    await session.DisconnectAsync();
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    successCount++;
                }
                catch (Exception exception)
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    failedMessages.Add(session.DisplayName + "：" + exception.Message);
                }
            }

            _workspace.StatusMessage = failedMessages.Count == 0
                ? F("Ui.DeviceBatch.Disconnect.Success|已断开 {0} 台设备", successCount)
                : F("Ui.DeviceBatch.Disconnect.Partial|已断开 {0} 台设备，失败 {1} 台：{2}", successCount, failedMessages.Count, string.Join("；", failedMessages));
        }

        public Task DisconnectAllDevicesFromToolbarAsync()
        {
            return DisconnectAllDevicesAsync();
        }

        [RelayCommand]
        private void AddDeviceFromContextMenu()
        {
            ShowAddDeviceDialog();
        }

        /// <summary>
        /// Declared async void so it can be called from a command or a menu handler.
        /// AddDevicePlansAsync reports its own results through the status line.
        /// </summary>
        public async void ShowAddDeviceDialog()
        {
            var plans = ShowAddDevicePlansDialog();
            if (plans is null || plans.Count == 0)
            {
                _workspace.StatusMessage = "已取消添加设备。";
                return;
            }

            await AddDevicePlansAsync(plans);
        }

        public IReadOnlyList<OfflineDeviceCreationPlan>? ShowAddDevicePlansDialog()
        {
            return AddDeviceDialogService.ShowOfflineDialog(_applicationHost);
        }

        public NewProjectCreationPlan? ShowNewProjectDialog()
        {
            return AddDeviceDialogService.ShowNewProjectDialog(_applicationHost);
        }

        /// <summary>
        /// Creates an offline session and a tree node for each plan. If a plan asks for it, the
        /// device is then connected and read straight away. Failures are collected per plan and do
        /// not stop the others. Returns true only when at least one device was added, and only then
        /// is the project auto-saved.
        /// </summary>
        public async Task<bool> AddDevicePlansAsync(IReadOnlyList<OfflineDeviceCreationPlan>? plans)
        {
            var projectNode = TreeNodes.FirstOrDefault();
            if (projectNode is null)
            {
                _workspace.StatusMessage = "未找到项目根节点，无法添加设备。";
                return false;
            }

            // Taken before any session is created, so that adding devices to an empty project
            // opens the first device's function code page.
            var hasExistingDeviceBeforeAdd = _applicationHost.Sessions.Sessions.Count > 0;
            if (plans is null || plans.Count == 0)
            {
                _workspace.StatusMessage = "已取消添加设备。";
                return false;
            }

            TreeNodeModel? firstAddedDeviceNode = null;
            var addedNames = new List<string>();
            var failedMessages = new List<string>();
            var refreshMessages = new List<string>();

            foreach (var plan in plans)
            {
                try
                {
                    var catalog = _applicationHost.CatalogFactory.CreateCatalog(plan.CatalogDescriptor);
                    var session = _applicationHost.Sessions.CreateOfflineSession(plan.DisplayName, plan.Profile, catalog);
                    SubscribeSession(session);
                    var deviceNode = _treeFactory.CreateDeviceNode(
                        projectNode,
                        session,
                        _manufacturerUnlockedSessionIds.Contains(session.SessionId));
                    projectNode.Children.Add(deviceNode);
                    firstAddedDeviceNode ??= deviceNode;
                    addedNames.Add(plan.DisplayName);

                    // Failures of this first read do not undo the add. They only add a line to
                    // refreshMessages, which is reported at the end.
                    await TryLoadOnlineDeviceParametersAfterAddAsync(
                        plan,
                        session,
                        deviceNode,
                        refreshMessages);
                }
                catch (Exception exception)
                {
                    failedMessages.Add(plan.DisplayName + " 添加失败：" + exception.Message);
                }
            }

            projectNode.IsExpanded = true;
            // Runs even when later plans failed, as long as one device was added.
            if (!hasExistingDeviceBeforeAdd && firstAddedDeviceNode is not null)
            {
                OpenFirstFunctionCodePageAfterFirstAdd(firstAddedDeviceNode);
            }
            if (addedNames.Count == 0)
            {
                _workspace.StatusMessage = failedMessages.Count > 0
                    ? string.Join("；", failedMessages)
                    : "未添加任何设备。";
                return false;
            }

            _workspace.StatusMessage = BuildAddDeviceResultMessage(addedNames, failedMessages, refreshMessages);
            AutoSaveProject("添加设备");
            return true;
        }

        /// <summary>
        /// Disconnects every session that is not both offline and disconnected, before another
        /// project is loaded. A failure only changes the status line. The last failure wins, and
        /// the loop continues.
        /// </summary>
        public async Task DisconnectAllCommunicationsForProjectSwitchAsync()
        {
            var sessions = _applicationHost.Sessions.Sessions.ToArray();
            foreach (var session in sessions)
            {
                var deviceNode = FindDeviceNodeBySessionId(session.SessionId);
                if (session.Profile.Kind == ConnectionKind.Offline && session.ConnectionState == DeviceConnectionState.Disconnected)
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    continue;
                }

                try
                {
                    await session.DisconnectAsync();
                }
                catch (Exception exception)
                {
                    _workspace.StatusMessage = "断开 " + session.DisplayName + " 通讯失败：" + exception.Message;
                }
                finally
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                }
            }
        }

        /// <summary>
        /// Connects a freshly added session with the initialization progress dialog, when the plan
        /// asks for it. An offline result or an exception is turned into a message in
        /// refreshMessages, so the caller's add still counts as successful.
        /// </summary>
        private async Task TryLoadOnlineDeviceParametersAfterAddAsync(
            OfflineDeviceCreationPlan plan,
            IDeviceSession session,
            TreeNodeModel deviceNode,
            List<string> refreshMessages)
        {
            if (!ShouldRefreshOnlineDeviceAfterAdd(plan))
            {
                return;
            }

            try
            {
                await ParameterReadProgressDialogService.ShowAsync(
                    $"正在读取 {plan.DisplayName} 的参数",
                    progress => session.ConnectAsync(progress),
                    style: ParameterReadProgressDialogStyle.Initialization);

                UpdateDeviceConnectionVisual(deviceNode, session);
                if (session.IsOnline)
                {
                    AutoSaveProjectAfterOnlineRead(session, "添加后读取参数");
                    return;
                }

                var offlineMessage = session.LastConnectionMessage ?? "设备未在线，未能读取实际参数。";
                refreshMessages.Add(plan.DisplayName + " 已添加，但参数首刷失败：" + offlineMessage);
            }
            catch (Exception exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                refreshMessages.Add(plan.DisplayName + " 已添加，但参数首刷失败：" + exception.Message);
            }
        }

        private static bool ShouldRefreshOnlineDeviceAfterAdd(OfflineDeviceCreationPlan plan)
        {
            return plan.ShouldReadParametersAfterAdd;
        }

        /// <summary>
        /// Joins the parts with the full-width comma. For example, two added devices, one failure
        /// "X 添加失败：e" and no refresh messages give the translated two-device text, then "，", then
        /// the failure text.
        /// </summary>
        private static string BuildAddDeviceResultMessage(
            IReadOnlyCollection<string> addedNames,
            IReadOnlyCollection<string> failedMessages,
            IReadOnlyCollection<string> refreshMessages)
        {
            var parts = new List<string>();
            if (addedNames.Count == 1)
            {
                parts.Add(F("Ui.DeviceBatch.Add.Single|已添加 {0}", addedNames.First()));
            }
            else
            {
                parts.Add(F("Ui.DeviceBatch.Add.Success|已添加 {0} 台设备", addedNames.Count));
            }
            if (failedMessages.Count > 0)
            {
                parts.Add(string.Join("；", failedMessages));
            }
            if (refreshMessages.Count > 0)
            {
                parts.Add(string.Join("；", refreshMessages));
            }

            return string.Join("，", parts);
        }

        /// <summary>
        /// Same async void pattern as ShowAddDeviceDialog. The dialog returns the session IDs to
        /// delete, and an empty list counts as cancel.
        /// </summary>
        public async void ShowDeleteDeviceDialog()
        {
            var sessionIds = DeleteDeviceDialogService.ShowDialog(_applicationHost);
            if (sessionIds is null || sessionIds.Count == 0)
            {
                _workspace.StatusMessage = "已取消删除设备。";
                return;
            }

            await DeleteDevicesBySessionIdsAsync(sessionIds);
        }

        [RelayCommand]
        private void OpenDeleteDeviceDialog()
        {
            ShowDeleteDeviceDialog();
        }

        /// <summary>
        /// Deletes the given devices in a fixed order. First the selection is cleared if it lies
        /// inside a target device, then every document bound to those sessions is closed. Each
        /// device is then disconnected, its session removed and unsubscribed, its bold cleared if
        /// needed, and its node detached. A disconnect failure does not stop the removal. Only a
        /// failed RemoveSession keeps a device in the tree.
        /// </summary>
        public async Task DeleteDevicesBySessionIdsAsync(IReadOnlyCollection<string> sessionIds)
        {
            if (sessionIds is null || sessionIds.Count == 0)
            {
                _workspace.StatusMessage = "当前没有可删除的设备。";
                return;
            }

            // Blank IDs are dropped and duplicates differing only in case collapse, so a list of
            // only blanks is treated as nothing to delete.
            var sessionIdSet = sessionIds
                .Where(sessionId => !string.IsNullOrWhiteSpace(sessionId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (sessionIdSet.Count == 0)
            {
                _workspace.StatusMessage = "当前没有可删除的设备。";
                return;
            }

            var root = TreeNodes.FirstOrDefault();
            if (root is null)
            {
                _workspace.StatusMessage = "未找到项目根节点，无法删除设备。";
                return;
            }

            // Only direct Device children of the root are targets. IDs with no matching node are
            // ignored.
            var targetDevices = root.Children
                .Where(child => child.NodeType == "Device" &&
                                !string.IsNullOrWhiteSpace(child.SessionId) &&
                                sessionIdSet.Contains(child.SessionId!))
                .ToArray();

            if (targetDevices.Length == 0)
            {
                _workspace.StatusMessage = "未找到要删除的设备。";
                return;
            }

            if (SelectedNode is not null)
            {
                var selectedRoot = ResolveDeviceRoot(SelectedNode);
                if (!string.IsNullOrWhiteSpace(selectedRoot?.SessionId) &&
                    sessionIdSet.Contains(selectedRoot.SessionId!))
                {
                    SetSelectedTreeNode(null);
                }
            }

            // Documents are closed for the whole ID set before any session is disconnected or
            // removed.
            _workspace.CloseDocumentsForSessions(sessionIdSet);

            var deletedNames = new List<string>();
            var failedMessages = new List<string>();
            var cleanupMessages = new List<string>();
            foreach (var deviceNode in targetDevices)
            {
                if (string.IsNullOrWhiteSpace(deviceNode.SessionId))
                {
                    continue;
                }

                var session = GetSessionFromNode(deviceNode);
                var disconnectMessage = await TryDisconnectSessionBeforeRemoveAsync(deviceNode, session);
                if (!string.IsNullOrWhiteSpace(disconnectMessage))
                {
                    cleanupMessages.Add(disconnectMessage);
                }

                // If the host refuses the removal, the node and subscription stay, and the device
                // is reported as failed.
                if (!_applicationHost.Sessions.RemoveSession(deviceNode.SessionId))
                {
                    failedMessages.Add(deviceNode.Header + " 删除失败");
                    continue;
                }

                if (session is not null)
                {
                    UnsubscribeSession(session);
                }

                if (ReferenceEquals(CurrentSelectDevice, deviceNode))
                {
                    SetCurrentDeviceHighlight(null);
                }

                deviceNode.ParentNode?.Children.Remove(deviceNode);
                deletedNames.Add(deviceNode.Header);
            }

            if (deletedNames.Count == 0)
            {
                _workspace.StatusMessage = failedMessages.Count > 0 || cleanupMessages.Count > 0
                    ? string.Join("；", failedMessages.Concat(cleanupMessages))
                    : T("Ui.DeviceBatch.Delete.None|未删除任何设备。");
                return;
            }

            // Example: three devices requested, two deleted and one refused gives the partial text
            // with 2 and the failure text. Any disconnect messages are appended after "；".
            var resultMessage = failedMessages.Count == 0
                ? deletedNames.Count == 1
                    ? F("Ui.DeviceBatch.Delete.Single|已删除 {0}", deletedNames[0])
                    : F("Ui.DeviceBatch.Delete.Success|已删除 {0} 台设备", deletedNames.Count)
                : F("Ui.DeviceBatch.Delete.Partial|已删除 {0} 台设备，{1}", deletedNames.Count, string.Join("；", failedMessages));
            if (cleanupMessages.Count > 0)
            {
                resultMessage += "；" + string.Join("；", cleanupMessages);
            }

            _workspace.StatusMessage = resultMessage;
            AutoSaveProject("删除设备");
        }

        /// <summary>
        /// Appends the save error to the current status text, so callers set their own status
        /// message first and call this afterwards.
        /// </summary>
        private void AutoSaveProject(string operationName)
        {
            if (!_applicationHost.Projects.TryAutoSave(out _, out var error))
            {
                _workspace.StatusMessage = $"{_workspace.StatusMessage}；{operationName}后自动保存工程失败：{error}";
            }
        }

        /// <summary>
        /// Auto-saves only when the session is online. An offline result after a read therefore
        /// leaves the project file untouched.
        /// </summary>
        private void AutoSaveProjectAfterOnlineRead(IDeviceSession session, string operationName)
        {
            if (!session.IsOnline)
            {
                return;
            }

            AutoSaveProject(operationName);
        }

        /// <summary>
        /// Walks up ParentNode until it finds a node flagged as a device. Returns null for the
        /// project root and for nodes with no device ancestor, such as project-level pages.
        /// </summary>
        public TreeNodeModel? ResolveDeviceRoot(TreeNodeModel? node)
        {
            if (node is null)
            {
                return null;
            }

            if (node.IsDeviceNode)
            {
                return node;
            }

            return ResolveDeviceRoot(node.ParentNode);
        }

        /// <summary>
        /// Blank session IDs give null without asking the host.
        /// </summary>
        private IDeviceSession? GetSessionFromNode(TreeNodeModel? node)
        {
            return string.IsNullOrWhiteSpace(node?.SessionId) ? null : _applicationHost.Sessions.GetSession(node.SessionId);
        }

        /// <summary>
        /// Searches only the direct children of the first root node, matching Device nodes by
        /// session ID without regard to case.
        /// </summary>
        private TreeNodeModel? FindDeviceNodeBySessionId(string? sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            var root = TreeNodes.FirstOrDefault();
            return root?.Children.FirstOrDefault(node =>
                node.NodeType == "Device" &&
                string.Equals(node.SessionId, sessionId, StringComparison.OrdinalIgnoreCase));
        }

        private void NotifyCurrentSelectDeviceNameChanged(TreeNodeModel? deviceNode)
        {
            if (ReferenceEquals(CurrentSelectDevice, deviceNode))
            {
                OnPropertyChanged(nameof(CurrentSelectDeviceName));
            }
        }

        /// <summary>
        /// Refreshes header, online text and icon from the session. Because the header is rewritten
        /// here, renames and session updates show in the tree through the same call.
        /// </summary>
        private static void UpdateDeviceConnectionVisual(TreeNodeModel? deviceNode, IDeviceSession session)
        {
            if (deviceNode is null)
            {
                return;
            }

            deviceNode.Header = session.DisplayName;
            deviceNode.ConnectionText = session.IsOnline ? "在线" : "离线";
            // A session that is connecting already shows the connected icon. Connected alone is
            // not enough: the session must also report online.
            deviceNode.Icon = session.ConnectionState == DeviceConnectionState.Connecting || (session.ConnectionState == DeviceConnectionState.Connected && session.IsOnline)
                ? "/Inverter.UI;component/Image/connect.png"
                : "/Inverter.UI;component/Image/offLine.png";
        }

        /// <summary>
        /// Maps the three known section keys to their canonical spelling regardless of case.
        /// Anything else, null included, becomes CommunicationType. For example, "readwritetest"
        /// gives "ReadWriteTest", and "Foo" gives "CommunicationType".
        /// </summary>
        private static string NormalizeControlPanelSectionKey(string? sectionKey)
        {
            return string.Equals(sectionKey, "CommunicationGiven", StringComparison.OrdinalIgnoreCase)
                ? "CommunicationGiven"
                : string.Equals(sectionKey, "ReadWriteTest", StringComparison.OrdinalIgnoreCase)
                    ? "ReadWriteTest"
                    : string.Equals(sectionKey, "BaudRateSwitch", StringComparison.OrdinalIgnoreCase)
                    ? "BaudRateSwitch"
                    : "CommunicationType";
        }

        /// <summary>
        /// Looks through all descendants of the device, depth-first, for a ControlPanel node whose
        /// argument equals the section key.
        /// </summary>
        private static TreeNodeModel? FindControlPanelSectionNode(TreeNodeModel deviceNode, string sectionKey)
        {
            return EnumerateDescendants(deviceNode).FirstOrDefault(node =>
                string.Equals(node.PageKey, "ControlPanel", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(node.PageArgument, sectionKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects the node for a device page, or the device node when the page is not in the tree.
        /// It expands the path to it, bolds the device and makes it the current session. Returns
        /// false only when the session ID is blank or has no device node.
        /// </summary>
        private bool SelectPageNode(string? sessionId, string pageKey, string? pageArgument = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            var deviceNode = FindDeviceNodeBySessionId(sessionId);
            if (deviceNode is null)
            {
                return false;
            }

            var targetNode = FindPageNode(deviceNode, pageKey, pageArgument) ?? deviceNode;
            ExpandAncestorChain(targetNode);
            SetSelectedTreeNode(targetNode);
            SetCurrentDeviceHighlight(deviceNode);
            SyncCurrentSession(deviceNode);
            return true;
        }

        /// <summary>
        /// Side-effect-free mirror of SyncSelectionFromDocument, used to tell whether the active
        /// document already matches a clicked node. Returns null for a null or unlisted document. A
        /// device page not found in the tree maps to its device node.
        /// </summary>
        private TreeNodeModel? FindNodeForDocument(DockDocumentViewModel? document)
        {
            if (document is ControlPanelViewModel controlPanelDocument)
            {
                var sessionId = controlPanelDocument.SelectedDeviceOption?.Session?.SessionId;
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return null;
                }

                var deviceNode = FindDeviceNodeBySessionId(sessionId);
                return deviceNode is null
                    ? null
                    : FindControlPanelSectionNode(deviceNode, NormalizeControlPanelSectionKey(controlPanelDocument.SelectedSectionItem?.Key)) ?? deviceNode;
            }

            if (document is ParamConfigViewModel paramConfigDocument)
            {
                return FindPageNodeBySessionAndPage(paramConfigDocument.SessionId, "ParamConfig", paramConfigDocument.SelectedGroup);
            }

            if (document is FaultRecordViewModel faultRecordDocument)
            {
                return FindPageNodeBySessionAndPage(faultRecordDocument.CurrentSessionId, "FaultRecord");
            }

            if (document is CurveAcquisitionConfigViewModel curveDocument)
            {
                return FindPageNodeBySessionAndPage(curveDocument.SessionId, "CurveAcquisitionConfig");
            }

            if (document is OscillogramConfigViewModel oscillogramDocument)
            {
                return FindPageNodeBySessionAndPage(oscillogramDocument.SessionId, "OscillogramConfig");
            }

            if (document is ControlBlockDiagramViewModel controlBlockDiagramDocument)
            {
                return FindPageNodeBySessionAndPage(ParseSessionIdFromDocumentId(controlBlockDiagramDocument.Id, "ControlBlockDiagram"), "ControlBlockDiagram");
            }

            if (document is ParameterWizardViewModel parameterWizardDocument)
            {
                return FindPageNodeBySessionAndPage(ParseSessionIdFromDocumentId(parameterWizardDocument.Id, "ParameterWizard"), "ParameterWizard");
            }

            if (document is SelfLearningViewModel selfLearningDocument)
            {
                return FindPageNodeBySessionAndPage(selfLearningDocument.SessionId, "SelfLearning");
            }

            if (document is MultiRecipeExportViewModel)
            {
                return FindProjectPageNode("MultiRecipeExport");
            }

            if (document is MultiRecipeDownloadViewModel)
            {
                return FindProjectPageNode("MultiRecipeDownload");
            }

            return null;
        }

        /// <summary>
        /// Like SelectPageNode without changing selection. A known device with no matching page
        /// returns the device node, not null.
        /// </summary>
        private TreeNodeModel? FindPageNodeBySessionAndPage(string? sessionId, string pageKey, string? pageArgument = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            var deviceNode = FindDeviceNodeBySessionId(sessionId);
            return deviceNode is null ? null : FindPageNode(deviceNode, pageKey, pageArgument) ?? deviceNode;
        }

        /// <summary>
        /// ParamConfig pages are matched by group name, with manufacturer arguments unwrapped on
        /// both sides. A manufacturer page and a normal page for the same group therefore select
        /// the same tree node. A blank group matches only the ParamConfig node that has no
        /// argument.
        /// </summary>
        private static TreeNodeModel? FindPageNode(TreeNodeModel deviceNode, string pageKey, string? pageArgument = null)
        {
            if (string.Equals(pageKey, "ParamConfig", StringComparison.OrdinalIgnoreCase))
            {
                var normalizedGroup = NormalizeParamConfigTreeArgument(pageArgument);
                if (string.IsNullOrWhiteSpace(normalizedGroup))
                {
                    return EnumerateDescendants(deviceNode).FirstOrDefault(node =>
                        string.Equals(node.PageKey, "ParamConfig", StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrWhiteSpace(node.PageArgument));
                }

                return EnumerateDescendants(deviceNode).FirstOrDefault(node =>
                    string.Equals(node.PageKey, "ParamConfig", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                        NormalizeParamConfigTreeArgument(node.PageArgument),
                        normalizedGroup,
                        StringComparison.OrdinalIgnoreCase));
            }

            // For other pages a blank argument matches the first node with the page key, whatever
            // its argument. Otherwise both key and argument must match without regard to case.
            return EnumerateDescendants(deviceNode).FirstOrDefault(node =>
                string.Equals(node.PageKey, pageKey, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(pageArgument) || string.Equals(node.PageArgument, pageArgument, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Returns the group inside a manufacturer page argument, or the argument itself. Blank
        /// input gives null, so callers can test one value for "no group".
        /// </summary>
        private static string? NormalizeParamConfigTreeArgument(string? selectedGroup)
        {
            if (ParamConfigViewModel.TryParseManufacturerPageArgument(selectedGroup, out var manufacturerGroup))
            {
                return manufacturerGroup;
            }

            return string.IsNullOrWhiteSpace(selectedGroup) ? null : selectedGroup;
        }

        /// <summary>
        /// Nothing is selected when no group was known, so the tree keeps its current selection.
        /// </summary>
        private void RestoreParameterGroupTreeSelection(string sessionId, string? selectedGroup)
        {
            if (string.IsNullOrWhiteSpace(selectedGroup))
            {
                return;
            }

            SelectPageNode(sessionId, "ParamConfig", selectedGroup);
        }

        /// <summary>
        /// Expands the path to a project-level page node and selects it. The current device and
        /// session are left unchanged.
        /// </summary>
        private bool SelectProjectPageNode(string pageKey)
        {
            var node = FindProjectPageNode(pageKey);
            if (node is null)
            {
                return false;
            }

            ExpandAncestorChain(node);
            SetSelectedTreeNode(node);
            return true;
        }

        /// <summary>
        /// Only the root's direct children are searched. Project pages are not nested.
        /// </summary>
        private TreeNodeModel? FindProjectPageNode(string pageKey)
        {
            if (string.IsNullOrWhiteSpace(pageKey))
            {
                return null;
            }

            var projectRoot = TreeNodes.FirstOrDefault();
            return projectRoot?.Children.FirstOrDefault(node =>
                string.Equals(node.PageKey, pageKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Expands the node itself and every ancestor up to the root, so the node is visible in the
        /// tree.
        /// </summary>
        private static void ExpandAncestorChain(TreeNodeModel? node)
        {
            var current = node;
            while (current is not null)
            {
                current.IsExpanded = true;
                current = current.ParentNode;
            }
        }

        /// <summary>
        /// Lazy pre-order walk: each child comes before its own descendants. FirstOrDefault over it
        /// therefore returns the shallowest match in the first matching branch and stops there.
        /// </summary>
        private static IEnumerable<TreeNodeModel> EnumerateDescendants(TreeNodeModel node)
        {
            foreach (var child in node.Children)
            {
                yield return child;
                foreach (var descendant in EnumerateDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Expects IDs of the form "PageKey:sessionId", with the prefix compared without regard to
        /// case. For example, "ParameterWizard:abc" with key "ParameterWizard" gives "abc". A
        /// different or missing prefix gives null.
        /// </summary>
        private static string? ParseSessionIdFromDocumentId(string? documentId, string expectedPageKey)
        {
            if (string.IsNullOrWhiteSpace(documentId) || !documentId.StartsWith(expectedPageKey + ":", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return documentId[(expectedPageKey.Length + 1)..];
        }

        /// <summary>
        /// Moves the bold marker from the old current device to the new one. Passing the same node
        /// does nothing, and null just clears the bold device.
        /// </summary>
        public void SetCurrentDeviceHighlight(TreeNodeModel? deviceNode)
        {
            if (ReferenceEquals(CurrentSelectDevice, deviceNode))
            {
                return;
            }

            if (CurrentSelectDevice is not null)
            {
                CurrentSelectDevice.IsBold = FontWeights.Normal;
            }

            if (deviceNode is not null)
            {
                deviceNode.IsBold = FontWeights.Bold;
            }

            CurrentSelectDevice = deviceNode;
        }

        /// <summary>
        /// Nodes outside any device, such as the project root, leave the current device and session
        /// unchanged.
        /// </summary>
        private void UpdateLockedDeviceFromNode(TreeNodeModel? node)
        {
            var deviceRoot = ResolveDeviceRoot(node);
            if (deviceRoot is null)
            {
                return;
            }

            SetCurrentDeviceHighlight(deviceRoot);
            SyncCurrentSession(deviceRoot);
        }

        /// <summary>
        /// Changes the host's current session to this device and auto-saves the project. The ID
        /// comparison is exact, and a match skips both the change and the save.
        /// </summary>
        private void SyncCurrentSession(TreeNodeModel? deviceNode)
        {
            if (string.IsNullOrWhiteSpace(deviceNode?.SessionId))
            {
                return;
            }

            if (_applicationHost.Sessions.CurrentSession?.SessionId == deviceNode.SessionId)
            {
                return;
            }

            _applicationHost.Sessions.SetCurrentSession(deviceNode.SessionId);
            AutoSaveProject("切换主轴");
        }

        /// <summary>
        /// Only the device's direct children are searched for the ParamConfig node without an
        /// argument. Activating it goes through ActivateNode, so selection, current session and
        /// document opening all follow the normal click path.
        /// </summary>
        private void OpenFirstFunctionCodePageAfterFirstAdd(TreeNodeModel deviceNode)
        {
            deviceNode.IsExpanded = true;
            SetCurrentDeviceHighlight(deviceNode);
            SyncCurrentSession(deviceNode);

            var functionCodeNode = deviceNode.Children.FirstOrDefault(child =>
                string.Equals(child.PageKey, "ParamConfig", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(child.PageArgument));
            var targetNode = functionCodeNode ?? deviceNode;
            if (functionCodeNode is not null)
            {
                functionCodeNode.IsExpanded = true;
            }

            ActivateNode(targetNode);
        }

        /// <summary>
        /// Returns a message only when disconnecting throws, so the caller can still remove the
        /// device and report the cleanup problem. A missing session or an offline, disconnected one
        /// needs no disconnect.
        /// </summary>
        private static async Task<string?> TryDisconnectSessionBeforeRemoveAsync(TreeNodeModel deviceNode, IDeviceSession? session)
        {
            if (session is null)
            {
                return null;
            }

            if (session.Profile.Kind == ConnectionKind.Offline && session.ConnectionState == DeviceConnectionState.Disconnected)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                return null;
            }

            try
            {
                await session.DisconnectAsync();
                UpdateDeviceConnectionVisual(deviceNode, session);
                return null;
            }
            catch (Exception exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                return session.DisplayName + " 删除前断开连接失败：" + exception.Message;
            }
        }

        /// <summary>
        /// Offline-configured sessions connect directly, with no dialog and no timeout. Others run
        /// inside the initialization progress dialog under the shared 60 s token, whose
        /// cancellation the caller must handle.
        /// </summary>
        private static async Task ConnectSessionWithProgressAsync(IDeviceSession session)
        {
            if (session.ConfiguredProfile.Kind == ConnectionKind.Offline)
            {
                await session.ConnectAsync();
                return;
            }

            using var timeout = new CancellationTokenSource(ConnectTimeout);
            await ParameterReadProgressDialogService.ShowAsync(
                $"正在读取 {session.DisplayName} 的全部参数",
                progress => session.ConnectAsync(
                    progress,
                    timeout.Token),
                style: ParameterReadProgressDialogStyle.Initialization);
        }

        /// <summary>
        /// Startup connect for one session. A 1 s probe with the quick profile runs first. Only a
        /// device that answers gets the full read with its normal configured profile, and only an
        /// online result counts as success. Every exception becomes false, and the configured
        /// profile is put back in finally whatever happened.
        /// </summary>
        private async Task<bool> TryAutoConnectStartupSessionAsync(IDeviceSession session, TreeNodeModel? deviceNode)
        {
            if (session.ConfiguredProfile.Kind == ConnectionKind.Offline)
            {
                return false;
            }

            var originalProfile = session.ConfiguredProfile;
            var quickConnectProfile = BuildStartupQuickConnectProfile(originalProfile);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                if (!await session.ProbeConnectionAsync(quickConnectProfile, timeout.Token))
                {
                    return false;
                }

                try
                {
                    // The full connect runs with the unchanged configured profile, so the
                    // shortened timeouts of the quick profile apply only to the probe.
                    session.UpdateConfiguredProfile(originalProfile);
                    await ParameterReadProgressDialogService.ShowAsync(
                        $"正在读取 {session.DisplayName} 的全部参数",
                        progress => session.ConnectAsync(progress),
                        style: ParameterReadProgressDialogStyle.Initialization);

                    if (!session.IsOnline)
                    {
                        return false;
                    }

                    AutoSaveProjectAfterOnlineRead(session, "启动自动读取参数");
                    return true;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    return false;
                }
            }
            catch (Exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                return false;
            }
            finally
            {
                session.UpdateConfiguredProfile(originalProfile);
            }
        }

        /// <summary>
        /// Returns a copy of the profile for a fast reachability check: one retry, and for serial
        /// links read and write timeouts capped at 150 ms and 200 ms. For example, timeouts of 500
        /// and 1000 become 150 and 200, while 100 and 120 stay as they are.
        /// </summary>
        private static ConnectionProfile BuildStartupQuickConnectProfile(ConnectionProfile profile)
        {
            if (!profile.UsesSerialTransport)
            {
                return profile with
                {
                    RetryCount = 1
                };
            }

            return profile with
            {
                RetryCount = 1,
                SerialPort = profile.SerialPort with
                {
                    ReadTimeoutMilliseconds = Math.Min(profile.SerialPort.ReadTimeoutMilliseconds, 150),
                    WriteTimeoutMilliseconds = Math.Min(profile.SerialPort.WriteTimeoutMilliseconds, 200)
                }
            };
        }

        /// <summary>
        /// Offline-configured and already-online sessions pass without a probe. Others must answer
        /// the quick profile within 1 s.
        /// </summary>
        private static async Task<bool> TryQuickProbeSessionBeforeConnectAsync(IDeviceSession session)
        {
            if (session.ConfiguredProfile.Kind == ConnectionKind.Offline || session.IsOnline)
            {
                return true;
            }

            var quickConnectProfile = BuildStartupQuickConnectProfile(session.ConfiguredProfile);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            return await session.ProbeConnectionAsync(quickConnectProfile, timeout.Token);
        }

        /// <summary>
        /// Reads all regular function-group parameters of a session. It refuses offline sessions,
        /// and sessions still loading parameters, before taking a monitoring pause. Transport
        /// problems show a dialog only when showOfflineDialog is set. Success returns true and,
        /// unless autoSaveProject is false, auto-saves when the session is online.
        /// </summary>
        private async Task<bool> TryRefreshSessionAllParametersAsync(IDeviceSession session, TreeNodeModel? deviceNode, bool showOfflineDialog, bool autoSaveProject = true)
        {
            if (IsOfflineSession(session))
            {
                if (showOfflineDialog)
                {
                    ShowOfflineRefreshMessage(session.DisplayName + " 当前为离线模式，不能刷新设备参数。");
                }

                UpdateDeviceConnectionVisual(deviceNode, session);
                return false;
            }

            // No read is started while one is in progress. The caller sees false with a "please
            // wait" status.
            if (session.IsActualParameterLoading)
            {
                _workspace.StatusMessage = session.DisplayName + " 正在读取参数，请稍候。";
                return false;
            }

            try
            {
                using var pauseLease = await _monitoringPauseCoordinatorService.PauseAsync();
                if (!TryValidateSessionTransportReady(session, showOfflineDialog, out var transportMessage))
                {
                    UpdateDeviceConnectionVisual(deviceNode, session);
                    _workspace.StatusMessage = transportMessage ?? "刷新 " + session.DisplayName + " 参数失败。";
                    return false;
                }

                await ParameterReadProgressDialogService.ShowAsync(
                    $"正在读取 {session.DisplayName} 的全部参数",
                    progress => session.RefreshAsync(
                        GetNormalRefreshDefinitions(session),
                        progress),
                    style: ParameterReadProgressDialogStyle.DownloadProgress);

                session.Runtime.DiscardPending();

                UpdateDeviceConnectionVisual(deviceNode, session);
                if (autoSaveProject)
                {
                    AutoSaveProjectAfterOnlineRead(session, "刷新参数");
                }

                return true;
            }
            catch (Exception exception)
            {
                UpdateDeviceConnectionVisual(deviceNode, session);
                _workspace.StatusMessage = "刷新 " + session.DisplayName + " 参数失败：" + exception.Message;
                return false;
            }
        }

        private static IReadOnlyList<ParameterDefinition> GetNormalRefreshDefinitions(IDeviceSession session)
        {
            return session.Catalog.Definitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                .ToArray();
        }

        /// <summary>
        /// Selects definitions present only in the full catalog, not in the regular list, and still
        /// in a function group. For example, regular keys {A} and all keys {A, B} in function
        /// groups give [B].
        /// </summary>
        private static IReadOnlyList<ParameterDefinition> GetManufacturerRefreshDefinitions(IDeviceSession session)
        {
            var normalParameterKeys = session.Catalog.Definitions
                .Select(definition => definition.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return session.Catalog.AllDefinitions
                .Where(definition =>
                    !normalParameterKeys.Contains(definition.Key) &&
                    ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                .ToArray();
        }

        /// <summary>
        /// A session counts as offline if either its current profile or its configured profile is
        /// Offline.
        /// </summary>
        private static bool IsOfflineSession(IDeviceSession session)
        {
            return session.Profile.Kind == ConnectionKind.Offline || session.ConfiguredProfile.Kind == ConnectionKind.Offline;
        }

        private static void ShowOfflineRefreshMessage(string message)
        {
            AppMessageBox.ShowInfo(message, "刷新参数");
        }

        /// <summary>
        /// Delegates validation to the transport service. A dialog is shown only when showDialog is
        /// true and the service gave a non-empty message. The message is returned either way so
        /// callers can put it in the status line.
        /// </summary>
        private static bool TryValidateSessionTransportReady(
            IDeviceSession session,
            bool showDialog,
            out string? message)
        {
            var result = SessionTransportValidationService.TryValidateSessionTransportReady(session, out message);
            if (!result && !string.IsNullOrWhiteSpace(message))
            {
                ShowTransportValidationMessage(showDialog, message);
            }

            return result;
        }

        private static void ShowTransportValidationMessage(bool showDialog, string message)
        {
            if (!showDialog)
            {
                return;
            }

            AppMessageBox.ShowInfo(message, "连接设备");
        }

        /// <summary>
        /// Disconnects a session that is online or not fully disconnected, so the following connect
        /// starts from a closed link. Serial-port profiles wait a further 150 ms after
        /// disconnecting. Any failure is rethrown as InvalidOperationException with operationName
        /// at the start of its message.
        /// </summary>
        private static async Task ReleaseCurrentCommunicationBeforeConnectAsync(
            IDeviceSession session,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (!session.IsOnline &&
                session.ConnectionState == DeviceConnectionState.Disconnected)
            {
                return;
            }

            try
            {
                await session.DisconnectAsync(cancellationToken);
                if (session.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
                {
                    await Task.Delay(150, cancellationToken);
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"{operationName}失败：{exception.Message}", exception);
            }
        }

        /// <summary>
        /// Starts the bundled firmware tool from the Tool/Firmware folder of the application
        /// directory, unless that executable is missing or already running. The UI language is
        /// passed as an argument.
        /// </summary>
        public void OpenLocalBurnTool()
        {
            var executablePath = ResolveLocalBurnToolPath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                _workspace.StatusMessage = "未找到本地烧录工具 FM_Update.exe。";
                AppMessageBox.ShowInfo("未找到本地烧录工具 FM_Update.exe。", "本地烧录工具");
                return;
            }

            if (IsExternalToolRunning(executablePath))
            {
                _workspace.StatusMessage = "本地烧录工具已打开。";
                return;
            }

            try
            {
                var language = UiLanguageService.Instance.IsEnglish ? "en" : "zh-CHS";
                // UseShellExecute must be false for ArgumentList and Environment to apply. The
                // compatibility-layer variable asks Windows to run the tool with the caller's
                // rights instead of prompting for elevation.
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    ArgumentList = { "SetTool", "VFD", "SetLang", language },
                    Environment =
                    {
                        ["__COMPAT_LAYER"] = "RunAsInvoker"
                    }
                });
                _workspace.StatusMessage = "已打开本地烧录工具。";
            }
            catch (Exception)
            {
                _workspace.StatusMessage = "打开本地烧录工具失败。";
                AppMessageBox.ShowInfo("打开本地烧录工具失败。", "本地烧录工具");
            }
        }

        private static string? ResolveLocalBurnToolPath()
        {
            var candidatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tool", "Firmware", "FM_Update.exe");

            return File.Exists(candidatePath) ? candidatePath : null;
        }

        /// <summary>
        /// Matches processes by file name first, then by full executable path. If reading a
        /// process's main module throws, for example across bitness or privilege levels, that
        /// process is treated as the tool, so no second copy is started.
        /// </summary>
        private static bool IsExternalToolRunning(string executablePath)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
                finally
                {
                    process.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Re-attaches the update handler to every session after the list changes. SubscribeSession
        /// removes before adding, so existing sessions are not subscribed twice.
        /// </summary>
        private void Sessions_SessionsChanged(object? sender, EventArgs e)
        {
            foreach (var session in _applicationHost.Sessions.Sessions)
            {
                SubscribeSession(session);
            }
        }

        /// <summary>
        /// Removing first keeps exactly one subscription per session, however often this runs.
        /// </summary>
        private void SubscribeSession(IDeviceSession session)
        {
            session.SessionUpdated -= Session_SessionUpdated;
            session.SessionUpdated += Session_SessionUpdated;
        }

        private static void UnsubscribeSession(IDeviceSession session)
        {
            session.SessionUpdated -= Session_SessionUpdated;
        }

        /// <summary>
        /// Static handler shared by all sessions. It moves itself onto the UI thread when raised
        /// elsewhere, finds the live LeftMenuViewModel through the view model manager, and
        /// refreshes that session's node and the shown device name. If no instance is registered,
        /// it does nothing.
        /// </summary>
        private static void Session_SessionUpdated(object? sender, EventArgs e)
        {
            if (sender is not IDeviceSession session)
            {
                return;
            }

            // Off the UI thread, the same handler is queued on the dispatcher with the session as
            // sender, so the second call passes this check.
            if (Application.Current?.Dispatcher.CheckAccess() == false)
            {
                Application.Current.Dispatcher.BeginInvoke(() => Session_SessionUpdated(session, EventArgs.Empty));
                return;
            }

            if (!ViewModelManager.Instance.TryGet<LeftMenuViewModel>(out var leftMenuViewModel))
            {
                return;
            }

            var deviceNode = leftMenuViewModel.FindDeviceNodeBySessionId(session.SessionId);
            UpdateDeviceConnectionVisual(deviceNode, session);
            leftMenuViewModel.NotifyCurrentSelectDeviceNameChanged(deviceNode);
        }
    }
}
#pragma warning restore MVVMTK0034 // Direct field reference to [ObservableProperty] backing field
