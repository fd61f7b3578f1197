/*
 * Shows the status parameters of one device session as a list of rows, with a second tab listing
 * the rows the user has checked as favorites. A navigation request resolves a session, subscribes
 * to its SessionUpdated event, builds rows from the catalog's status definitions and their runtime
 * values, and attaches the monitor service to that session. Later updates are marshalled to the UI
 * dispatcher and either rebuild the rows or push fresh values into the existing ones. Favorite
 * keys are stored per session ID, so they survive row rebuilds and session switches. Two tab flags
 * are kept mutually exclusive and decide which collection ParameterRows copies.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Navigation;
using Inverter.UI.Localization;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.ViewModel.ParamConfig;
using Inverter.Project.Host;

namespace Inverter.UI.ViewModel.StatusParam;

/// <summary>
/// 独立状态参数页实现。
/// </summary>
public partial class StatusParamViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Favorite parameter keys per session ID, compared case-insensitively; a blank ID is stored
    /// under the empty string. It outlives every row rebuild, which is how check marks are restored
    /// in CreateParameterRow.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _favoriteKeysBySession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="StatusParamViewModel"/> class.
    /// </summary>
    /// <param name="applicationHost">应用宿主实例。</param>
    /// <param name="statusMonitorService">状态监控服务实例。</param>
    /// <param name="request">请求对象。</param>
    public StatusParamViewModel(
        InverterApplicationHost applicationHost,
        StatusMonitorBackgroundService statusMonitorService,
        DocumentNavigationRequest request)
        : base(PageKey, ComposeTitle(request.DeviceName), request.ResolveRegion(DockDocumentRegion.Right))
    {
        _applicationHost = applicationHost;
        _statusMonitorService = statusMonitorService;
        // Any change of the host's current session re-navigates this page to that session, even if
        // the page was opened for a specific session ID.
        _applicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
        ApplyNavigation(request);
    }

    /// <summary>
    /// 获取目标会话编号。
    /// </summary>
    public string SessionId { get; private set; }

    /// <summary>
    /// 应用导航请求并刷新文档内容。
    /// </summary>
    /// <param name="request">请求对象。</param>
    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        // The requested ID is stored first so that BelongsToSession still matches the request when
        // no session resolves.
        SessionId = request.SessionId;
        _navigationDeviceName = request.DeviceName;
        BindSession(ResolveSession(request));
        if (_session is null)
        {
            _statusMonitorService.Stop();
            ResetToEmptyState(request.DeviceName);
            return;
        }

        // Replaced with the session's own ID once one is bound.
        SessionId = _session.SessionId;
        Title = ComposeTitle(_session.DisplayName);
        DeviceDisplayName = _session.DisplayName;
        ConnectionStateText = ResolveConnectionStateText(_session);
        BuildRows();
        SyncMonitorWorker();
    }

    /// <summary>
    /// 判断文档是否属于指定设备会话。
    /// </summary>
    /// <param name="sessionId">会话编号。</param>
    /// <returns>属于返回 <c>true</c>。</returns>
    public override bool BelongsToSession(string sessionId)
        => !string.IsNullOrWhiteSpace(SessionId)
           && string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase);

    private IDeviceSession ResolveSession(DocumentNavigationRequest request)
    {
        // A blank SessionId in the request falls back to whatever session is current on the host.
        if (!string.IsNullOrWhiteSpace(request.SessionId))
        {
            return _applicationHost.Sessions.GetSession(request.SessionId);
        }

        return _applicationHost.Sessions.CurrentSession;
    }

    private void BuildRows()
    {
        // Old rows are unhooked before they are replaced; otherwise their handlers would stay
        // attached and a later check change on a discarded row would still edit the favorite set.
        UnsubscribeRowEvents(_allParameterRows);
        if (_session is null)
        {
            _allParameterRows = new ObservableCollection<ParameterRowViewModel>();
            ParameterRows = new ObservableCollection<ParameterRowViewModel>();
            FavoriteParameterRows = new ObservableCollection<ParameterRowViewModel>();
            _rowIndex = new Dictionary<string, ParameterRowViewModel>(StringComparer.OrdinalIgnoreCase);
            ParameterCount = 0;
            return;
        }

        var favoriteKeys = GetOrCreateFavoriteKeys(_session.SessionId);
        var definitions = StatusParameterDefinitionResolver.GetDefinitions(_session.Catalog);
        var rows = definitions
            .Select(definition => CreateParameterRow(definition, favoriteKeys))
            .ToList();
        // Handlers are attached only after the rows exist, so setting IsChecked in the row
        // initializer does not fire ParameterRow_PropertyChanged.
        SubscribeRowEvents(rows);
        _allParameterRows = new ObservableCollection<ParameterRowViewModel>(rows);
        // ToDictionary throws if two definitions share a key, ignoring case.
        _rowIndex = rows.ToDictionary(row => row.Key, StringComparer.OrdinalIgnoreCase);
        ParameterCount = rows.Count;
        // The decimal-point mode is stored so SynchronizeRowsFromRuntime can reapply units only
        // when the mode changes.
        _appliedDecimalPointMode = ResolveDecimalPointUnitMode(_session);
        ApplyDecimalPointUnitsToRows(_allParameterRows, _appliedDecimalPointMode);
        // Favorites must be refreshed before the displayed rows, because the favorite tab copies
        // FavoriteParameterRows.
        RefreshFavoriteRows();
        RefreshDisplayedRows();
    }

    private ParameterRowViewModel CreateParameterRow(
        ParameterDefinition definition,
        ISet<string> favoriteKeys)
    {
        if (_session is null)
        {
            throw new InvalidOperationException(T("Ui.StatusParam.NoSessionForRow|当前没有可用会话，无法创建监控参数行。"));
        }

        // The return value is ignored, so a key with no runtime value yields the default of the
        // out type.
        _session.Runtime.TryGetActualValue(definition.Key, out var actualValue);

        // The row gets null for its two middle arguments and an empty callback, so anything it
        // reports through that callback is discarded.
        return new ParameterRowViewModel(
            definition,
            actualValue,
            null,
            null,
            static (value, updatedAt) => { })
        {
            IsChecked = favoriteKeys.Contains(definition.Key)
        };
    }

    private void RefreshDisplayedRows()
    {
        // A new collection is assigned each time rather than edited in place, so the generated
        // property raises a change notification and the view rebinds.
        ParameterRows = IsFavoriteTabSelected
            ? new ObservableCollection<ParameterRowViewModel>(FavoriteParameterRows)
            : new ObservableCollection<ParameterRowViewModel>(_allParameterRows);
    }

    private void RefreshFavoriteRows()
    {
        FavoriteParameterRows = new ObservableCollection<ParameterRowViewModel>(
            _allParameterRows.Where(row => row.IsChecked));
    }

    private HashSet<string> GetOrCreateFavoriteKeys(string sessionId)
    {
        var key = string.IsNullOrWhiteSpace(sessionId) ? string.Empty : sessionId;
        if (!_favoriteKeysBySession.TryGetValue(key, out var keys))
        {
            keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _favoriteKeysBySession[key] = keys;
        }

        return keys;
    }

    /// <summary>
    /// Clears every row collection and index, and forces the current tab to be selected. _session
    /// has already been set to null by BindSession at this point.
    /// </summary>
    private void ResetToEmptyState(string deviceName)
    {
        UnsubscribeRowEvents(_allParameterRows);
        Title = ComposeTitle(deviceName);
        DeviceDisplayName = string.IsNullOrWhiteSpace(deviceName) ? T("Ui.StatusParam.NoDevice|未锁定设备") : deviceName;
        ConnectionStateText = T("Ui.StatusParam.NoDevice|未锁定设备");
        _allParameterRows = new ObservableCollection<ParameterRowViewModel>();
        ParameterRows = new ObservableCollection<ParameterRowViewModel>();
        FavoriteParameterRows = new ObservableCollection<ParameterRowViewModel>();
        _rowIndex = new Dictionary<string, ParameterRowViewModel>(StringComparer.OrdinalIgnoreCase);
        ParameterCount = 0;
        IsCurrentTabSelected = true;
        IsFavoriteTabSelected = false;
    }

    private void Sessions_CurrentSessionChanged(object sender, EventArgs e)
    {
        var session = _applicationHost.Sessions.CurrentSession;
        // A null current session produces a request with no ID or name, which leads
        // ApplyNavigation into ResetToEmptyState.
        ApplyNavigation(new DocumentNavigationRequest(
            PageKey,
            session?.DisplayName,
            session?.SessionId,
            PreferredRegion: Region));
    }

    private void BindSession(IDeviceSession? session)
    {
        // Binding the same session again is a no-op, so re-navigating to it never adds a second
        // SessionUpdated handler.
        if (ReferenceEquals(_session, session))
        {
            return;
        }

        if (_session is not null)
        {
            _session.SessionUpdated -= Session_SessionUpdated;
        }

        _session = session;

        if (_session is not null)
        {
            _session.SessionUpdated += Session_SessionUpdated;
        }
    }

    private void SubscribeRowEvents(IEnumerable<ParameterRowViewModel> rows)
    {
        foreach (var row in rows)
        {
            row.PropertyChanged += ParameterRow_PropertyChanged;
        }
    }

    private void UnsubscribeRowEvents(IEnumerable<ParameterRowViewModel> rows)
    {
        foreach (var row in rows)
        {
            row.PropertyChanged -= ParameterRow_PropertyChanged;
        }
    }

    private void ParameterRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only check-box changes matter here; all other row property changes are ignored.
        if (!string.Equals(e.PropertyName, nameof(ParameterRowViewModel.IsChecked), StringComparison.Ordinal) ||
            sender is not ParameterRowViewModel row)
        {
            return;
        }

        // The key set comes from the bound session, falling back to the navigation SessionId and
        // then to the empty key.
        var favoriteKeys = GetOrCreateFavoriteKeys(_session?.SessionId ?? SessionId ?? string.Empty);
        if (row.IsChecked)
        {
            favoriteKeys.Add(row.Key);
        }
        else
        {
            favoriteKeys.Remove(row.Key);
        }

        RefreshFavoriteRows();
        RefreshDisplayedRows();
    }

    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        // SessionUpdated may be raised off the UI thread. With a WPF dispatcher the refresh is
        // queued asynchronously; without one, for example with no Application, it runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            RefreshFromBoundSession();
            return;
        }

        dispatcher.BeginInvoke(RefreshFromBoundSession);
    }

    private void RefreshFromBoundSession()
    {
        // Because the refresh is queued, the page may have been reset or disposed before it runs.
        if (_session is null)
        {
            return;
        }

        ConnectionStateText = ResolveConnectionStateText(_session);
        SynchronizeRowsFromRuntime();
    }

    private static string ResolveConnectionStateText(IDeviceSession session)
    {
        if (session.IsOnline)
        {
            return T("Ui.StatusParam.Online|在线");
        }

        // A non-empty LastConnectionMessage is itself passed through T, so it is treated as a
        // key-with-fallback string.
        return string.IsNullOrWhiteSpace(session.LastConnectionMessage)
            ? T("Ui.StatusParam.Offline|离线")
            : F("Ui.StatusParam.OfflineReason|离线：{0}", T(session.LastConnectionMessage));
    }

    private void SynchronizeRowsFromRuntime()
    {
        if (_session is null)
        {
            return;
        }

        var definitions = StatusParameterDefinitionResolver.GetDefinitions(_session.Catalog);
        // A change in the definition set triggers a full rebuild instead of a value sync. For
        // example, 10 indexed rows against 11 definitions, or equal counts with one new key, both
        // lead to BuildRows, which keeps favorites through the per-session key set.
        if (_rowIndex.Count != definitions.Count ||
            definitions.Any(definition => !_rowIndex.ContainsKey(definition.Key)))
        {
            BuildRows();
            return;
        }

        var decimalPointMode = ResolveDecimalPointUnitMode(_session);
        // Units are reapplied only when the resolved mode differs from the last applied mode, null
        // included.
        if (decimalPointMode != _appliedDecimalPointMode)
        {
            _appliedDecimalPointMode = decimalPointMode;
            ApplyDecimalPointUnitsToRows(_allParameterRows, decimalPointMode);
        }

        foreach (var definition in definitions)
        {
            if (!_rowIndex.TryGetValue(definition.Key, out var row))
            {
                continue;
            }

            _session.Runtime.TryGetActualValue(definition.Key, out var actualValue);
            // Each existing row receives the current runtime value, null for the two extra
            // arguments, and 0 as the last argument.
            row.SynchronizeRuntimeState(
                actualValue,
                null,
                null,
                0);
        }
    }

    /// <summary>
    /// Reads the catalog entry keyed "P0-11" and uses its runtime value, or the definition's
    /// default when there is none. Only 1 and 2 pass through. A raw value of 2 returns 2, while 0
    /// or 3 returns null, and so does a missing definition.
    /// </summary>
    private static int? ResolveDecimalPointUnitMode(IDeviceSession session)
    {
        if (!session.Catalog.TryGetDefinition("P0-11", out var definition) ||
            definition is null)
        {
            return null;
        }

        if (!session.Runtime.TryGetActualValue("P0-11", out var rawValue))
        {
            rawValue = definition.DefaultValue;
        }

        return rawValue is 1 or 2 ? (int)rawValue : null;
    }

    private static void ApplyDecimalPointUnitsToRows(
        IEnumerable<ParameterRowViewModel> rows,
        int? decimalPointMode)
    {
        foreach (var row in rows)
        {
            row.ApplyDecimalPointUnitMode(decimalPointMode);
        }
    }

    private void SyncMonitorWorker()
    {
        // This is reached only after the null check in ApplyNavigation, so the service is attached
        // to the bound session.
        _statusMonitorService.AttachSession(_session);
    }

    /// <summary>
    /// 释放页面和监控资源。
    /// </summary>
    public override void Dispose()
    {
        // The monitor is stopped and the host event is unhooked first, so no re-navigation can
        // bind a new session while teardown runs. BindSession(null) then removes the
        // SessionUpdated handler.
        _statusMonitorService.Stop();
        _applicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;
        UnsubscribeRowEvents(_allParameterRows);
        BindSession(null);
        base.Dispose();
    }

    /// <summary>
    /// 响应语言切换并刷新当前页动态文案。
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        // With no bound session, the device name from the last navigation request keeps the title
        // after a language switch.
        var deviceName = _session?.DisplayName ?? _navigationDeviceName;
        Title = ComposeTitle(deviceName);
        DeviceDisplayName = string.IsNullOrWhiteSpace(deviceName) ? T("Ui.StatusParam.NoDevice|未锁定设备") : deviceName;
        ConnectionStateText = _session is null ? T("Ui.StatusParam.NoDevice|未锁定设备") : ResolveConnectionStateText(_session);
        // Rows are rebuilt from the definitions after the language change, and check marks come
        // back from the favorite key set.
        BuildRows();
    }

    private static string ComposeTitle(string? deviceName)
    {
        return string.IsNullOrWhiteSpace(deviceName)
            ? T("Ui.StatusParam.Title|状态参数")
            : F("Ui.StatusParam.DeviceTitle|{0} - 状态参数", deviceName);
    }

    private static string T(string keyWithFallback)
    {
        return UiLanguageService.Instance.Translate(keyWithFallback);
    }

    private static string F(string keyWithFallback, params object[] arguments)
    {
        // The translated text is used as the format template, so it must keep the same {0}
        // placeholders as the fallback text.
        return string.Format(T(keyWithFallback), arguments);
    }

    private ObservableCollection<ParameterRowViewModel> _allParameterRows = new();

    /// <summary>
    /// Maps definition keys to rows, ignoring case. SynchronizeRowsFromRuntime uses it both to
    /// detect a changed definition set and to find the row to update.
    /// </summary>
    private IReadOnlyDictionary<string, ParameterRowViewModel> _rowIndex = new Dictionary<string, ParameterRowViewModel>(StringComparer.OrdinalIgnoreCase);

    private readonly InverterApplicationHost _applicationHost;

    private readonly StatusMonitorBackgroundService _statusMonitorService;

    private IDeviceSession? _session;

    /// <summary>
    /// The device name from the last navigation request, used by OnLanguageChangedInternal when no
    /// session is bound.
    /// </summary>
    private string? _navigationDeviceName;

    [ObservableProperty]
    private string _deviceDisplayName = T("Ui.StatusParam.NoDevice|未锁定设备");

    [ObservableProperty]
    private string _connectionStateText = T("Ui.StatusParam.NoDevice|未锁定设备");

    [ObservableProperty]
    private string _pageHint = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ParameterRowViewModel> _parameterRows = new();

    [ObservableProperty]
    private ObservableCollection<ParameterRowViewModel> _favoriteParameterRows = new();

    [ObservableProperty]
    private bool _isCurrentTabSelected = true;

    partial void OnIsCurrentTabSelectedChanged(bool value)
    {
        // A nested change made by the other tab's handler only refreshes the rows. This stops the
        // two handlers from setting each other back and forth.
        if (_isSynchronizingTabSelection)
        {
            RefreshDisplayedRows();
            return;
        }

        _isSynchronizingTabSelection = true;
        try
        {
            // One tab is always selected. Turning the current tab on turns favorites off, and
            // turning it off with favorites also off turns favorites on. For example, selecting
            // favorites sets the guard, clears the current tab (whose handler only refreshes),
            // releases the guard, then refreshes again.
            if (value)
            {
                IsFavoriteTabSelected = false;
            }
            else if (!IsFavoriteTabSelected)
            {
                IsFavoriteTabSelected = true;
            }
        }
        finally
        {
            _isSynchronizingTabSelection = false;
        }

        RefreshDisplayedRows();
    }

    [ObservableProperty]
    private bool _isFavoriteTabSelected;

    partial void OnIsFavoriteTabSelectedChanged(bool value)
    {
        // Mirrors OnIsCurrentTabSelectedChanged: the guard lets the nested change refresh the rows
        // without setting the tabs again.
        if (_isSynchronizingTabSelection)
        {
            RefreshDisplayedRows();
            return;
        }

        _isSynchronizingTabSelection = true;
        try
        {
            if (value)
            {
                IsCurrentTabSelected = false;
            }
            else if (!IsCurrentTabSelected)
            {
                IsCurrentTabSelected = true;
            }
        }
        finally
        {
            _isSynchronizingTabSelection = false;
        }

        RefreshDisplayedRows();
    }

    [ObservableProperty]
    private int _parameterCount;

    private bool _isSynchronizingTabSelection;
    /// <summary>
    /// The last decimal-point mode pushed to the rows; null means none was resolved.
    /// </summary>
    private int? _appliedDecimalPointMode;
    /// <summary>
    /// Also passed to the base class and used as the page key in requests built on current-session
    /// changes.
    /// </summary>
    public const string PageKey = "StatusParam";
}
