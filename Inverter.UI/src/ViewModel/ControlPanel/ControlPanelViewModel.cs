/*
 * Backs the single control panel document. It holds the selected device session, that device's
 * serial or EtherCAT settings, the communication parameter picker, the read/write test inputs and
 * the baud-rate switching state as observable properties for the view. The constructor builds the
 * fixed option lists and section entries, subscribes to the host's session list and
 * current-session events, then fills the serial port list and the device list for the requested
 * session. Later navigations reuse the same instance through ApplyNavigation. Several bool guard
 * fields mark programmatic refreshes, so each must be raised before, and cleared after, the code
 * that changes the bound properties.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using Inverter.Core;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Inverter.UI.ViewModel.ControlPanel;

/// <summary>
/// 控制面板单文档 ViewModel，以“项目树节点绑定唯一文档”的方式管理设备主页面。
/// </summary>
public partial class ControlPanelViewModel : DockDocumentViewModel
{
    /// <summary>
    /// 应用宿主，用于获取工程、会话和连接能力。
    /// </summary>
    private readonly InverterApplicationHost _applicationHost;

    /// <summary>
    /// 监控暂停协调服务，用于在设备级写操作期间临时暂停当前会话的监控轮询。
    /// </summary>
    private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;

    /// <summary>
    /// 运行控制统一协调服务，负责向正确监控内核转发设备写控制写请求。
    /// </summary>
    private readonly RunControlCoordinatorService _runControlCoordinator;

    /// <summary>
    /// 是否正在刷新设备器件列表；该标记用于阻止 ItemsSource 与 SelectedItem 之间的联动回写。
    /// </summary>
    private bool _isRefreshingDeviceOptions;

    /// <summary>
    /// 是否正在从当前文档刷新通讯参数界面，用于避免默认值被输入事件误判为用户编辑。
    /// </summary>
    private bool _isRefreshingCommunicationParameterDisplay;

    /// <summary>
    /// 最近一次通讯参数输入是否来自用户编辑；切换设备时据此决定是否提示写入。
    /// </summary>
    private bool _hasPendingCommunicationParameterEdit;

    /// <summary>
    /// 通讯参数 PER 选项弹出面板的打开状态。
    /// </summary>
    private bool _isCommunicationParameterPickerOpen;

    /// <summary>
    /// 打开 PER 弹窗时的原始值；用户关闭弹窗时用于恢复表格显示。
    /// </summary>
    private long? _communicationParameterPickerOriginalValue;

    /// <summary>
    /// 是否正在应用外部导航请求，避免把工程树选择误判为用户切换设备。
    /// </summary>
    private bool _isApplyingNavigation;

    /// <summary>
    /// 是否正在把当前工作区已选设备同步为左侧树节点，用于避免该同步再次触发下位机跳转。
    /// </summary>
    private bool _isSynchronizingSelectedDeviceFromCurrentSession;

    /// <summary>
    /// 最近一次已同步的当前设备 SessionId，用于避免切回其他 tab 时重复刷新页面。
    /// </summary>
    private string? _lastSelectedDeviceSessionId;

    /// <summary>
    /// 控制面板 PageKey。
    /// </summary>
    public const string PageKey = "ControlPanel";

    /// <summary>
    /// 通讯配置分区键。
    /// </summary>
    public const string CommunicationTypeSectionKey = "CommunicationType";

    /// <summary>
    /// 通讯给定分区键。
    /// </summary>
    public const string CommunicationGivenSectionKey = "CommunicationGiven";

    /// <summary>
    /// 读写测试分区键。
    /// </summary>
    public const string ReadWriteTestSectionKey = "ReadWriteTest";

    /// <summary>
    /// 波特率切换分区键。
    /// </summary>
    public const string BaudRateSwitchSectionKey = "BaudRateSwitch";

    /// <summary>
    /// 当前选中的二级功能。
    /// </summary>
    [ObservableProperty]
    private ControlPanelSectionItemViewModel? _selectedSectionItem;

    /// <summary>
    /// 当前选中的控制器件会话选项。
    /// </summary>
    [ObservableProperty]
    private DeviceSessionOptionViewModel? _selectedDeviceOption;

    /// <summary>
    /// 当前选中的设备协议。
    /// </summary>
    [ObservableProperty]
    private NamedOption<DeviceProtocolKind>? _selectedProtocol;

    /// <summary>
    /// 当前选中的校验位。
    /// </summary>
    [ObservableProperty]
    private NamedOption<SerialParityKind>? _selectedParity;

    /// <summary>
    /// 当前选中的停止位。
    /// </summary>
    [ObservableProperty]
    private NamedOption<SerialStopBitsKind>? _selectedStopBits;

    /// <summary>
    /// Selected serial baud rate; BaudRateOptions, built in the constructor, offers 19200, 38400,
    /// 57600 and 115200.
    /// </summary>
    [ObservableProperty]
    private int _selectedBaudRate;

    /// <summary>
    /// Selected data bits; DataBitsOptions offers only 7 and 8.
    /// </summary>
    [ObservableProperty]
    private int _selectedDataBits;

    /// <summary>
    /// 运行控制命令是否正在执行。
    /// </summary>
    [ObservableProperty]
    private bool _isRunCommandBusy;

    /// <summary>
    /// 当前选中的通讯参数。
    /// </summary>
    [ObservableProperty]
    private CommunicationParameterOptionViewModel? _selectedCommunicationParameterOption;

    /// <summary>
    /// 当前选中的通讯参数可选值。
    /// </summary>
    [ObservableProperty]
    private CommunicationParameterValueOptionViewModel? _selectedCommunicationParameterValueOption;

    /// <summary>
    /// 通讯参数写入操作是否正在执行。
    /// </summary>
    [ObservableProperty]
    private bool _isCommunicationParameterWriteBusy;

    /// <summary>
    /// 当前读写地址数值。
    /// </summary>
    [ObservableProperty]
    private int _readWriteAddressValue;

    /// <summary>
    /// 是否为十六进制输入模式。
    /// </summary>
    [ObservableProperty]
    private bool _isReadWriteHexMode;

    /// <summary>
    /// 是否写模式。
    /// </summary>
    [ObservableProperty]
    private bool _isReadWriteWriteMode;

    /// <summary>
    /// 是否正在执行读写测试操作。
    /// </summary>
    [ObservableProperty]
    private bool _isReadWriteBusy;

    /// <summary>
    /// Static so that field initializers such as _selectedDeviceName can call it, since C# field
    /// initializers cannot reference instance members.
    /// </summary>
    private static string T(string keyWithFallback)
    {
        // Passes the whole combined string, e.g. "Ui.Common.Offline|离线", to the shared
        // UiLanguageService instance and returns whatever it translates to.
        return UiLanguageService.Instance.Translate(keyWithFallback);
    }

    /// <summary>
    /// Translated format string plus arguments, for status messages that embed values.
    /// </summary>
    private static string F(string keyWithFallback, params object[] args)
    {
        // Formatting uses CurrentCulture, so numbers inserted into the translated template follow
        // the user's regional format rather than the invariant one.
        return string.Format(CultureInfo.CurrentCulture, T(keyWithFallback), args);
    }

    /// <summary>
    /// 控制面板订阅的会话集合。
    /// </summary>
    private readonly HashSet<string> _subscribedSessionIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 控制面板二级功能列表。
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ControlPanelSectionItemViewModel> _sectionItems = new();

    /// <summary>
    /// 控制面板器件下拉列表。
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceSessionOptionViewModel> _deviceOptions = new();

    /// <summary>
    /// 可选串口列表，避免用户反复手工输入错误设备号。
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _serialEndpointOptions = new();

    /// <summary>
    /// Connection endpoint entry, empty until a device selection fills it; it is plain text, not a
    /// choice bound to SerialEndpointOptions.
    /// </summary>
    [ObservableProperty]
    private string _endpointText = string.Empty;

    /// <summary>
    /// Station address kept as text, defaulting to "1".
    /// </summary>
    [ObservableProperty]
    private string _stationAddressText = "1";

    /// <summary>
    /// Device info card fields start as placeholders: a translated no-device name here, "-" for
    /// series, model, firmware, protocol and catalog id, and a translated offline state.
    /// </summary>
    [ObservableProperty]
    private string _selectedDeviceName = T("Ui.Common.NoDeviceSelected|未选择设备");

    [ObservableProperty]
    private string _selectedDeviceSeries = "-";

    [ObservableProperty]
    private string _selectedDeviceModel = "-";

    [ObservableProperty]
    private string _selectedDeviceFirmwareVersion = "-";

    [ObservableProperty]
    private string _selectedDeviceConnectionState = T("Ui.Common.Offline|离线");

    [ObservableProperty]
    private string _selectedDeviceProtocolName = "-";

    [ObservableProperty]
    private string _selectedCatalogId = "-";

    /// <summary>
    /// 最近一次运行控制命令的执行结果摘要。
    /// </summary>
    [ObservableProperty]
    private string _runCommandStatus = T("Ui.ControlPanel.RunCommand.SelectOnlineDevice|请选择在线设备后下发运行控制命令。");

    /// <summary>
    /// 通讯参数选择列表。
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CommunicationParameterOptionViewModel> _communicationParameterOptions = new();

    /// <summary>
    /// 当前选中通讯参数的可选值列表。
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CommunicationParameterValueOptionViewModel> _communicationParameterValueOptions = new();

    /// <summary>
    /// Free-text parameter value, defaulting to "0"; it is shown only while
    /// CommunicationParameterValueOptions is empty, otherwise the discrete option list replaces it.
    /// </summary>
    [ObservableProperty]
    private string _communicationParameterValueText = "0";

    /// <summary>
    /// Range hint for the selected communication parameter, empty by default.
    /// </summary>
    [ObservableProperty]
    private string _communicationParameterRangeText = string.Empty;

    /// <summary>
    /// Description of the selected communication parameter, empty by default.
    /// </summary>
    [ObservableProperty]
    private string _communicationParameterDescriptionText = string.Empty;

    /// <summary>
    /// Status line for parameter writes, starting with a prompt to select an online device.
    /// </summary>
    [ObservableProperty]
    private string _communicationParameterStatus = T("Ui.ControlPanel.CommunicationParameter.SelectOnlineDevice|请选择在线设备后写入通讯参数。");

    /// <summary>
    /// Register count for reads, defaulting to 1; ReadWriteLengthRangeText advertises 1-16, or
    /// 0x01-0x10 in hex mode.
    /// </summary>
    [ObservableProperty]
    private int _readWriteLengthValue = 1;

    /// <summary>
    /// Raw text of the address, defaulting to "0" to match _readWriteAddressValue's default of 0.
    /// </summary>
    [ObservableProperty]
    private string _readWriteAddressText = "0";

    /// <summary>
    /// Raw text of the length, defaulting to "1" to match _readWriteLengthValue.
    /// </summary>
    [ObservableProperty]
    private string _readWriteLengthText = "1";

    /// <summary>
    /// Target rate for the baud-rate switch, preset to 115200; candidates come from
    /// ReadWriteBaudRateOptions.
    /// </summary>
    [ObservableProperty]
    private int _selectedReadWriteBaudRate = 115200;

    [ObservableProperty]
    private string _baudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.BaudRateWaiting|请选择目标波特率后点击“切换”。");

    /// <summary>
    /// Data to write, defaulting to "0"; ReadWriteDataVisibility shows it only in write mode.
    /// </summary>
    [ObservableProperty]
    private string _readWriteDataText = "0";

    [ObservableProperty]
    private string _readWriteResultText = T("Ui.ControlPanel.ReadWrite.ResultPlaceholder|返回结果");

    /// <summary>
    /// Seeded with one grey (#777777) placeholder entry so the result log is not blank before the
    /// first operation.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReadWriteResultLogItem> _readWriteResultItems = new()
    {
        new ReadWriteResultLogItem(T("Ui.ControlPanel.ReadWrite.ResultPlaceholder|返回结果"), "#777777")
    };

    /// <summary>
    /// 构造控制面板文档 ViewModel。
    /// </summary>
    public ControlPanelViewModel(InverterApplicationHost applicationHost, MonitoringPauseCoordinatorService monitoringPauseCoordinatorService, RunControlCoordinatorService runControlCoordinator, DocumentNavigationRequest request)
        : base(PageKey, T("Ui.ControlPanel.Title|控制面板"), request.ResolveRegion(DockDocumentRegion.Center), canClose: true)
    {
        // The three services are stored for later commands; none of them is checked for null here.
        _applicationHost = applicationHost;
        _monitoringPauseCoordinatorService = monitoringPauseCoordinatorService;
        _runControlCoordinator = runControlCoordinator;
        // Protocol and parity lists come from helper methods assigned here, which is why those
        // properties start as null! and have private setters.
        ProtocolOptions = BuildProtocolOptions();
        ParityOptions = BuildParityOptions();
        // Stop-bit options pair each enum value with the display text "1", "2" or "1.5".
        StopBitsOptions =
        [
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.One, "1"),
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.Two, "2"),
            new NamedOption<SerialStopBitsKind>(SerialStopBitsKind.OnePointFive, "1.5")
        ];
        // Each entry pairs one of the section key constants with a translated title and an image
        // resource path in the Inverter.UI assembly; the Visibility properties compare
        // SelectedSectionItem.Key with these same keys.
        SectionItems =
        [
            new ControlPanelSectionItemViewModel(CommunicationGivenSectionKey, T("Ui.ControlPanel.Section.CommunicationGiven|通讯给定与运行"), "/Inverter.UI;component/Image/CommunicationGiven.png"),
            new ControlPanelSectionItemViewModel(CommunicationTypeSectionKey, T("Ui.ControlPanel.Section.CommunicationSettings|通讯设置"), "/Inverter.UI;component/Image/CommunicationType.png"),
            new ControlPanelSectionItemViewModel(ReadWriteTestSectionKey, T("Ui.ControlPanel.Section.ReadWriteTest|读写测试"), "/Inverter.UI;component/Image/readWrite.png"),
            new ControlPanelSectionItemViewModel(BaudRateSwitchSectionKey, T("Ui.ControlPanel.ReadWrite.SwitchBaudRate|切换波特率"), "/Inverter.UI;component/Image/CommunicationConfig.png")
        ];
        // Both lists start empty; the refresh calls at the end of the constructor fill them.
        DeviceOptions = [];
        SerialEndpointOptions = [];
        // This list serves the serial configuration; the read/write panel takes
        // LegacySwitchBaudRates through ReadWriteBaudRateOptions instead.
        BaudRateOptions = [19200, 38400, 57600, 115200];
        DataBitsOptions = [7, 8];
        // The parameter list is built once, and its first entry is preselected; FirstOrDefault
        // leaves the selection null if the builder returns no items.
        CommunicationParameterOptions = new ObservableCollection<CommunicationParameterOptionViewModel>(BuildCommunicationParameterOptions());
        SelectedCommunicationParameterOption = CommunicationParameterOptions.FirstOrDefault();
        // Subscribes to the host's session list and current-session changes so the device list can
        // follow sessions that change outside this panel.
        _applicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;
        _applicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
        // The port list is filled without touching the endpoint text, which the device selection
        // below loads from the session.
        RefreshSerialEndpointOptions(preserveSelection: false);
        // Loads the device list and selects the request's session; request.SessionId is passed as
        // is, so a blank id reaches RefreshDeviceOptions unchanged.
        RefreshDeviceOptions(request.SessionId);
    }

    /// <summary>
    /// 当前是否显示通讯配置面板。
    /// </summary>
    public Visibility CommunicationTypeVisibility => SelectedSectionItem?.Key == CommunicationTypeSectionKey
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示通讯给定面板。
    /// </summary>
    public Visibility CommunicationGivenVisibility => SelectedSectionItem?.Key == CommunicationGivenSectionKey
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示设备基础信息卡片；通讯设置页已有配置项，通讯给定页由左侧功能条承担切页。
    /// </summary>
    public Visibility CommonDeviceInfoVisibility => SelectedSectionItem?.Key == CommunicationTypeSectionKey
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示读写测试面板。
    /// </summary>
    public Visibility ReadWriteTestVisibility => SelectedSectionItem?.Key == ReadWriteTestSectionKey
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示波特率切换面板。
    /// </summary>
    public Visibility BaudRateSwitchVisibility => SelectedSectionItem?.Key == BaudRateSwitchSectionKey
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示串口通讯配置；非 EtherCAT 协议时显示。
    /// </summary>
    public Visibility SerialConfigurationVisibility => SelectedProtocol?.Value == DeviceProtocolKind.EtherCat
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// 当前是否显示 EtherCAT 通讯配置。
    /// </summary>
    public Visibility EtherCatConfigurationVisibility => SelectedProtocol?.Value == DeviceProtocolKind.EtherCat
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否已经选择设备。
    /// </summary>
    public bool HasSelectedDevice => SelectedDeviceOption?.Session != null;

    /// <summary>
    /// 当前是否可使用在线设备的运行控制按钮。
    /// </summary>
    public bool CanUseRunControlButtons => SelectedDeviceOption?.Session?.IsOnline == true;

    /// <summary>
    /// 当前是否可使用在线设备的通讯参数写入按钮。
    /// </summary>
    public bool CanUseCommunicationParameterSettings => SelectedDeviceOption?.Session?.IsOnline == true
        && !IsCommunicationParameterWriteBusy;

    /// <summary>
    /// 当前是否可使用读写测试按钮。
    /// </summary>
    public bool CanUseReadWriteTest => SelectedDeviceOption?.Session?.IsOnline == true
        && !IsReadWriteBusy;

    /// <summary>
    /// 当前选中设备是否允许执行“清除本机已记忆端口”。
    /// </summary>
    public bool CanClearSavedSerialPort => CanClearSavedSerialPortForSession(SelectedDeviceOption?.Session);

    /// <summary>
    /// 当前是否显示数值文本输入控件。
    /// </summary>
    public Visibility CommunicationParameterTextValueVisibility => CommunicationParameterValueOptions.Count == 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 当前是否显示离散选项下拉框。
    /// </summary>
    public Visibility CommunicationParameterOptionValueVisibility => CommunicationParameterValueOptions.Count == 0
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// 读写模式：读模式=true，写模式=false。
    /// </summary>
    public bool IsReadWriteReadMode
    {
        // Read mode is the inverse of the single stored write-mode flag, so the two can never
        // disagree.
        get => !IsReadWriteWriteMode;
        // Setting true switches to read mode. Setting false does nothing; leaving read mode
        // happens only by setting IsReadWriteWriteMode to true.
        set
        {
            if (value)
            {
                IsReadWriteWriteMode = false;
            }
        }
    }

    /// <summary>
    /// 十进制数据模式。
    /// 与 UI 绑定"十进制/十六进制"切换对应。
    /// </summary>
    public bool IsReadWriteDecimalMode
    {
        // Decimal mode is the inverse of IsReadWriteHexMode and follows the same rule: only true
        // is acted on, and false is ignored.
        get => !IsReadWriteHexMode;
        set
        {
            if (value)
            {
                IsReadWriteHexMode = false;
            }
        }
    }

    /// <summary>
    /// 寄存器地址输入范围提示。
    /// </summary>
    public string ReadWriteAddressRangeText => IsReadWriteHexMode
        ? "(0x0000-0xFFFF)"
        : "(0-65535)";

    /// <summary>
    /// 寄存器个数输入范围提示。
    /// </summary>
    public string ReadWriteLengthRangeText => IsReadWriteHexMode
        ? "(0x01-0x10)"
        : "(1-16)";

    /// <summary>
    /// 写入数据输入范围提示。
    /// </summary>
    public string ReadWriteDataRangeText => IsReadWriteHexMode
        ? "(0x0000-0xFFFF)"
        : "(0-65535)";

    /// <summary>
    /// 寄存器长度显示可见性（写模式隐藏）。
    /// </summary>
    public Visibility ReadWriteLengthVisibility => IsReadWriteWriteMode
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// 写入数据值显示可见性（写模式显示）。
    /// </summary>
    public Visibility ReadWriteDataVisibility => IsReadWriteWriteMode
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// 可选波特率列表。
    /// </summary>
    public IReadOnlyList<int> BaudRateOptions { get; }

    /// <summary>
    /// 读写测试面板使用的波特率候选列表。
    /// </summary>
    public IReadOnlyList<int> ReadWriteBaudRateOptions => LegacySwitchBaudRates;

    /// <summary>
    /// 可选数据位列表。
    /// </summary>
    public IReadOnlyList<int> DataBitsOptions { get; }

    /// <summary>
    /// 可选协议列表。
    /// </summary>
    public IReadOnlyList<NamedOption<DeviceProtocolKind>> ProtocolOptions { get; private set; } = null!;

    /// <summary>
    /// 可选校验位列表。
    /// </summary>
    public IReadOnlyList<NamedOption<SerialParityKind>> ParityOptions { get; private set; } = null!;

    /// <summary>
    /// 可选停止位列表。
    /// </summary>
    public IReadOnlyList<NamedOption<SerialStopBitsKind>> StopBitsOptions { get; }

    /// <summary>
    /// 判断当前控制面板是否允许响应某个设备会话。
    /// </summary>
    public override bool BelongsToSession(string sessionId)
    {
        // Returns false for every session id; the device this panel shows is chosen through
        // ApplyNavigation and the device selection instead.
        return false;
    }

    /// <summary>
    /// 复用同一个控制面板文档，并把工程树节点导航请求应用到当前文档上。
    /// </summary>
    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        // Reset on each navigation, so the title is translated again with the current UI language.
        Title = T("Ui.ControlPanel.Title|控制面板");
        // A blank or whitespace request id falls back to the host's current session, which may
        // itself be null. For example, SessionId "" with current session "S1" resolves to "S1".
        var sessionId = string.IsNullOrWhiteSpace(request.SessionId)
            ? _applicationHost.Sessions.CurrentSession?.SessionId
            : request.SessionId;

        // Raised before the refresh so that selection changes made by RefreshDeviceOptions and
        // SelectSectionByKey count as navigation, not as the user switching devices.
        _isApplyingNavigation = true;
        // The finally block clears the flag even if either call throws; otherwise later real user
        // selections would stay treated as navigation.
        try
        {
            RefreshDeviceOptions(sessionId);
            // Selects the section named by the page argument after the device list, so the section
            // applies to the device just selected.
            SelectSectionByKey(request.PageArgument);
        }
        finally
        {
            _isApplyingNavigation = false;
        }

        // Runs only after the flag is cleared and the final device and section are in place, so
        // the project tree reflects the selection this navigation produced.
        SyncProjectTreeToSelectedControlPanelNode();
    }
}
