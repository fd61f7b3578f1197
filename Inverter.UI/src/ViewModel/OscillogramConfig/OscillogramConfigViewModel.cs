/*
 * Backs an oscilloscope-style configuration document tied to a device session. The page follows
 * either the session named in its navigation request or, without one, the application's current
 * session, and it refreshes every channel row's online label whenever any session reports an
 * update. Before sampling, callers can pause the status, online-state and alarm monitors and wait
 * until they are idle. Closing awaits the stop-sampling handler and then resumes the monitors.
 * Channel lists are read from and written to the project store through virtual methods that
 * derived pages redirect.
 */
using System.Threading.Tasks;
using System.Windows;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.Project.Projects;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;

namespace Inverter.UI.ViewModel.OscillogramConfig;

public class OscillogramConfigViewModel : DockDocumentViewModel
{
    private readonly InverterApplicationHost _applicationHost;
    private readonly StatusMonitorBackgroundService _statusMonitorService;
    private readonly OnlineStateBackgroundService _onlineStateMonitorService;
    private readonly AlarmMonitorBackgroundService _alarmMonitorService;
    private readonly string _documentPageKey;
    private readonly string _documentTitle;
    /// <summary>
    /// True from a PauseStatusMonitoringAsync call until the next ResumeStatusMonitoring, which
    /// makes repeated pause or resume calls do nothing.
    /// </summary>
    private bool _statusMonitoringPaused;

    public const string PageKey = "OscillogramConfig";

    private static string T(string keyOrText) => UiLanguageService.Instance.Translate(keyOrText);

    public OscillogramConfigViewModel(
        InverterApplicationHost applicationHost,
        StatusMonitorBackgroundService statusMonitorService,
        OnlineStateBackgroundService onlineStateMonitorService,
        AlarmMonitorBackgroundService alarmMonitorService,
        DocumentNavigationRequest request)
        : this(applicationHost, statusMonitorService, onlineStateMonitorService, alarmMonitorService, request, PageKey, T("Ui.Oscilloscope.Title|示波器"))
    {
    }

    protected OscillogramConfigViewModel(
        InverterApplicationHost applicationHost,
        StatusMonitorBackgroundService statusMonitorService,
        OnlineStateBackgroundService onlineStateMonitorService,
        AlarmMonitorBackgroundService alarmMonitorService,
        DocumentNavigationRequest request,
        string pageKey,
        string title)
        : base(pageKey, title, request.ResolveRegion(DockDocumentRegion.Center))
    {
        _applicationHost = applicationHost;
        _statusMonitorService = statusMonitorService;
        _onlineStateMonitorService = onlineStateMonitorService;
        _alarmMonitorService = alarmMonitorService;
        _documentPageKey = pageKey;
        _documentTitle = title;
        // Dispose removes this handler again, together with the per-session handlers added on the
        // next line.
        _applicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
        SubscribeProjectSessions();
        // Channels starts as an empty collection; the constructor adds no rows.
        Channels = CreateDefaultChannels(request.DeviceName);
        ApplyNavigation(request);
    }

    public System.Collections.ObjectModel.ObservableCollection<OscilloscopeChannelRowViewModel> Channels { get; }

    private bool _isSamplingActive;
    public bool IsSamplingActive
    {
        get => _isSamplingActive;
        private set => SetProperty(ref _isSamplingActive, value);
    }

    public Visibility RippleSampleButtonsVisibility => Visibility.Collapsed;

    public event Func<System.Threading.Tasks.Task>? StopSamplingRequestedAsync;

    /// <summary>
    /// Reports false to the docking host, so the session event handlers are detached only in
    /// Dispose.
    /// </summary>
    public override bool DisposeOnClose => false;

    /// <summary>
    /// With no SessionId, the page follows whichever session is current app-wide; otherwise it
    /// looks up its own session, which may yield null.
    /// </summary>
    public IDeviceSession? CurrentSession
        => string.IsNullOrWhiteSpace(SessionId)
            ? _applicationHost.Sessions.CurrentSession
            : _applicationHost.Sessions.GetSession(SessionId);

    /// <summary>
    /// Unlike CurrentSession, this ignores SessionId and always returns the application-wide
    /// current session.
    /// </summary>
    public IDeviceSession? MainOperationSession => _applicationHost.Sessions.CurrentSession;

    public string? DeviceName { get; private set; }

    public string? SessionId { get; private set; }

    protected InverterProjectStorageService ProjectStorage => _applicationHost.Projects;

    public string? CurrentProjectFilePath => _applicationHost.Projects.CurrentProjectFilePath;

    public async Task PauseStatusMonitoringAsync()
    {
        // The flag is set before the wait below, so a second call made while the first is still
        // awaiting returns at once without waiting.
        if (_statusMonitoringPaused) return;
        _statusMonitorService.Pause();
        _onlineStateMonitorService.Pause();
        _alarmMonitorService.Pause();
        _statusMonitoringPaused = true;
        // All three services are paused first and then awaited together, so the call completes
        // only when all three report idle.
        await System.Threading.Tasks.Task.WhenAll(_statusMonitorService.WaitUntilIdleAsync(), _onlineStateMonitorService.WaitUntilIdleAsync(), _alarmMonitorService.WaitUntilIdleAsync());
    }

    public void ResumeStatusMonitoring()
    {
        // Without a prior pause this returns at once, so PrepareCloseAsync and Dispose can both
        // call it without resuming twice.
        if (!_statusMonitoringPaused) return;
        _statusMonitorService.Resume();
        _onlineStateMonitorService.Resume();
        _alarmMonitorService.Resume();
        _statusMonitoringPaused = false;
    }

    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        DeviceName = request.DeviceName;
        SessionId = request.SessionId;
        // The stored title is reapplied on every navigation, so a title changed elsewhere is
        // replaced on the next session switch.
        Title = _documentTitle;
    }

    public override bool BelongsToSession(string sessionId)
        => !string.IsNullOrWhiteSpace(SessionId) && string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase);

    private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
    {
        // Resubscribing here picks up sessions that were added since the last subscription.
        SubscribeProjectSessions();
        var session = _applicationHost.Sessions.CurrentSession;
        // The request is built from the new current session and keeps the document's region. It
        // overwrites SessionId, so a page opened for one session follows the switch; with no
        // current session, DeviceName and SessionId both become null.
        ApplyNavigation(new DocumentNavigationRequest(_documentPageKey, session?.DisplayName, session?.SessionId, PreferredRegion: Region));
    }

    public override async System.Threading.Tasks.Task PrepareCloseAsync()
    {
        // The stop handler is awaited before the monitors resume.
        if (StopSamplingRequestedAsync is not null)
        {
            await StopSamplingRequestedAsync();
        }

        ResumeStatusMonitoring();
    }

    public override void Dispose()
    {
        // Resumes the monitors in case the page is disposed while they are still paused.
        ResumeStatusMonitoring();
        _applicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;
        UnsubscribeProjectSessions();
        base.Dispose();
    }

    private void SubscribeProjectSessions()
    {
        foreach (var session in _applicationHost.Sessions.Sessions)
        {
            // Removing before adding keeps exactly one handler per session, even though this runs
            // again on every session change.
            session.SessionUpdated -= ProjectSession_SessionUpdated;
            session.SessionUpdated += ProjectSession_SessionUpdated;
        }
    }

    private void UnsubscribeProjectSessions()
    {
        foreach (var session in _applicationHost.Sessions.Sessions)
            session.SessionUpdated -= ProjectSession_SessionUpdated;
    }

    private void ProjectSession_SessionUpdated(object? sender, EventArgs e)
    {
        foreach (var channel in Channels)
        {
            // An update from any session refreshes all rows. Each row is matched by session ID
            // first and then by display name; a row matching neither gets the offline label.
            var session = FindSessionById(channel.SessionId) ?? FindSessionByDeviceName(channel.DeviceName);
            channel.DeviceState = session is not null && session.IsOnline ? T("在线") : T("离线");
        }
    }

    private static System.Collections.ObjectModel.ObservableCollection<OscilloscopeChannelRowViewModel> CreateDefaultChannels(string? deviceName)
    {
        return new System.Collections.ObjectModel.ObservableCollection<OscilloscopeChannelRowViewModel>();
    }

    public IDeviceSession? FindSessionByDeviceName(string? deviceName)
        => string.IsNullOrWhiteSpace(deviceName)
            ? null
            : _applicationHost.Sessions.Sessions.FirstOrDefault(session => string.Equals(session.DisplayName, deviceName, StringComparison.OrdinalIgnoreCase));

    public IDeviceSession? FindSessionById(string? sessionId)
        => string.IsNullOrWhiteSpace(sessionId)
            ? null
            : _applicationHost.Sessions.GetSession(sessionId);

    public IReadOnlyList<IDeviceSession> ProjectSessions => _applicationHost.Sessions.Sessions;

    public void UpdateSamplingActiveState(bool isActive) => IsSamplingActive = isActive;

    /// <summary>
    /// Derived pages override this pair to read and write a different channel list in the project
    /// store.
    /// </summary>
    public virtual IReadOnlyList<InverterProjectOscilloscopeChannel> LoadSavedOscilloscopeChannels()
        => _applicationHost.Projects.LoadOscilloscopeChannels();

    public virtual bool TrySaveOscilloscopeChannels(IEnumerable<InverterProjectOscilloscopeChannel> channels, out string? errorMessage)
        => _applicationHost.Projects.TrySaveOscilloscopeChannels(channels, out _, out errorMessage);
}
