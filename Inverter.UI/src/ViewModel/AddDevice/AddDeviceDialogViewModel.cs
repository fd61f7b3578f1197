/*
 * Backs the dialog that queues inverter devices for adding to the running host or to a new
 * project. Devices come either from a chosen offline parameter catalog or from an online serial
 * scan. The constructor snapshots the host's sessions into sets of names, serial endpoints,
 * endpoint owners and blank-endpoint station addresses. Every later duplicate check reads those
 * sets together with PendingDevices. Series, power segment and firmware selections cascade: each
 * change rebuilds the lists below it, and offline changes may re-suggest a device name. Confirm
 * validates the queue and raises CloseRequested, after which GetConfirmedPlans or
 * GetNewProjectCreationPlan yields the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Project.Host;
using Inverter.Project.Projects;
using Inverter.UI.Localization;
using Inverter.UI.Base;
using Inverter.UI.Models.AddDevice;
using Inverter.UI.View.Dialogs;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Windows;

namespace Inverter.UI.ViewModel.AddDevice;

public sealed partial class AddDeviceDialogViewModel : BaseViewModel
{
    /// <summary>
    /// Shorthand for the shared language service's Translate; the Chinese literals passed in are
    /// what gets translated, and the result depends on the current UI language.
    /// </summary>
    static string T(string text) => UiLanguageService.Instance.Translate(text);

    /// <summary>
    /// Untranslated sentinel texts for the "every series" and "every serial port" choices. They are
    /// shown translated, and IsAllOnlineSeries and IsAllSerialEndpoints accept either the raw text
    /// or its translation in the current language.
    /// </summary>
    private const string AllOnlineSeriesText = "全部系列";
    private const string AllSerialEndpointsText = "全部串口";
    /// <summary>
    /// Only catalogs whose trimmed Series is in this set, compared ignoring case, appear in either
    /// series list. An all-series online search does not use this set, because
    /// ResolveOnlineCandidateCatalogs then returns every catalog.
    /// </summary>
    private static readonly HashSet<string> VisibleSeries = new(StringComparer.OrdinalIgnoreCase)
    {
        "VH1",
        "VH5",
        "VH6",
        "VHL"
    };
    private readonly InverterApplicationHost _applicationHost;
    /// <summary>
    /// Catalog descriptors fetched once in the constructor. All option lists, name suggestions and
    /// online matching read this snapshot, so catalogs added later are not seen by this dialog
    /// instance.
    /// </summary>
    private readonly IReadOnlyList<ParameterCatalogDescriptor> _availableCatalogs;
    /// <summary>
    /// Display names of sessions already on the host, compared ignoring case; IsDeviceNameUsed and
    /// the index scan in BuildUniqueDeviceName combine it with the names in PendingDevices.
    /// </summary>
    private readonly HashSet<string> _existingDeviceNames;
    /// <summary>
    /// Normalized (trimmed, upper-case) endpoints of existing serial sessions, with blanks left
    /// out; a match here blocks a new serial device on the same port.
    /// </summary>
    private readonly HashSet<string> _existingSerialEndpoints;
    /// <summary>
    /// Maps each normalized endpoint to a "、"-joined list of owner labels. It is used only to
    /// explain which device holds a port when an online hit is skipped.
    /// </summary>
    private readonly Dictionary<string, string> _existingSerialEndpointOwners;
    /// <summary>
    /// Station addresses of existing serial sessions that have no port configured; a new port-less
    /// serial device must use a station that is not in this set.
    /// </summary>
    private readonly HashSet<int> _existingSerialBlankEndpointStationAddresses;
    /// <summary>
    /// Name most recently written by ApplySuggestedDeviceName. A later non-forced suggestion may
    /// replace DeviceName only while DeviceName still equals this value or is blank.
    /// </summary>
    private string? _lastSuggestedDeviceName;

    /// <summary>
    /// The default is replaced in the constructor by the translated title that matches the dialog
    /// mode.
    /// </summary>
    [ObservableProperty]
    public partial string WindowTitle { get; set; } = "添加设备";

    [ObservableProperty]
    public partial string ProjectName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ProjectDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Offline-tab choice lists. Each Rebuild method assigns a new collection rather than editing
    /// this one, so change notification comes from the property setter.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<string> SeriesOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<PowerSegmentOption> PowerSegmentOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<string> FirmwareVersionOptions { get; set; } = [];

    /// <summary>
    /// Queue shared by the offline add and the online search. The name, endpoint and blank-station
    /// duplicate checks all include its items.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<AddDevicePendingItem> PendingDevices { get; set; } = [];

    /// <summary>
    /// Online-tab counterparts of the offline lists; the series list begins with the translated
    /// all-series entry.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<string> OnlineSeriesOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<PowerSegmentOption> OnlinePowerSegmentOptions { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<string> OnlineFirmwareVersionOptions { get; set; } = [];

    [ObservableProperty]
    public partial string? SelectedSeries { get; set; }

    [ObservableProperty]
    public partial string? SelectedPowerSegment { get; set; }

    [ObservableProperty]
    public partial string? SelectedFirmwareVersion { get; set; }

    [ObservableProperty]
    public partial string? OnlineSelectedSeries { get; set; }

    [ObservableProperty]
    public partial string? OnlineSelectedPowerSegment { get; set; }

    [ObservableProperty]
    public partial string? OnlineSelectedFirmwareVersion { get; set; }

    [ObservableProperty]
    public partial string DeviceName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial NamedOption<DeviceProtocolKind>? SelectedCommunicationMode { get; set; }

    [ObservableProperty]
    public partial NamedOption<DeviceProtocolKind>? OnlineSelectedCommunicationMode { get; set; }

    [ObservableProperty]
    public partial NamedOption<SerialParityKind>? SelectedParity { get; set; }

    [ObservableProperty]
    public partial NamedOption<SerialParityKind>? OnlineSelectedParity { get; set; }

    [ObservableProperty]
    public partial NamedOption<SerialStopBitsKind>? SelectedStopBits { get; set; }

    [ObservableProperty]
    public partial NamedOption<SerialStopBitsKind>? OnlineSelectedStopBits { get; set; }

    [ObservableProperty]
    public partial string EndpointText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string OnlineEndpointText { get; set; } = string.Empty;

    /// <summary>
    /// Station addresses are kept as text and parsed only when a device is queued or a search
    /// starts; anything that is not a positive integer is rejected at that point.
    /// </summary>
    [ObservableProperty]
    public partial string StationAddressText { get; set; } = "1";

    [ObservableProperty]
    public partial string OnlineStationAddressText { get; set; } = "1";

    /// <summary>
    /// Serial settings start at zero until the protocol defaults are applied in the constructor.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedBaudRate { get; set; }

    [ObservableProperty]
    public partial int OnlineSelectedBaudRate { get; set; }

    [ObservableProperty]
    public partial int SelectedDataBits { get; set; }

    [ObservableProperty]
    public partial int OnlineSelectedDataBits { get; set; }

    /// <summary>
    /// Also raises a change for HasOnlineDiscoveryDebugMessage, so the view can hide the message
    /// while it is blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOnlineDiscoveryDebugMessage))]
    public partial string OnlineDiscoveryDebugMessage { get; set; } = string.Empty;

    /// <summary>
    /// Re-evaluates the refresh command's CanExecute whenever this flag flips, which disables the
    /// command while a refresh runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshOnlineSerialPortsCommand))]
    public partial bool IsRefreshingOnlineSerialPorts { get; set; }

    public AddDeviceDialogViewModel(InverterApplicationHost applicationHost, bool isNewProjectMode = false)
    {
        // The steps below run in order: the session sets and option lists must exist before any
        // selection is set, because setting a selection fires change handlers that read them.
        _applicationHost = applicationHost;
        IsNewProjectMode = isNewProjectMode;
        WindowTitle = T(isNewProjectMode ? "新建工程" : "添加设备");
        ProjectName = InverterProjectStorageService.CreateDefaultProjectName();
        ProjectDirectory = InverterProjectStorageService.DefaultProjectsDirectory;
        // Catalogs must be loaded before the series lists are rebuilt further down.
        _availableCatalogs = applicationHost.CatalogFactory.GetAvailableCatalogs();
        _existingDeviceNames = applicationHost.Sessions.Sessions
            .Select(session => session.DisplayName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _existingSerialEndpoints = applicationHost.Sessions.Sessions
            .Where(session => session.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
            .Select(session => NormalizeEndpoint(session.ConfiguredProfile.Endpoint))
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: two sessions named A and B with no device identity, both configured on " com3",
        // normalize to COM3 and produce the entry COM3 → "A、B". Repeated owner labels are removed
        // ignoring case.
        _existingSerialEndpointOwners = applicationHost.Sessions.Sessions
            .Where(session => session.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
            .Select(session => new
            {
                Endpoint = NormalizeEndpoint(session.ConfiguredProfile.Endpoint),
                Owner = FormatExistingDeviceOwner(session.DisplayName, session.DeviceIdentity)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Endpoint))
            .GroupBy(item => item.Endpoint, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => string.Join("、", group.Select(item => item.Owner).Distinct(StringComparer.OrdinalIgnoreCase)),
                StringComparer.OrdinalIgnoreCase);
        // Only serial sessions whose endpoint is blank after normalization contribute their
        // station addresses here.
        _existingSerialBlankEndpointStationAddresses = applicationHost.Sessions.Sessions
            .Where(session => session.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
            .Where(session => string.IsNullOrWhiteSpace(NormalizeEndpoint(session.ConfiguredProfile.Endpoint)))
            .Select(session => session.ConfiguredProfile.StationAddress)
            .ToHashSet();
        CommunicationModeOptions =
        [
            new NamedOption<DeviceProtocolKind>(DeviceProtocolKind.LegacyInverter, GetCommunicationTypeDisplayName(DeviceProtocolKind.LegacyInverter)),
            new NamedOption<DeviceProtocolKind>(DeviceProtocolKind.ModbusRtu, GetCommunicationTypeDisplayName(DeviceProtocolKind.ModbusRtu))
        ];
        // These collections are get-only, so later refreshes clear and refill these same instances
        // through ReplaceItems.
        EndpointOptions = [];
        OnlineEndpointOptions = [];
        // No selection is restored here because both endpoint texts are still empty; the protocol
        // defaults below then pick the first listed port.
        RefreshSerialEndpointOptions(preserveSelection: false);
        // Fixed choice lists. FindParityOption and FindStopBitsOption return null for any value
        // not listed here.
        BaudRateOptions = [19200, 38400, 57600, 115200];
        DataBitsOptions = [7, 8];
        ParityOptions =
        [
            new NamedOption<SerialParityKind>(SerialParityKind.None, T("无")),
            new NamedOption<SerialParityKind>(SerialParityKind.Even, T("偶校验")),
            new NamedOption<SerialParityKind>(SerialParityKind.Odd, T("奇校验"))
        ];
        StopBitsOptions =
        [
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.One, "1"),
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.Two, "2"),
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.OnePointFive, "1.5")
        ];
        // These assignments must follow ParityOptions and StopBitsOptions, since they fire the
        // mode change handlers, which apply protocol defaults and look up options in those lists.
        // Both tabs start on LegacyInverter, the first mode.
        SelectedCommunicationMode = CommunicationModeOptions.FirstOrDefault();
        OnlineSelectedCommunicationMode = CommunicationModeOptions.FirstOrDefault();

        // Series lists are rebuilt before the name suggestion so a catalog can be resolved from
        // the cascaded selection.
        RebuildSeriesOptions();
        RebuildOnlineSeriesOptions();
        ApplyProtocolDefaults(forceEndpointRefresh: true);
        ApplyOnlineProtocolDefaults(forceEndpointRefresh: true);
        // If no catalog matches the cascaded selection, DeviceName stays empty.
        ApplySuggestedDeviceName(forceOverwrite: true);

        // The dialog still opens with no catalogs. A search then reports that the selected series
        // has no catalogs, and adding offline fails at catalog resolution.
        if (_availableCatalogs.Count == 0)
        {
            StatusMessage = "当前没有可用的参数目录，暂时无法添加离线设备。";
        }
    }

    public IReadOnlyList<NamedOption<DeviceProtocolKind>> CommunicationModeOptions { get; }

    public ObservableCollection<string> EndpointOptions { get; }

    public IReadOnlyList<int> BaudRateOptions { get; }

    public IReadOnlyList<int> DataBitsOptions { get; }

    public IReadOnlyList<NamedOption<SerialParityKind>> ParityOptions { get; }

    public IReadOnlyList<NamedOption<SerialStopBitsKind>> StopBitsOptions { get; }

    public ObservableCollection<string> OnlineEndpointOptions { get; }

    public event EventHandler<bool>? CloseRequested;

    public bool IsNewProjectMode { get; }

    /// <summary>
    /// True for every mode except EtherCat, including when no mode is selected.
    /// </summary>
    public bool IsSerialConfigurationEnabled => SelectedCommunicationMode?.Value != DeviceProtocolKind.EtherCat;

    public bool IsOnlineSerialConfigurationEnabled => OnlineSelectedCommunicationMode?.Value != DeviceProtocolKind.EtherCat;

    /// <summary>
    /// Gets whether the online discovery debug message should be displayed.
    /// </summary>
    public bool HasOnlineDiscoveryDebugMessage => !string.IsNullOrWhiteSpace(OnlineDiscoveryDebugMessage);

    /// <summary>
    /// Only checked items count. The order follows PendingDevices, and a new array is returned on
    /// each call.
    /// </summary>
    public IReadOnlyList<OfflineDeviceCreationPlan> GetConfirmedPlans()
    {
        return PendingDevices
            .Where(item => item.IsChecked)
            .Select(item => item.Plan)
            .ToArray();
    }

    /// <summary>
    /// Returns null outside new-project mode or when the name or folder fails validation. Confirm
    /// runs the same validation before closing with true, so after a confirmed close in new-project
    /// mode the result is non-null.
    /// </summary>
    public NewProjectCreationPlan? GetNewProjectCreationPlan()
    {
        if (!IsNewProjectMode || !TryBuildProjectFilePath(out var projectFilePath, out _))
        {
            return null;
        }

        return new NewProjectCreationPlan(
            ProjectName.Trim(),
            ProjectDirectory.Trim(),
            projectFilePath,
            GetConfirmedPlans());
    }

    [RelayCommand]
    private void BrowseProjectDirectory()
    {
        // Starts in the default projects folder when the typed path does not exist; cancelling the
        // picker leaves ProjectDirectory unchanged.
        var dialog = new OpenFolderDialog
        {
            Title = UiLanguageService.Instance.Translate("选择工程保存路径"),
            InitialDirectory = Directory.Exists(ProjectDirectory)
                ? ProjectDirectory
                : InverterProjectStorageService.DefaultProjectsDirectory
        };

        if (dialog.ShowDialog() == true)
        {
            ProjectDirectory = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void AddCurrentDevice()
    {
        // Re-reads the system port list first. The typed endpoint is written back afterwards if it
        // is still listed, or always while in EtherCat mode.
        RefreshSerialEndpointOptions(preserveSelection: true);

        if (!TryBuildPendingItem(out var item, out var errorMessage))
        {
            StatusMessage = errorMessage;
            return;
        }

        // TryBuildPendingItem returns true only together with a non-null item.
        PendingDevices.Add(item!);
        RenumberPendingDevices();
        // Forced so the next suggestion skips the name just queued. BuildUniqueDeviceName now sees
        // it in PendingDevices and moves on to the next free index.
        ApplySuggestedDeviceName(forceOverwrite: true);
        StatusMessage = $"已加入待添加列表：{item!.DeviceName}";
    }

    [RelayCommand(CanExecute = nameof(CanRefreshOnlineSerialPorts))]
    private async Task RefreshOnlineSerialPortsAsync()
    {
        // CanExecute covers only a refresh in progress, so a running search (IsBusy) is checked
        // here as well.
        if (IsBusy || IsRefreshingOnlineSerialPorts)
        {
            return;
        }

        try
        {
            IsRefreshingOnlineSerialPorts = true;
            // Port enumeration runs on a worker thread, and the results are applied after the
            // await returns.
            var endpoints = await Task.Run(GetAvailableSerialEndpoints);
            ApplySerialEndpointOptions(endpoints, preserveSelection: true);
            // Example: finding three ports formats the Refreshed text with 3; finding none shows
            // the NoneDetected text instead.
            StatusMessage = endpoints.Count == 0
                ? UiLanguageService.Instance.Translate("Ui.ControlPanel.SerialPorts.NoneDetected")
                : string.Format(UiLanguageService.Instance.Translate("Ui.ControlPanel.SerialPorts.Refreshed"), endpoints.Count);
        }
        catch (Exception ex)
        {
            StatusMessage = T("刷新串口失败") + "：" + ex.Message;
        }
        finally
        {
            // Cleared in finally, so a failed enumeration does not leave the refresh command
            // disabled.
            IsRefreshingOnlineSerialPorts = false;
        }
    }

    private bool CanRefreshOnlineSerialPorts()
    {
        return !IsRefreshingOnlineSerialPorts;
    }

    [RelayCommand]
    private async Task SearchOnlineDevicesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IReadOnlyList<string> availableEndpoints;
        try
        {
            // Ports are enumerated again before every search, so the lists include ports that
            // appeared after the dialog opened.
            availableEndpoints = await Task.Run(GetAvailableSerialEndpoints);
        }
        catch (Exception ex)
        {
            StatusMessage = T("刷新串口失败") + "：" + ex.Message;
            return;
        }

        ApplySerialEndpointOptions(availableEndpoints, preserveSelection: true);

        // With the all-series entry chosen, this is that entry's translated text. It passes this
        // check and is treated as "every catalog" by ResolveOnlineCandidateCatalogs and the result
        // message.
        var selectedSeries = OnlineSelectedSeries?.Trim();
        if (string.IsNullOrWhiteSpace(selectedSeries))
        {
            StatusMessage = "请先在在线搜索页选择目标系列。";
            return;
        }

        var candidateCatalogs = ResolveOnlineCandidateCatalogs();
        if (candidateCatalogs.Count == 0)
        {
            StatusMessage = $"系列 {selectedSeries} 当前没有可用的参数目录。";
            return;
        }

        var onlineSearchProtocol = OnlineSelectedCommunicationMode;
        if (onlineSearchProtocol is null)
        {
            StatusMessage = "请选择在线搜索的通信协议。";
            return;
        }

        if (onlineSearchProtocol.Value == DeviceProtocolKind.EtherCat)
        {
            StatusMessage = "当前在线搜索暂不支持 EtherCAT。";
            return;
        }

        var searchProtocol = onlineSearchProtocol.Value;
        // A blank endpoint or the all-ports entry expands to every listed port; otherwise only the
        // typed port is searched.
        IReadOnlyList<string> endpoints = ResolveOnlineSearchEndpoints();
        if (endpoints.Count == 0)
        {
            StatusMessage = "当前没有可用于在线搜索的串口。";
            return;
        }

        try
        {
            // IsBusy is set before the station check, so an invalid station still passes through
            // the finally block that clears it.
            IsBusy = true;
            if (!int.TryParse(OnlineStationAddressText, out var stationAddress) || stationAddress <= 0)
            {
                StatusMessage = "在线搜索站号必须是大于 0 的整数。";
                return;
            }
            // Several serial settings are probed on each port; the count in the status text is the
            // number of distinct combinations.
            var serialPortOptionCandidates = BuildOnlineSearchSerialPortCandidates();
            var endpointSeparator = UiLanguageService.Instance.IsEnglish ? ", " : "、";
            StatusMessage = $"正在搜索设备：{string.Join(endpointSeparator, endpoints)}，站号 {stationAddress}，共 {serialPortOptionCandidates.Count} 组串口参数...";
            OnlineDiscoveryDebugMessage = string.Empty;

            // The request carries the protocol, the ports, the setting candidates and one station;
            // no diagnostic sink is passed.
            var discovered = await _applicationHost.DeviceDiscovery.DiscoverAsync(new DeviceDiscoveryRequest(
                searchProtocol,
                endpoints,
                serialPortOptionCandidates,
                stationAddress,
                DiagnosticSink: null));

            var addedCount = 0;
            var mismatchedSeriesCount = 0;
            var missingCatalogCount = 0;
            var duplicateEndpointDetails = new List<string>();
            DiscoveredDeviceInfo? firstMatchedDevice = null;
            ConnectionProfile? firstMatchedProfile = null;

            // Each discovered device ends up in exactly one bucket. Without a catalog, it counts
            // as missing-catalog if its series equals the selection and as mismatched otherwise.
            // With the all-series entry selected, the selection is the sentinel text, so every
            // unmatched device counts as mismatched. Devices on a used port are recorded as
            // duplicates. All others are queued.
            foreach (var device in discovered)
            {
                if (!TryResolveOnlineCatalog(device, candidateCatalogs, searchProtocol, out var matchedDescriptor))
                {
                    if (string.Equals(device.DeviceIdentity.Series, selectedSeries, StringComparison.OrdinalIgnoreCase))
                    {
                        missingCatalogCount++;
                    }
                    else
                    {
                        mismatchedSeriesCount++;
                    }

                    continue;
                }

                var endpoint = device.Profile.Endpoint;
                // Checks existing sessions and items queued earlier in this same loop, so of two
                // hits on one port only the first is queued.
                if (IsSerialEndpointUsed(endpoint))
                {
                    duplicateEndpointDetails.Add(BuildDuplicateEndpointDetail(device, endpoint));
                    continue;
                }

                // Computed after earlier hits are queued, so several hits for one catalog get
                // consecutive names such as prefix-1 and prefix-2.
                var uniqueDeviceName = BuildUniqueDeviceName(matchedDescriptor!);
                // Only the name changes; the discovered endpoint, station and serial settings are
                // kept in the plan.
                var matchedProfile = device.Profile with { Name = uniqueDeviceName };
                var plan = new OfflineDeviceCreationPlan(
                    uniqueDeviceName,
                    matchedDescriptor!,
                    matchedProfile,
                    ShouldReadParametersAfterAdd: true);
                PendingDevices.Add(new AddDevicePendingItem(
                    plan,
                    device.DeviceIdentity.ModelName,
                    device.DeviceIdentity.FirmwareVersion,
                    onlineSearchProtocol.DisplayName,
                    BuildCommunicationDetail(onlineSearchProtocol.Value, endpoint, matchedProfile.StationAddress)));
                // Only the first queued hit is later copied back into the form fields.
                firstMatchedDevice ??= device;
                firstMatchedProfile ??= matchedProfile;
                addedCount++;
            }

            if (firstMatchedDevice is not null && firstMatchedProfile is not null)
            {
                // Runs only if at least one device was queued.
                ApplyOnlineSearchHit(firstMatchedDevice, firstMatchedProfile);
            }

            RenumberPendingDevices();
            // DeviceName was just set to the first hit's name, which is now in PendingDevices. If
            // the copied series, segment and firmware resolve a catalog, this replaces that name
            // with the next free one; otherwise the hit's name remains.
            ApplySuggestedDeviceName(forceOverwrite: true);

            // An empty discovery gets its own message. Any discovery, even one whose devices were
            // all skipped, goes through BuildOnlineSearchResultMessage.
            StatusMessage = discovered.Count == 0
                ? $"未搜索到可识别的设备（当前搜索站号 {stationAddress}）。"
                : BuildOnlineSearchResultMessage(
                    selectedSeries,
                    endpoints,
                    firstMatchedProfile,
                    addedCount,
                    mismatchedSeriesCount,
                    missingCatalogCount,
                    duplicateEndpointDetails);
        }
        catch (Exception ex)
        {
            StatusMessage = "在线搜索失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void RemovePendingDevice(AddDevicePendingItem? item)
    {
        // A null command parameter is ignored.
        if (item is null)
        {
            return;
        }

        PendingDevices.Remove(item);
        // Renumbering keeps Sequence running 1..n after the gap left by the removal.
        RenumberPendingDevices();
        StatusMessage = PendingDevices.Count == 0
            ? "待添加列表已清空。"
            : $"已移除 {item.DeviceName}";
    }

    [RelayCommand]
    private void Confirm()
    {
        // Unchecked queued items do not count toward this minimum.
        if (GetConfirmedPlans().Count == 0)
        {
            StatusMessage = "请至少勾选一台需要添加的设备。";
            return;
        }

        if (IsNewProjectMode)
        {
            if (!TryBuildProjectFilePath(out var projectFilePath, out var projectPathError))
            {
                StatusMessage = projectPathError;
                return;
            }

            // The project file sits in its own folder, so an existing folder of that name counts
            // as a clash even when the project file is absent.
            var projectFolderPath = Path.GetDirectoryName(projectFilePath)
                ?? throw new InvalidOperationException("工程文件路径无效。");
            if (File.Exists(projectFilePath) || Directory.Exists(projectFolderPath))
            {
                // Declining keeps the dialog open. Accepting only closes it; nothing is deleted or
                // overwritten here.
                if (!AppMessageBox.ShowConfirm(
                        "所选目录中已存在同名工程。是否覆盖原工程？取消后请修改工程名称或保存路径。",
                        "工程已存在",
                        Application.Current?.MainWindow))
                {
                    StatusMessage = "工程名称已存在，请修改工程名称或保存路径。";
                    return;
                }
            }
        }

        // true reports confirmation; Cancel raises the same event with false.
        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// Example: name "Demo" with folder "C:\Projects" gives C:\Projects\Demo\Demo.ivp. If the
    /// folder already ends in "Demo" (any case, trailing separators ignored), no second Demo level
    /// is added, and the result is the same path.
    /// </summary>
    private bool TryBuildProjectFilePath(out string projectFilePath, out string errorMessage)
    {
        projectFilePath = string.Empty;
        errorMessage = string.Empty;
        var projectName = ProjectName.Trim();
        if (string.IsNullOrWhiteSpace(projectName))
        {
            errorMessage = "工程名称不能为空。";
            return false;
        }

        // The name becomes both a folder and a file name, so each character is checked against the
        // platform's invalid file-name characters.
        if (projectName.Any(Path.GetInvalidFileNameChars().Contains))
        {
            errorMessage = "工程名称不能包含文件名非法字符。";
            return false;
        }

        var projectDirectory = ProjectDirectory.Trim();
        if (string.IsNullOrWhiteSpace(projectDirectory))
        {
            errorMessage = "工程路径不能为空。";
            return false;
        }

        if (projectDirectory.Any(Path.GetInvalidPathChars().Contains))
        {
            errorMessage = "工程路径包含非法字符。";
            return false;
        }

        var projectDirectoryPath = string.Equals(Path.GetFileName(projectDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), projectName, StringComparison.OrdinalIgnoreCase)
            ? projectDirectory
            : Path.Combine(projectDirectory, projectName);
        projectFilePath = Path.Combine(projectDirectoryPath, $"{projectName}.ivp");
        return true;
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    /// <summary>
    /// Generated change hooks. Offline changes rebuild the lists below and re-suggest a name only
    /// while the user has not replaced the last suggestion.
    /// </summary>
    partial void OnSelectedSeriesChanged(string? value)
    {
        RebuildPowerSegmentOptions();
        ApplySuggestedDeviceName(forceOverwrite: false);
    }

    partial void OnSelectedPowerSegmentChanged(string? value)
    {
        RebuildFirmwareVersionOptions();
        ApplySuggestedDeviceName(forceOverwrite: false);
    }

    partial void OnSelectedFirmwareVersionChanged(string? value)
    {
        ApplySuggestedDeviceName(forceOverwrite: false);
    }

    /// <summary>
    /// Online changes only rebuild the lists below; online selections never drive the device name.
    /// </summary>
    partial void OnOnlineSelectedSeriesChanged(string? value)
    {
        RebuildOnlinePowerSegmentOptions();
    }

    partial void OnOnlineSelectedPowerSegmentChanged(string? value)
    {
        RebuildOnlineFirmwareVersionOptions();
    }

    /// <summary>
    /// Any mode change resets baud rate, data bits, parity, stop bits and station to that
    /// protocol's defaults, not only the endpoint.
    /// </summary>
    partial void OnSelectedCommunicationModeChanged(NamedOption<DeviceProtocolKind>? value)
    {
        ApplyProtocolDefaults(forceEndpointRefresh: false);
        OnPropertyChanged(nameof(IsSerialConfigurationEnabled));
    }

    partial void OnOnlineSelectedCommunicationModeChanged(NamedOption<DeviceProtocolKind>? value)
    {
        ApplyOnlineProtocolDefaults(forceEndpointRefresh: false);
        OnPropertyChanged(nameof(IsOnlineSerialConfigurationEnabled));
    }

    /// <summary>
    /// Pairs a stored value with its shown text; records compare by both values, so the lookup
    /// helpers return the listed instances.
    /// </summary>
    public sealed record NamedOption<T>(T Value, string DisplayName);

    /// <summary>
    /// SortVoltageGroup and SortPowerKw decide list order; Value is what catalogs are matched
    /// against.
    /// </summary>
    public sealed record PowerSegmentOption(string Value, string DisplayName, int SortVoltageGroup, decimal SortPowerKw);

    /// <summary>
    /// Keeps the current series if it is still listed and otherwise picks the first. Setting
    /// SelectedSeries already triggers a rebuild, and the explicit call at the end covers the case
    /// where the selection does not change.
    /// </summary>
    private void RebuildSeriesOptions()
    {
        var series = _availableCatalogs
            .Select(descriptor => descriptor.Series)
            .Where(IsVisibleSeries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(series => series, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        SeriesOptions = new ObservableCollection<string>(series);
        // A null selection is compared as an empty string, which is never a listed series, so a
        // first pick is always made when the list is not empty.
        if (!SeriesOptions.Contains(SelectedSeries ?? string.Empty))
        {
            SelectedSeries = SeriesOptions.FirstOrDefault();
        }

        RebuildPowerSegmentOptions();
    }

    private void RebuildPowerSegmentOptions()
    {
        // Only catalogs of the selected series with a non-blank segment contribute, with
        // duplicates removed ignoring case.
        var segments = BuildPowerSegmentOptions(_availableCatalogs
            .Where(descriptor => string.Equals(descriptor.Series, SelectedSeries, StringComparison.OrdinalIgnoreCase))
            .Select(descriptor => descriptor.PowerSegment)
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        PowerSegmentOptions = new ObservableCollection<PowerSegmentOption>(segments);
        // Segments compare ignoring case here, while the series and firmware lists use Contains,
        // which compares case-sensitively.
        if (!PowerSegmentOptions.Any(option => string.Equals(option.Value, SelectedPowerSegment, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedPowerSegment = PowerSegmentOptions.FirstOrDefault()?.Value;
        }

        RebuildFirmwareVersionOptions();
    }

    private void RebuildFirmwareVersionOptions()
    {
        // Versions sort as text ignoring case, so "V10" comes before "V9".
        var versions = _availableCatalogs
            .Where(descriptor =>
                string.Equals(descriptor.Series, SelectedSeries, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(descriptor.PowerSegment, SelectedPowerSegment, StringComparison.OrdinalIgnoreCase))
            .Select(descriptor => descriptor.FirmwareVersion)
            .Where(version => !string.IsNullOrWhiteSpace(version))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(version => version, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        FirmwareVersionOptions = new ObservableCollection<string>(versions);
        if (!FirmwareVersionOptions.Contains(SelectedFirmwareVersion ?? string.Empty))
        {
            SelectedFirmwareVersion = FirmwareVersionOptions.FirstOrDefault();
        }
    }

    /// <summary>
    /// Same series filter as the offline list, but the translated all-series entry comes first and
    /// is preferred when the current choice is no longer listed.
    /// </summary>
    private void RebuildOnlineSeriesOptions()
    {
        var series = _availableCatalogs
            .Select(descriptor => descriptor.Series)
            .Where(IsVisibleSeries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(series => series, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var options = new List<string>(series.Length + 1)
        {
            T(AllOnlineSeriesText)
        };
        options.AddRange(series);

        OnlineSeriesOptions = new ObservableCollection<string>(options);
        if (!OnlineSeriesOptions.Contains(OnlineSelectedSeries ?? string.Empty))
        {
            OnlineSelectedSeries = ResolvePreferredOnlineSeries(OnlineSeriesOptions);
        }

        RebuildOnlinePowerSegmentOptions();
    }

    /// <summary>
    /// Falls back to the first option only when no all-series entry is present.
    /// </summary>
    private static string? ResolvePreferredOnlineSeries(IEnumerable<string> seriesOptions)
    {
        var values = seriesOptions.ToArray();
        return values.FirstOrDefault(IsAllOnlineSeries) ?? values.FirstOrDefault();
    }

    /// <summary>
    /// Accepts either the untranslated sentinel or its translation in the current language,
    /// ignoring case.
    /// </summary>
    private static bool IsAllOnlineSeries(string? series)
    {
        return string.Equals(series, AllOnlineSeriesText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(series, T(AllOnlineSeriesText), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVisibleSeries(string? series)
    {
        return !string.IsNullOrWhiteSpace(series) && VisibleSeries.Contains(series.Trim());
    }

    private void RebuildOnlinePowerSegmentOptions()
    {
        // With all series or no series chosen there is no single family, so the segment and
        // firmware lists are emptied and their selections cleared.
        if (string.IsNullOrWhiteSpace(OnlineSelectedSeries) || IsAllOnlineSeries(OnlineSelectedSeries))
        {
            OnlinePowerSegmentOptions = [];
            OnlineSelectedPowerSegment = null;
            RebuildOnlineFirmwareVersionOptions();
            return;
        }

        var segments = BuildPowerSegmentOptions(_availableCatalogs
            .Where(descriptor => string.Equals(descriptor.Series, OnlineSelectedSeries, StringComparison.OrdinalIgnoreCase))
            .Select(descriptor => descriptor.PowerSegment)
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        OnlinePowerSegmentOptions = new ObservableCollection<PowerSegmentOption>(segments);
        if (!OnlinePowerSegmentOptions.Any(option => string.Equals(option.Value, OnlineSelectedPowerSegment, StringComparison.OrdinalIgnoreCase)))
        {
            OnlineSelectedPowerSegment = OnlinePowerSegmentOptions.FirstOrDefault()?.Value;
        }

        RebuildOnlineFirmwareVersionOptions();
    }

    private static IReadOnlyList<PowerSegmentOption> BuildPowerSegmentOptions(IEnumerable<string> segments)
    {
        // Sorts by voltage group, then parsed power, then text. Segments whose power cannot be
        // parsed sort last within their group because they carry decimal.MaxValue.
        return segments
            .Select(segment => segment.Trim())
            .Select(CreatePowerSegmentOption)
            .OrderBy(option => option.SortVoltageGroup)
            .ThenBy(option => option.SortPowerKw)
            .ThenBy(option => option.Value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static PowerSegmentOption CreatePowerSegmentOption(string segment)
    {
        // Example: "40P7-X" splits to "40P7", giving group 4 and power "0P7" = 0.75, shown as
        // "0.75kW（40P7-X）". A segment with no parsable power shows its plain text.
        var voltageGroup = ParseVoltageGroup(segment);
        if (!TryParseOutputPowerKw(segment, out var outputPowerKw))
        {
            return new PowerSegmentOption(segment, segment, voltageGroup, decimal.MaxValue);
        }

        return new PowerSegmentOption(
            segment,
            $"{FormatOutputPower(outputPowerKw)}kW（{segment}）",
            voltageGroup,
            outputPowerKw);
    }

    private static int ParseVoltageGroup(string segment)
    {
        // Returns the digit value of the first character before the first dash. Anything without a
        // leading digit gets int.MaxValue and sorts after all numbered groups.
        var firstSegment = segment.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(firstSegment) || !char.IsDigit(firstSegment[0]))
        {
            return int.MaxValue;
        }

        return firstSegment[0] - '0';
    }

    private static bool TryParseOutputPowerKw(string segment, out decimal outputPowerKw)
    {
        outputPowerKw = 0;
        if (string.IsNullOrWhiteSpace(segment))
        {
            return false;
        }

        // Drops the first character of the part before the first dash and reads the rest as kW,
        // with P or p as the decimal point. Example: "21P5" → 1.5 and "2015" → 15. Parts shorter
        // than two characters fail.
        var firstSegment = segment.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(firstSegment) || firstSegment.Length < 2)
        {
            return false;
        }

        var powerPart = firstSegment[1..];
        // Two spellings are fixed mappings: "0P7" gives 0.75 and "018" gives 18.5, rather than the
        // 0.7 and 18 the general parse below would produce.
        if (string.Equals(powerPart, "0P7", StringComparison.OrdinalIgnoreCase))
        {
            outputPowerKw = 0.75m;
            return true;
        }

        if (string.Equals(powerPart, "018", StringComparison.OrdinalIgnoreCase))
        {
            outputPowerKw = 18.5m;
            return true;
        }

        var normalized = powerPart
            .Replace('P', '.')
            .Replace('p', '.');
        // No sign or thousands separator is accepted, and InvariantCulture keeps "." as the
        // decimal separator whatever the UI culture.
        return decimal.TryParse(
            normalized,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
            CultureInfo.InvariantCulture,
            out outputPowerKw);
    }

    private static string FormatOutputPower(decimal outputPowerKw)
    {
        // "0.##" drops trailing zeros: 15 → "15", 1.50 → "1.5", 0.75 → "0.75".
        return outputPowerKw.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void RebuildOnlineFirmwareVersionOptions()
    {
        if (string.IsNullOrWhiteSpace(OnlineSelectedSeries) || IsAllOnlineSeries(OnlineSelectedSeries))
        {
            OnlineFirmwareVersionOptions = [];
            OnlineSelectedFirmwareVersion = null;
            return;
        }

        // Same case-insensitive filtering and sorting as the offline firmware list, but driven by
        // the online selections.
        var versions = _availableCatalogs
            .Where(descriptor =>
                string.Equals(descriptor.Series, OnlineSelectedSeries, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(descriptor.PowerSegment, OnlineSelectedPowerSegment, StringComparison.OrdinalIgnoreCase))
            .Select(descriptor => descriptor.FirmwareVersion)
            .Where(version => !string.IsNullOrWhiteSpace(version))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(version => version, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        OnlineFirmwareVersionOptions = new ObservableCollection<string>(versions);
        if (!OnlineFirmwareVersionOptions.Contains(OnlineSelectedFirmwareVersion ?? string.Empty))
        {
            OnlineSelectedFirmwareVersion = OnlineFirmwareVersionOptions.FirstOrDefault();
        }
    }

    private void ApplyProtocolDefaults(bool forceEndpointRefresh)
    {
        // A missing mode is treated as LegacyInverter. The station is reset to 1 every time.
        var protocol = SelectedCommunicationMode?.Value ?? DeviceProtocolKind.LegacyInverter;
        var defaults = GetDefaultSerialOptions(protocol);
        SelectedBaudRate = defaults.BaudRate;
        SelectedDataBits = defaults.DataBits;
        SelectedParity = FindParityOption(defaults.Parity);
        SelectedStopBits = FindStopBitsOption(defaults.StopBits);
        StationAddressText = "1";

        // The endpoint is replaced when forced, when blank, or when it looks like the other kind:
        // a COM port under EtherCat, or an EtherCAT name under a serial protocol.
        if (forceEndpointRefresh ||
            string.IsNullOrWhiteSpace(EndpointText) ||
            ShouldReplaceEndpointText(protocol, EndpointText))
        {
            // EtherCat gets the fixed adapter name "EtherCAT-Master"; serial protocols take the
            // first listed port, or empty text when no port exists.
            EndpointText = protocol == DeviceProtocolKind.EtherCat
                ? "EtherCAT-Master"
                : EndpointOptions.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>
    /// Mirrors ApplyProtocolDefaults for the online tab, whose endpoint list may also include the
    /// all-ports entry as a fallback.
    /// </summary>
    private void ApplyOnlineProtocolDefaults(bool forceEndpointRefresh)
    {
        var protocol = OnlineSelectedCommunicationMode?.Value ?? DeviceProtocolKind.LegacyInverter;
        var defaults = GetDefaultSerialOptions(protocol);
        OnlineSelectedBaudRate = defaults.BaudRate;
        OnlineSelectedDataBits = defaults.DataBits;
        OnlineSelectedParity = FindParityOption(defaults.Parity);
        OnlineSelectedStopBits = FindStopBitsOption(defaults.StopBits);

        if (forceEndpointRefresh ||
            string.IsNullOrWhiteSpace(OnlineEndpointText) ||
            ShouldReplaceEndpointText(protocol, OnlineEndpointText))
        {
            OnlineEndpointText = protocol == DeviceProtocolKind.EtherCat
                ? "EtherCAT-Master"
                : OnlineEndpointOptions.FirstOrDefault() ?? string.Empty;
        }

        OnlineStationAddressText = "1";
    }

    private void ApplySuggestedDeviceName(bool forceOverwrite)
    {
        // Non-forced calls overwrite only an empty name or one still equal to the last suggestion,
        // ignoring case. Once the user types a name of their own, only forced calls replace it.
        if (!forceOverwrite &&
            !string.IsNullOrWhiteSpace(DeviceName) &&
            !string.Equals(DeviceName, _lastSuggestedDeviceName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var descriptor = ResolveSelectedCatalog();
        // With no resolvable catalog, both the name and the remembered suggestion are left as they
        // are.
        if (descriptor is null)
        {
            return;
        }

        var suggestedName = BuildUniqueDeviceName(descriptor);
        _lastSuggestedDeviceName = suggestedName;
        DeviceName = suggestedName;
    }

    private void RefreshSerialEndpointOptions(bool preserveSelection)
    {
        // Enumerates ports synchronously on the calling thread, unlike the refresh and search
        // commands.
        ApplySerialEndpointOptions(GetAvailableSerialEndpoints(), preserveSelection);
    }

    private void ApplySerialEndpointOptions(IReadOnlyList<string> endpoints, bool preserveSelection)
    {
        // Both endpoint texts are captured before the lists are cleared and refilled.
        var currentOfflineEndpoint = EndpointText;
        var currentOnlineEndpoint = OnlineEndpointText;
        ReplaceItems(EndpointOptions, endpoints);
        ReplaceItems(OnlineEndpointOptions, BuildOnlineEndpointOptions(endpoints));

        if (!preserveSelection)
        {
            return;
        }

        // A captured text is written back only when it is non-blank and either still listed
        // (ignoring case) or the tab is in EtherCat mode, where the text is an adapter name and
        // not a port.
        if (!string.IsNullOrWhiteSpace(currentOfflineEndpoint) &&
            (SelectedCommunicationMode?.Value == DeviceProtocolKind.EtherCat || EndpointOptions.Any(endpoint => string.Equals(endpoint, currentOfflineEndpoint, StringComparison.OrdinalIgnoreCase))))
        {
            EndpointText = currentOfflineEndpoint;
        }

        if (!string.IsNullOrWhiteSpace(currentOnlineEndpoint) &&
            (OnlineSelectedCommunicationMode?.Value == DeviceProtocolKind.EtherCat || OnlineEndpointOptions.Any(endpoint => string.Equals(endpoint, currentOnlineEndpoint, StringComparison.OrdinalIgnoreCase))))
        {
            OnlineEndpointText = currentOnlineEndpoint;
        }
    }

    private bool TryBuildPendingItem(out AddDevicePendingItem? item, out string errorMessage)
    {
        // Checks run in a fixed order and stop at the first failure: catalog, non-blank unused
        // name, positive station, mode, then the endpoint rules.
        item = null;
        errorMessage = string.Empty;

        var descriptor = ResolveSelectedCatalog();
        if (descriptor is null)
        {
            errorMessage = "请先选择有效的系列、功率段和固件版本。";
            return false;
        }

        var deviceName = DeviceName.Trim();
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            errorMessage = "设备名称不能为空。";
            return false;
        }

        if (IsDeviceNameUsed(deviceName))
        {
            errorMessage = $"设备名称 {deviceName} 已存在，请更换后再添加。";
            return false;
        }

        if (!int.TryParse(StationAddressText, out var stationAddress) || stationAddress <= 0)
        {
            errorMessage = "站号必须是大于 0 的整数。";
            return false;
        }

        var protocolOption = SelectedCommunicationMode;
        if (protocolOption is null)
        {
            errorMessage = "请选择通信协议。";
            return false;
        }

        var endpoint = EndpointText.Trim();
        // EtherCat needs an adapter name, while a serial protocol may be left without a port.
        if (protocolOption.Value == DeviceProtocolKind.EtherCat && string.IsNullOrWhiteSpace(endpoint))
        {
            errorMessage = "端口或适配器不能为空。";
            return false;
        }

        // A serial device without a port is allowed, but only one per station address across
        // existing and queued devices. Example: a second port-less device on station 1 is refused.
        if (protocolOption.Value != DeviceProtocolKind.EtherCat &&
            string.IsNullOrWhiteSpace(endpoint) &&
            IsBlankSerialEndpointStationUsed(stationAddress))
        {
            errorMessage = $"已存在未配置串口且站号为 {stationAddress} 的设备，请更换站号后再添加。";
            return false;
        }

        // Port occupancy is checked on the normalized endpoint, so " com3" and "COM3" collide.
        if (protocolOption.Value != DeviceProtocolKind.EtherCat &&
            !string.IsNullOrWhiteSpace(endpoint) &&
            IsSerialEndpointUsed(endpoint))
        {
            errorMessage = $"串口 {endpoint} 已被其它设备占用，请选择未使用的串口后再添加。";
            return false;
        }

        var profile = BuildConnectionProfile(
            deviceName,
            protocolOption.Value,
            endpoint,
            stationAddress);
        // Offline entries do not read parameters after adding, while online hits set this to true.
        var plan = new OfflineDeviceCreationPlan(
            deviceName,
            descriptor,
            profile,
            ShouldReadParametersAfterAdd: false);

        // The catalog's ModelKey fills the model column; online hits show the discovered ModelName
        // instead.
        item = new AddDevicePendingItem(
            plan,
            descriptor.ModelKey,
            descriptor.FirmwareVersion,
            protocolOption.DisplayName,
            BuildCommunicationDetail(protocolOption.Value, endpoint, stationAddress));
        return true;
    }

    private ParameterCatalogDescriptor? ResolveSelectedCatalog()
    {
        // Returns the first descriptor that matches all three selections ignoring case, or null
        // when none does.
        return _availableCatalogs.FirstOrDefault(descriptor =>
            string.Equals(descriptor.Series, SelectedSeries, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(descriptor.PowerSegment, SelectedPowerSegment, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(descriptor.FirmwareVersion, SelectedFirmwareVersion, StringComparison.OrdinalIgnoreCase));
    }

    private IReadOnlyList<ParameterCatalogDescriptor> ResolveOnlineCandidateCatalogs()
    {
        // Blank or all-series selections search every catalog, including series outside the
        // visible set.
        if (string.IsNullOrWhiteSpace(OnlineSelectedSeries) || IsAllOnlineSeries(OnlineSelectedSeries))
        {
            return _availableCatalogs.ToArray();
        }

        return _availableCatalogs
            .Where(descriptor => string.Equals(descriptor.Series, OnlineSelectedSeries, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private static bool TryResolveOnlineCatalog(
        DiscoveredDeviceInfo device,
        IReadOnlyList<ParameterCatalogDescriptor> candidateCatalogs,
        DeviceProtocolKind protocol,
        out ParameterCatalogDescriptor? matchedDescriptor)
    {
        matchedDescriptor = null;
        if (candidateCatalogs.Count == 0)
        {
            return false;
        }

        // A ModbusRtu hit reporting the generic MODBUS-RTU-ONLINE catalog id takes the first
        // candidate catalog outright, without any series check.
        if (protocol == DeviceProtocolKind.ModbusRtu &&
            string.Equals(device.DeviceIdentity.CatalogId, "MODBUS-RTU-ONLINE", StringComparison.OrdinalIgnoreCase))
        {
            matchedDescriptor = candidateCatalogs.First();
            return true;
        }

        // Otherwise the device's series must occur among the candidates. The match is then the
        // first descriptor whose trimmed CatalogId equals the device's, ignoring case.
        if (!candidateCatalogs.Any(descriptor => string.Equals(descriptor.Series, device.DeviceIdentity.Series, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        matchedDescriptor = candidateCatalogs.FirstOrDefault(descriptor =>
            string.Equals(NormalizeCatalogId(descriptor.CatalogId), NormalizeCatalogId(device.DeviceIdentity.CatalogId), StringComparison.OrdinalIgnoreCase));
        return matchedDescriptor is not null;
    }

    private ConnectionProfile BuildConnectionProfile(
        string displayName,
        DeviceProtocolKind protocol,
        string endpoint,
        int stationAddress)
    {
        // Serial settings come from the offline form, with None parity and one stop bit when
        // nothing is selected. EtherCat profiles do not receive them.
        var serialDefaults = new SerialPortOptions
        {
            BaudRate = SelectedBaudRate,
            DataBits = SelectedDataBits,
            Parity = SelectedParity?.Value ?? SerialParityKind.None,
            StopBits = SelectedStopBits?.Value ?? SerialStopBitsKind.One
        };

        // Any protocol other than ModbusRtu and EtherCat gets a legacy serial profile.
        return protocol switch
        {
            DeviceProtocolKind.ModbusRtu => ConnectionProfile.CreateModbusRtuSerial(displayName, endpoint, stationAddress, serialDefaults),
            DeviceProtocolKind.EtherCat => ConnectionProfile.CreateEtherCat(displayName, endpoint, stationAddress),
            _ => ConnectionProfile.CreateLegacyInverterSerial(displayName, endpoint, stationAddress, serialDefaults)
        };
    }

    private IReadOnlyList<SerialPortOptions> BuildOnlineSearchSerialPortCandidates()
    {
        var selectedOptions = new SerialPortOptions
        {
            BaudRate = OnlineSelectedBaudRate,
            DataBits = OnlineSelectedDataBits,
            Parity = OnlineSelectedParity?.Value ?? SerialParityKind.None,
            StopBits = OnlineSelectedStopBits?.Value ?? SerialStopBitsKind.One
        };

        var candidates = new List<SerialPortOptions>();
        var protocol = OnlineSelectedCommunicationMode?.Value ?? DeviceProtocolKind.LegacyInverter;
        // For ModbusRtu, the form's settings at every supported baud rate come first, led by the
        // chosen rate. Example: 38400 selected gives 38400, 19200, 57600 and 115200 with the
        // form's data bits, parity and stop bits. The protocol's auto-probe list follows.
        if (protocol == DeviceProtocolKind.ModbusRtu)
        {
            foreach (var option in BuildPreferredModbusProbeCandidates(selectedOptions))
            {
                if (!candidates.Any(existing => IsSameSerialOptions(existing, option)))
                {
                    candidates.Add(option);
                }
            }
        }

        // Built-in probe lists are appended without duplicates. For LegacyInverter only this list
        // is used, so the form's own settings are probed only if the list contains them.
        var defaults = protocol == DeviceProtocolKind.ModbusRtu
            ? SerialPortOptions.ModbusRtuAutoProbeCandidates
            : SerialPortOptions.LegacyInverterAutoProbeCandidates;
        foreach (var option in defaults)
        {
            if (!candidates.Any(existing => IsSameSerialOptions(existing, option)))
            {
                candidates.Add(option);
            }
        }

        return candidates;
    }

    private static IReadOnlyList<SerialPortOptions> BuildPreferredModbusProbeCandidates(SerialPortOptions selectedOptions)
    {
        // The chosen baud rate leads, and the fixed rates follow without repeating it.
        var preferredBaudRates = new List<int> { selectedOptions.BaudRate };
        foreach (var baudRate in new[] { 19200, 38400, 57600, 115200 })
        {
            if (!preferredBaudRates.Contains(baudRate))
            {
                preferredBaudRates.Add(baudRate);
            }
        }

        var candidates = new List<SerialPortOptions>(preferredBaudRates.Count);
        foreach (var baudRate in preferredBaudRates)
        {
            // Each preferred candidate uses 200 ms read and write timeouts.
            candidates.Add(new SerialPortOptions
            {
                BaudRate = baudRate,
                DataBits = selectedOptions.DataBits,
                Parity = selectedOptions.Parity,
                StopBits = selectedOptions.StopBits,
                ReadTimeoutMilliseconds = 200,
                WriteTimeoutMilliseconds = 200
            });
        }

        return candidates;
    }

    private static bool IsSameSerialOptions(SerialPortOptions left, SerialPortOptions right)
    {
        // Timeouts are not compared, so a built-in entry that differs only in timeouts counts as a
        // duplicate and is dropped, keeping the earlier 200 ms candidate.
        return left.BaudRate == right.BaudRate &&
               left.DataBits == right.DataBits &&
               left.Parity == right.Parity &&
               left.StopBits == right.StopBits;
    }

    private IReadOnlyList<string> ResolveOnlineSearchEndpoints()
    {
        var endpoint = OnlineEndpointText.Trim();
        if (string.IsNullOrWhiteSpace(endpoint) || IsAllSerialEndpoints(endpoint))
        {
            // Returns the live EndpointOptions collection for the all-ports case, not a copy.
            return EndpointOptions;
        }

        return [endpoint];
    }

    private static IReadOnlyList<string> BuildOnlineEndpointOptions(IReadOnlyList<string> endpoints)
    {
        // The all-ports entry is appended last, and only when at least one port exists.
        if (endpoints.Count == 0)
        {
            return [];
        }

        var options = new List<string>(endpoints.Count + 1);
        options.AddRange(endpoints);
        options.Add(T(AllSerialEndpointsText));
        return options;
    }

    private static bool IsAllSerialEndpoints(string endpoint)
    {
        return string.Equals(endpoint, AllSerialEndpointsText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(endpoint, T(AllSerialEndpointsText), StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildCommunicationDetail(DeviceProtocolKind protocol, string endpoint, int stationAddress)
    {
        // Example: a serial device on COM3 at station 2 yields the text "COM3 / 站号 2" passed
        // through T; a blank port uses the unconfigured-port wording.
        if (protocol == DeviceProtocolKind.EtherCat)
        {
            return T($"适配器 {endpoint} / 从站 {stationAddress}");
        }

        return string.IsNullOrWhiteSpace(endpoint)
            ? T($"未配置串口 / 站号 {stationAddress}")
            : T($"{endpoint} / 站号 {stationAddress}");
    }

    private static string GetCommunicationTypeDisplayName(DeviceProtocolKind protocol)
    {
        // EtherCAT and any unlisted kind are shown without translation.
        return protocol switch
        {
            DeviceProtocolKind.LegacyInverter => T("自定义串口通讯"),
            DeviceProtocolKind.ModbusRtu => T("ModbusRTU通讯"),
            DeviceProtocolKind.EtherCat => "EtherCAT",
            _ => protocol.ToString()
        };
    }

    protected override void OnLanguageChangedInternal()
    {
        // Refreshes the title and, from each queued item's stored profile, its protocol name and
        // detail text.
        WindowTitle = T(IsNewProjectMode ? "新建工程" : "添加设备");
        foreach (var item in PendingDevices)
        {
            var profile = item.Plan.Profile;
            item.CommunicationType = GetCommunicationTypeDisplayName(profile.Protocol);
            item.CommunicationDetail = BuildCommunicationDetail(profile.Protocol, profile.Endpoint, profile.StationAddress);
        }
    }

    private static SerialPortOptions GetDefaultSerialOptions(DeviceProtocolKind protocol)
    {
        // Any protocol other than ModbusRtu, EtherCat included, gets the legacy serial defaults.
        return protocol == DeviceProtocolKind.ModbusRtu
            ? SerialPortOptions.ModbusRtuDefaults
            : SerialPortOptions.LegacyInverterDefaults;
    }

    private void ApplyOnlineSearchHit(DiscoveredDeviceInfo device, ConnectionProfile profile)
    {
        // Copies the first hit's endpoint, serial settings and station into the online tab, and
        // then into the offline tab together with its name.
        OnlineEndpointText = profile.Endpoint;
        OnlineSelectedBaudRate = profile.SerialPort.BaudRate;
        OnlineSelectedDataBits = profile.SerialPort.DataBits;
        OnlineSelectedParity = FindParityOption(profile.SerialPort.Parity);
        OnlineSelectedStopBits = FindStopBitsOption(profile.SerialPort.StopBits);
        OnlineStationAddressText = profile.StationAddress.ToString();

        DeviceName = profile.Name;
        EndpointText = profile.Endpoint;
        SelectedBaudRate = profile.SerialPort.BaudRate;
        SelectedDataBits = profile.SerialPort.DataBits;
        SelectedParity = FindParityOption(profile.SerialPort.Parity);
        SelectedStopBits = FindStopBitsOption(profile.SerialPort.StopBits);
        StationAddressText = profile.StationAddress.ToString();
        // Set in cascade order: each assignment fires a rebuild of the lists below before the next
        // value is written. The power segment is the identity's PowerSection converted with
        // ToString.
        SelectedSeries = device.DeviceIdentity.Series;
        SelectedPowerSegment = device.DeviceIdentity.PowerSection.ToString();
        SelectedFirmwareVersion = device.DeviceIdentity.FirmwareVersion;
    }

    private static string BuildOnlineSearchResultMessage(
        string selectedSeries,
        IReadOnlyList<string> searchedEndpoints,
        ConnectionProfile? matchedProfile,
        int addedCount,
        int mismatchedSeriesCount,
        int missingCatalogCount,
        IReadOnlyList<string> duplicateEndpointDetails)
    {
        // Parts are joined with "; " or "；" and end with a period. Example in English: 2 VH1
        // devices added and 1 mismatched gives "Added 2 VH1 device(s); Matched …; 1 device(s) did
        // not belong to the target series."
        var details = new List<string>();
        var isAllSeriesSearch = IsAllOnlineSeries(selectedSeries);
        var isEnglish = UiLanguageService.Instance.IsEnglish;
        if (addedCount > 0)
        {
            details.Add(isEnglish
                ? isAllSeriesSearch ? $"Added {addedCount} device(s)" : $"Added {addedCount} {selectedSeries} device(s)"
                : isAllSeriesSearch ? $"已加入 {addedCount} 台设备" : $"已加入 {addedCount} 台 {selectedSeries} 设备");
            if (matchedProfile is not null)
            {
                details.Add(isEnglish
                    ? $"Matched {matchedProfile.Endpoint}, {matchedProfile.SerialPort.BaudRate} bps, {matchedProfile.SerialPort.Parity}, {matchedProfile.SerialPort.StopBits} stop bits"
                    : $"命中端口 {matchedProfile.Endpoint}，{matchedProfile.SerialPort.BaudRate}bps，{matchedProfile.SerialPort.Parity}，{matchedProfile.SerialPort.StopBits} 停止位");
            }
        }
        else
        {
            // The searched ports are listed only when nothing was added.
            details.Add(isEnglish
                ? isAllSeriesSearch ? "No device is available to add" : "No " + selectedSeries + " device is available to add"
                : isAllSeriesSearch ? $"没有可加入的设备" : $"没有可加入的 {selectedSeries} 设备");
            details.Add(isEnglish
                ? $"Searched ports: {string.Join(", ", searchedEndpoints)}"
                : $"已搜索端口 {string.Join(", ", searchedEndpoints)}");
        }

        if (mismatchedSeriesCount > 0)
        {
            details.Add(isEnglish ? $"{mismatchedSeriesCount} device(s) did not belong to the target series" : $"{mismatchedSeriesCount} 台不属于目标系列");
        }

        if (missingCatalogCount > 0)
        {
            details.Add(isEnglish ? $"{missingCatalogCount} identified device(s) had no matching parameter catalog" : $"{missingCatalogCount} 台已识别但没有匹配到参数目录");
        }

        if (duplicateEndpointDetails.Count > 0)
        {
            details.Add(isEnglish
                ? $"Skipped {duplicateEndpointDetails.Count} device(s) because their serial ports were already in use: {string.Join("; ", duplicateEndpointDetails)}"
                : $"{duplicateEndpointDetails.Count} 台因串口重复被跳过：{string.Join("；", duplicateEndpointDetails)}");
        }

        return string.Join(isEnglish ? "; " : "；", details) + (isEnglish ? "." : "。");
    }

    private bool IsDeviceNameUsed(string deviceName)
    {
        // Existing names go through the set's case-insensitive comparer, and queued names through
        // an explicit case-insensitive comparison.
        return _existingDeviceNames.Contains(deviceName)
            || PendingDevices.Any(item => string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
    }

    private string BuildUniqueDeviceName(ParameterCatalogDescriptor descriptor)
    {
        // Picks the lowest positive index not yet taken. Example: with prefix-1 and prefix-3
        // present, the result is prefix-2.
        var prefix = BuildDeviceNamePrefix(descriptor);
        var occupiedIndexes = CollectOccupiedDeviceIndexes(prefix);
        var nextIndex = 1;
        while (occupiedIndexes.Contains(nextIndex))
        {
            nextIndex++;
        }

        return $"{prefix}-{nextIndex}";
    }

    private static string BuildDeviceNamePrefix(ParameterCatalogDescriptor descriptor)
    {
        // Series, segment and firmware are trimmed, with slashes turned into dashes, and joined by
        // "-"; blank parts are skipped. Example: "VH1", "40P7", "V1/2" → "VH1-40P7-V1-2". If every
        // part is blank, the fixed fallback text is used.
        var parts = new[]
        {
            SanitizeDeviceNamePart(descriptor.Series),
            SanitizeDeviceNamePart(descriptor.PowerSegment),
            SanitizeDeviceNamePart(descriptor.FirmwareVersion)
        };
        var prefix = string.Join(
            "-",
            parts.Where(part => !string.IsNullOrWhiteSpace(part)));

        return string.IsNullOrWhiteSpace(prefix)
            ? "设备"
            : prefix;
    }

    private HashSet<int> CollectOccupiedDeviceIndexes(string prefix)
    {
        var occupiedIndexes = new HashSet<int>();
        CollectOccupiedIndexes(_existingDeviceNames, prefix, occupiedIndexes);
        // Queued names are copied to an array before scanning.
        CollectOccupiedIndexes(PendingDevices.Select(item => item.DeviceName).ToArray(), prefix, occupiedIndexes);
        return occupiedIndexes;
    }

    private static void CollectOccupiedIndexes(IEnumerable<string> deviceNames, string prefix, HashSet<int> occupiedIndexes)
    {
        foreach (var deviceName in deviceNames)
        {
            if (TryParseDeviceNameIndex(deviceName, prefix, out var index))
            {
                occupiedIndexes.Add(index);
            }
        }
    }

    /// <summary>
    /// Example: with prefix "VH1-X", "vh1-x-07" gives 7, since the prefix match ignores case and
    /// int.TryParse accepts leading zeros. "VH1-X-1-2" fails because "1-2" is not an integer, and
    /// zero or negative values are rejected.
    /// </summary>
    private static bool TryParseDeviceNameIndex(string? deviceName, string prefix, out int index)
    {
        index = 0;
        if (string.IsNullOrWhiteSpace(deviceName) || string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        var expectedPrefix = prefix + "-";
        if (!deviceName.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(deviceName[expectedPrefix.Length..].Trim(), out index) && index > 0;
    }

    private bool IsSerialEndpointUsed(string endpoint)
    {
        // A blank endpoint never counts as used; port-less devices are checked by station address
        // instead.
        var normalizedEndpoint = NormalizeEndpoint(endpoint);
        if (string.IsNullOrWhiteSpace(normalizedEndpoint))
        {
            return false;
        }

        return _existingSerialEndpoints.Contains(normalizedEndpoint)
               || PendingDevices.Any(item =>
                   item.Plan.Profile.Kind == ConnectionKind.SerialPort &&
                   string.Equals(NormalizeEndpoint(item.Plan.Profile.Endpoint), normalizedEndpoint, StringComparison.OrdinalIgnoreCase));
    }

    private string BuildDuplicateEndpointDetail(DiscoveredDeviceInfo device, string endpoint)
    {
        var normalizedEndpoint = NormalizeEndpoint(endpoint);
        // Shows the raw endpoint only when it normalizes to blank.
        var displayEndpoint = string.IsNullOrWhiteSpace(normalizedEndpoint) ? endpoint : normalizedEndpoint;
        var occupiedBy = ResolveSerialEndpointOwner(normalizedEndpoint);
        if (UiLanguageService.Instance.IsEnglish)
        {
            return string.IsNullOrWhiteSpace(occupiedBy)
                ? device.DeviceIdentity.ModelName + " uses " + displayEndpoint
                : $"{device.DeviceIdentity.ModelName} uses {displayEndpoint}, which is already used by {occupiedBy}";
        }

        return string.IsNullOrWhiteSpace(occupiedBy)
            ? device.DeviceIdentity.ModelName + " 使用 " + displayEndpoint
            : $"{device.DeviceIdentity.ModelName} 使用 {displayEndpoint}，已被 {occupiedBy} 占用";
    }

    private static string FormatExistingDeviceOwner(string displayName, DeviceIdentity? deviceIdentity)
    {
        // Example: "Pump" with model M and firmware F gives "Pump（M/F）", without firmware
        // "Pump（M）", and with no model just "Pump".
        if (deviceIdentity is null || string.IsNullOrWhiteSpace(deviceIdentity.ModelName))
        {
            return displayName;
        }

        var deviceModelText = string.IsNullOrWhiteSpace(deviceIdentity.FirmwareVersion)
            ? deviceIdentity.ModelName
            : deviceIdentity.ModelName + "/" + deviceIdentity.FirmwareVersion;
        return displayName + "（" + deviceModelText + "）";
    }

    private string ResolveSerialEndpointOwner(string normalizedEndpoint)
    {
        // Existing sessions take precedence; queued items are consulted only when no existing
        // owner is recorded for the port.
        if (string.IsNullOrWhiteSpace(normalizedEndpoint))
        {
            return string.Empty;
        }

        if (_existingSerialEndpointOwners.TryGetValue(normalizedEndpoint, out var owner) &&
            !string.IsNullOrWhiteSpace(owner))
        {
            return owner;
        }

        var pendingOwners = PendingDevices
            .Where(item =>
                item.Plan.Profile.Kind == ConnectionKind.SerialPort &&
                string.Equals(NormalizeEndpoint(item.Plan.Profile.Endpoint), normalizedEndpoint, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.DeviceName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return pendingOwners.Length == 0
            ? string.Empty
            : string.Join("、", pendingOwners);
    }

    private bool IsBlankSerialEndpointStationUsed(int stationAddress)
    {
        // Counts only serial entries whose endpoint normalizes to blank, among existing sessions
        // and queued items.
        return _existingSerialBlankEndpointStationAddresses.Contains(stationAddress)
               || PendingDevices.Any(item =>
                   item.Plan.Profile.Kind == ConnectionKind.SerialPort &&
                   string.IsNullOrWhiteSpace(NormalizeEndpoint(item.Plan.Profile.Endpoint)) &&
                   item.Plan.Profile.StationAddress == stationAddress);
    }

    private void RenumberPendingDevices()
    {
        // Sequence is 1-based and follows list order.
        for (var index = 0; index < PendingDevices.Count; index++)
        {
            PendingDevices[index].Sequence = index + 1;
        }
    }

    private NamedOption<SerialParityKind>? FindParityOption(SerialParityKind value)
    {
        // Returns null when the value is not among the listed options.
        return ParityOptions.FirstOrDefault(option => option.Value == value);
    }

    private NamedOption<SerialStopBitsKind>? FindStopBitsOption(SerialStopBitsKind value)
    {
        return StopBitsOptions.FirstOrDefault(option => option.Value == value);
    }

    private static bool ShouldReplaceEndpointText(DeviceProtocolKind protocol, string endpointText)
    {
        // Decides whether an endpoint belongs to the other kind: a COM name under EtherCat, or an
        // EtherCAT name under a serial protocol.
        return protocol == DeviceProtocolKind.EtherCat
            ? endpointText.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            : endpointText.StartsWith("EtherCAT", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> GetAvailableSerialEndpoints()
    {
        // Names are trimmed and deduplicated ignoring case. COM ports sort by number, and the rest
        // follow by name. Example: "COM10", "COM2", "USB0" → COM2, COM10, USB0.
        return SerialPort.GetPortNames()
            .Where(portName => !string.IsNullOrWhiteSpace(portName))
            .Select(portName => portName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ParseComPortOrder)
            .ThenBy(portName => portName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Clears and refills the same instance, raising a reset followed by one add per item.
    /// </summary>
    private static void ReplaceItems<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    private static string NormalizeEndpoint(string? endpoint)
    {
        // Example: " com3 " → "COM3"; null or whitespace gives an empty string.
        return string.IsNullOrWhiteSpace(endpoint)
            ? string.Empty
            : endpoint.Trim().ToUpperInvariant();
    }

    private static string NormalizeCatalogId(string? catalogId)
    {
        // Only trims; callers compare the result ignoring case.
        return string.IsNullOrWhiteSpace(catalogId)
            ? string.Empty
            : catalogId.Trim();
    }

    private static string SanitizeDeviceNamePart(string? value)
    {
        // Slashes of both kinds become dashes, so "V1/2" becomes "V1-2".
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim()
                .Replace('/', '-')
                .Replace('\\', '-');
    }

    private static int ParseComPortOrder(string portName)
    {
        // "COM7" → 7. "COMX" and "USB0" → int.MaxValue, which sorts them after all numbered COM
        // ports.
        return portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(portName[3..], out var order)
            ? order
            : int.MaxValue;
    }
}
