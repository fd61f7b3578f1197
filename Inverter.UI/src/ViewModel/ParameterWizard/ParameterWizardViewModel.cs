/*
 * Drives the parameter setup wizard document for one device session. ApplyNavigation resolves the
 * session (the one named in the request, or else the current one), moves its SessionUpdated
 * handler to that session, and rebuilds the six fixed step modules. For an online session it also
 * starts a background read of the wizard's parameters. After that, each session update refreshes
 * every field from the runtime values on the UI thread. The step commands move CurrentStepIndex
 * and recompute step states, and Finish also tries a project auto-save. Field edits arrive from
 * the view through ApplyFieldValueAsync, and the run-control buttons through
 * ExecuteFieldActionAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.ViewModel.SelfLearning;

namespace Inverter.UI.ViewModel.ParameterWizard;

/// <summary>
/// The parameter setup wizard: one module of parameter sections per step, built from the bound
/// session's catalog and showing its current values. Edits are validated and written through the
/// session; the run-control buttons go through the run-control coordinator.
/// </summary>
public sealed partial class ParameterWizardViewModel : DockDocumentViewModel
{
    public const string PageKey = "ParameterWizard";

    /// <summary>
    /// These are the run command values of the three action buttons. ExecuteFieldActionAsync maps
    /// each one to a coordinator call, and any other value is ignored with a message.
    /// </summary>
    private const long ForwardRunActionValue = 1;
    private const long DecelerationStopActionValue = 5;
    private const long FaultResetActionValue = 7;

    private readonly InverterApplicationHost _applicationHost;
    private readonly AlarmMonitorBackgroundService _alarmMonitorService;
    private readonly RunControlCoordinatorService _runControlCoordinator;
    /// <summary>
    /// This is the session whose SessionUpdated event this instance listens to. Only BindSession
    /// changes it.
    /// </summary>
    private IDeviceSession? _boundSession;
    /// <summary>
    /// Guards against overlapping writes: a call to ApplyFieldValueAsync made while another is
    /// writing returns false at once, without a message.
    /// </summary>
    private bool _isApplyingFieldValue;
    /// <summary>
    /// Set by Finish so that every step shows as completed. PreviousStep clears it, and so does
    /// navigating to a different session.
    /// </summary>
    private bool _isFinished;

    /// <summary>
    /// Holds the translation current at construction time; ApplyNavigation sets it again straight
    /// away.
    /// </summary>
    [ObservableProperty]
    private string deviceName = T("未选择设备");

    [ObservableProperty]
    private ObservableCollection<ParameterWizardStepItem> steps = new();

    [ObservableProperty]
    private ObservableCollection<ParameterWizardModuleViewModel> modules = new();

    /// <summary>
    /// Changing the step updates CurrentModule and the enabled state of the three step commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentModule))]
    [NotifyCanExecuteChangedFor(nameof(PreviousStepCommand), nameof(NextStepCommand), nameof(FinishCommand))]
    private int currentStepIndex;

    public ParameterWizardViewModel(
        InverterApplicationHost applicationHost,
        AlarmMonitorBackgroundService alarmMonitorService,
        RunControlCoordinatorService runControlCoordinator,
        DocumentNavigationRequest request)
        : base(
            request.ComposeDocumentId(),
            BuildTitle(request.DeviceName),
            request.ResolveRegion(DockDocumentRegion.Center))
    {
        _applicationHost = applicationHost;
        _alarmMonitorService = alarmMonitorService;
        _runControlCoordinator = runControlCoordinator;
        // At this point _boundSession is null and CurrentStepIndex is 0, so the first build always
        // starts at the first step.
        ApplyNavigation(request);
    }

    public string? SessionId { get; private set; }

    /// <summary>
    /// Null only when the index lies outside the module list, for example while no modules exist.
    /// </summary>
    public ParameterWizardModuleViewModel? CurrentModule =>
        CurrentStepIndex >= 0 && CurrentStepIndex < Modules.Count ? Modules[CurrentStepIndex] : null;

    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        SessionId = request.SessionId;
        DeviceName = string.IsNullOrWhiteSpace(request.DeviceName) ? T("未选择设备") : request.DeviceName;
        Title = BuildTitle(request.DeviceName);

        // A blank SessionId falls back to the host's current session. When the result is null, the
        // wizard is built without a session and its fields stay disabled.
        var session = string.IsNullOrWhiteSpace(request.SessionId)
            ? _applicationHost.Sessions.CurrentSession
            : _applicationHost.Sessions.GetSession(request.SessionId);
        // Navigating again to the same device keeps the wizard where it is; another device starts
        // it over at its first step.
        var isSameSession = ReferenceEquals(session, _boundSession);
        // The &= keeps the finished flag for the same session and clears it for any other.
        _isFinished &= isSameSession;
        BindSession(session);
        // Every navigation replaces all field view models, and each new field takes its value from
        // the session runtime as it is built.
        RebuildSteps(session, isSameSession ? CurrentStepIndex : 0);
        // The read is fire-and-forget. ReadWizardParametersSafelyAsync catches its own exceptions
        // and reports them in StatusMessage.
        if (session is { IsOnline: true })
        {
            _ = ReadWizardParametersSafelyAsync(session);
        }
    }

    public override bool BelongsToSession(string? sessionId)
    {
        // A blank id never matches, and the comparison ignores case.
        return !string.IsNullOrWhiteSpace(sessionId)
               && string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase);
    }

    public override void RefreshSessionDisplayName(SessionDisplayNameChangedEventArgs e)
    {
        if (!BelongsToSession(e.SessionId))
        {
            return;
        }

        DeviceName = e.DisplayName;
        Title = BuildTitle(e.DisplayName);
    }

    public override void Dispose()
    {
        // Unhooks SessionUpdated so that the session no longer refreshes this document or holds a
        // reference to it after disposal.
        BindSession(null);
        base.Dispose();
    }

    protected override void OnLanguageChangedInternal()
    {
        var session = _boundSession;
        // Rebuilds with the current step, so a language change keeps the user's place while
        // labels, hints and option texts are translated again.
        DeviceName = string.IsNullOrWhiteSpace(session?.DisplayName) ? T("未选择设备") : session!.DisplayName;
        Title = BuildTitle(session?.DisplayName);
        RebuildSteps(session, CurrentStepIndex);
    }

    private bool CanGoPrevious() => CurrentStepIndex > 0;

    /// <summary>
    /// With six modules the indices run from 0 to 5. Next is enabled up to step 4, and Finish only
    /// on step 5.
    /// </summary>
    private bool CanGoNext() => CurrentStepIndex < Steps.Count - 1;

    private bool CanFinish() => Steps.Count > 0 && CurrentStepIndex == Steps.Count - 1;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void PreviousStep()
    {
        // Going back clears the finished state, so later steps no longer show as completed.
        _isFinished = false;
        CurrentStepIndex--;
        UpdateStepStates();
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void NextStep()
    {
        CurrentStepIndex++;
        UpdateStepStates();
    }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private void Finish()
    {
        _isFinished = true;
        UpdateStepStates();
        // The save result is discarded; the status message reports completion either way.
        _applicationHost.Projects.TryAutoSave(out _, out _);
        StatusMessage = "参数设置向导已完成。";
    }

    /// <summary>
    /// Steps before the current one are completed; after Finish every step is.
    /// </summary>
    private void UpdateStepStates()
    {
        foreach (var step in Steps)
        {
            step.IsCurrent = step.Index == CurrentStepIndex;
            // Example: on step 2, not finished, steps 0 and 1 are completed, step 2 is current,
            // and steps 3 to 5 are neither.
            step.IsCompleted = _isFinished || step.Index < CurrentStepIndex;
        }
    }

    /// <summary>
    /// An action button sends its ActionValue as a run command. A run is refused while the alarm
    /// monitor reports an alarm on the device, as the self-learning page refuses to start then.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ExecuteFieldActionAsync(ParameterWizardFieldViewModel? field)
    {
        // Only action-button fields carry a run command; any other field is ignored.
        if (field is not { IsActionButton: true })
        {
            return;
        }

        var session = _boundSession;
        if (session is null)
        {
            StatusMessage = "当前没有可操作的设备。";
            return;
        }

        // The alarm snapshot blocks only forward run. Stop and fault reset are still sent while an
        // alarm is active.
        var alarm = _alarmMonitorService.GetSnapshot(session.SessionId);
        if (field.ActionValue == ForwardRunActionValue && alarm.HasAlarm)
        {
            // The message shows the resolved alarm code and the fault text, both from the same
            // snapshot.
            StatusMessage = $"当前已有报警，不能启动：{AlarmMonitorBackgroundService.ResolveAlarmCode(alarm.FaultCode)}-{alarm.FaultText}";
            return;
        }

        try
        {
            // Any value other than the three constants gives an Ignored result whose message names
            // the field.
            var result = field.ActionValue switch
            {
                ForwardRunActionValue => await _runControlCoordinator.ForwardRunAsync(session),
                DecelerationStopActionValue => await _runControlCoordinator.DecelerationStopAsync(session),
                FaultResetActionValue => await _runControlCoordinator.FaultResetAsync(session),
                _ => RunControlWriteResult.Ignored($"{field.Label} 没有对应的运行命令。")
            };
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            // Exceptions from the coordinator go into StatusMessage instead of leaving the
            // command.
            StatusMessage = $"{field.Label} 失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Validates the field's value against its definition and writes it through the session, with
    /// alarm polling paused for the write. Returns false, with the reason in StatusMessage, when
    /// the value is refused or the write fails; the field then shows the session's value again.
    /// </summary>
    public async Task<bool> ApplyFieldValueAsync(ParameterWizardFieldViewModel? field)
    {
        // These cases are refused silently, with StatusMessage unchanged: a missing definition, a
        // read-only field, an action button, a disabled field, or a write already in progress.
        if (field?.Definition is null
            || field.IsReadOnly
            || field.IsActionButton
            || !field.IsEnabled
            || _isApplyingFieldValue)
        {
            return false;
        }

        var session = _boundSession;
        if (session is null)
        {
            StatusMessage = "当前没有可写入的设备。";
            return false;
        }

        // The checks and messages of the self-learning page: options, empty, parse, sign, range.
        if (!SelfLearningViewModel.TryResolveFieldWriteValue(field, out var targetValue, out var normalizedValueText, out var validationError))
        {
            // The shared check supplies validationError. The field is then refreshed to the
            // session's value, unless it is still being edited.
            StatusMessage = validationError;
            RefreshField(field, session);
            return false;
        }

        // The value compared is the last one read from the device, or the definition's default
        // when none has been read.
        var currentValue = session.Runtime.TryGetActualValue(field.Key, out var actualValue)
            ? actualValue
            : field.Definition.DefaultValue;
        // An unchanged value is committed with no write and no auto-save. For example, typing 50
        // over a read value of 50 sends nothing to the device.
        if (currentValue == targetValue)
        {
            field.CommitEditedValue(normalizedValueText);
            return true;
        }

        // The flag is set before the first await, so a second call made during the write returns
        // false.
        _isApplyingFieldValue = true;
        try
        {
            StatusMessage = $"正在写入 {field.DisplayName}...";
            IReadOnlyList<SessionParameterWriteResult> results;
            // Pausing the alarm monitor and waiting until it is idle keeps its polling out of the
            // write. The inner finally calls Resume even when the wait or the write throws.
            _alarmMonitorService.Pause();
            try
            {
                await _alarmMonitorService.WaitUntilIdleAsync();
                results = await session.WriteParametersAsync(new[] { new ParameterWriteRequest(field.Definition, targetValue) });
            }
            finally
            {
                _alarmMonitorService.Resume();
            }

            // A single request gives a single result. Any failed result fails the whole apply, and
            // the status shows its ErrorMessage or a generic text.
            var failedResult = results.FirstOrDefault(result => !result.Success);
            if (failedResult is not null)
            {
                StatusMessage = failedResult.ErrorMessage ?? $"{field.DisplayName} 写入失败。";
                RefreshField(field, session);
                return false;
            }

            // Commits the edited text first, then refreshes every field from the runtime, then
            // tries an auto-save whose outcome is not reported.
            field.CommitEditedValue(normalizedValueText);
            RefreshFields(session);
            _applicationHost.Projects.TryAutoSave(out _, out _);
            StatusMessage = $"{field.DisplayName} 写入成功。";
            return true;
        }
        catch (Exception ex)
        {
            // An exception from the wait or the write is handled like a failed result: its message
            // is shown and the field is refreshed.
            StatusMessage = $"{field.DisplayName} 写入失败：{ex.Message}";
            RefreshField(field, session);
            return false;
        }
        finally
        {
            // Cleared in finally, so later edits can be written after any outcome.
            _isApplyingFieldValue = false;
        }
    }

    /// <summary>
    /// The steps and their parameters are the settings the self-learning, control block diagram
    /// and control panel pages use: control mode, motor nameplate, run command channel (with the
    /// run commands), frequency source and limits, acceleration/deceleration, I/O terminals.
    /// </summary>
    private void RebuildSteps(IDeviceSession? session, int stepIndex)
    {
        // Each call builds new module, section and field instances, so the UI rebinds to fresh
        // objects.
        Modules = new ObservableCollection<ParameterWizardModuleViewModel>
        {
            Module(0, "控制方式选择", "先确认当前操作的电机参数组和控制方式。",
                [Section(session, "控制方式", ("P0-25", "电机参数组选择"), ("P0-01", "第一电机控制方式选择"))],
                []),
            Module(1, "电机基本参数设置", "按电机铭牌设置电机的额定参数。",
                [Section(session, "电机参数", ("P1-00", "电机类型选择"), ("P1-01", "电机额定功率"), ("P1-02", "电机额定电压"),
                    ("P1-03", "电机额定电流"), ("P1-04", "电机额定频率"), ("P1-05", "电机额定转速"))],
                []),
            Module(2, "运行命令通道", "选择运行命令的来源，可在右侧试运行。",
                [Section(session, "运行命令通道", ("P0-02", "速度模式运行命令通道选择"))],
                [new ParameterWizardSectionViewModel(
                    "运行控制",
                    [
                        BuildActionButtonField(session, "RUN", "正转运行", ForwardRunActionValue),
                        BuildActionButtonField(session, "STOP", "减速停机", DecelerationStopActionValue),
                        BuildActionButtonField(session, "RESET", "故障复位", FaultResetActionValue)
                    ],
                    "运行命令经运行控制队列下发到当前设备。")]),
            Module(3, "频率给定设置", "选择频率源并设置频率限幅。",
                [Section(session, "频率设置", ("P0-03", "主频率源A输入通道选择"), ("P0-04", "辅助频率源B输入通道选择"), ("P0-10", "预置频率"))],
                [Section(session, "频率限幅", ("P0-13", "最大输出频率"), ("P0-15", "上限频率"), ("P0-17", "下限频率"))]),
            Module(4, "加减速设定", "设置加减速时间单位和加减速时间切换频率点。",
                [Section(session, "加减速设定", ("PC-09", "加减速时间单位"), ("PC-18", "加速时间切换频率点"), ("PC-20", "减速时间切换频率点"))],
                []),
            Module(5, "输入与输出", "设置输入端子和输出端子的功能。",
                [Section(session, "输入端子", ("P2-00", "输入端子X1功能选择"), ("P2-01", "输入端子X2功能选择"),
                    ("P2-02", "输入端子X3功能选择"), ("P2-03", "输入端子X4功能选择"))],
                [Section(session, "输出端子", ("P3-01", "输出端子Y1功能选择"), ("P3-13", "AO1输出选择"), ("P3-14", "AO2输出选择"))])
        };
        // One step item per module, carrying the module's index and title.
        Steps = new ObservableCollection<ParameterWizardStepItem>(
            Modules.Select(module => new ParameterWizardStepItem(module.StepIndex, module.Title)));
        // Clamping keeps a remembered index inside the new module list; with six modules an index
        // of 8 becomes 5.
        CurrentStepIndex = Math.Clamp(stepIndex, 0, Modules.Count - 1);
        // Raised explicitly because CurrentStepIndex may keep its value when Modules is replaced.
        // The generated setter then raises none of its notifications.
        OnPropertyChanged(nameof(CurrentModule));
        // For the same reason the three step commands re-evaluate here, against the new step
        // count.
        PreviousStepCommand.NotifyCanExecuteChanged();
        NextStepCommand.NotifyCanExecuteChanged();
        FinishCommand.NotifyCanExecuteChanged();
        UpdateStepStates();
    }

    private static ParameterWizardModuleViewModel Module(
        int stepIndex,
        string title,
        string description,
        IReadOnlyList<ParameterWizardSectionViewModel> leftSections,
        IReadOnlyList<ParameterWizardSectionViewModel> rightSections)
    {
        // The fourth constructor argument is always empty here. Field refresh and the parameter
        // read walk only the left and right sections.
        return new ParameterWizardModuleViewModel(stepIndex, title, description, [], leftSections, rightSections);
    }

    private ParameterWizardSectionViewModel Section(IDeviceSession? session, string title, params (string Key, string Label)[] parameters)
    {
        // Builds one field per key and label pair, in the given order, with an empty section note.
        return new ParameterWizardSectionViewModel(
            title,
            parameters.Select(parameter => BuildField(session, parameter.Key, parameter.Label)).ToArray(),
            string.Empty);
    }

    /// <summary>
    /// A parameter the catalog lacks is shown disabled with a hint; one with options is edited by
    /// choosing one of them.
    /// </summary>
    private static ParameterWizardFieldViewModel BuildField(IDeviceSession? session, string key, string label)
    {
        ParameterDefinition? definition = null;
        // A null session, or a key the catalog lacks, leaves definition null.
        session?.Catalog.TryGetDefinition(key, out definition);
        var localization = ParameterLocalizationService.Instance;
        // The label serves as the display name only when the catalog lacks the key. The value text
        // starts as the default, and RefreshField below replaces it with the session's value when
        // a session exists.
        var field = new ParameterWizardFieldViewModel(
            key,
            localization.GetDisplayName(definition, definition is null ? label : null),
            definition is null ? string.Empty : localization.GetDisplayValue(definition, definition.DefaultValue),
            localization.GetUnit(definition),
            SelfLearningViewModel.ResolveRangeText(definition),
            definition is null ? $"当前所选固件未提供 {key}，本参数不可用。" : string.Empty,
            definition?.IsHex == true,
            false,
            definition is not null,
            string.Empty,
            definition is null ? Array.Empty<ParameterOption>() : localization.LocalizeOptions(definition),
            definition: definition);
        RefreshField(field, session);
        return field;
    }

    private static ParameterWizardFieldViewModel BuildActionButtonField(IDeviceSession? session, string key, string label, long actionValue)
    {
        // Action buttons have no definition. They start enabled only when the session is online,
        // and RefreshField keeps that in step.
        return new ParameterWizardFieldViewModel(
            key,
            T(label),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            true,
            session?.IsOnline ?? false,
            string.Empty,
            Array.Empty<ParameterOption>(),
            ParameterWizardFieldControlKind.ActionButton,
            label,
            actionValue);
    }

    private void RefreshFields(IDeviceSession? session)
    {
        // Walks the left and right sections of every module, including steps not currently shown.
        foreach (var field in Modules
                     .SelectMany(module => module.LeftSections.Concat(module.RightSections))
                     .SelectMany(section => section.Fields))
        {
            RefreshField(field, session);
        }
    }

    /// <summary>
    /// A field being edited keeps its text; the others show the session's value, or the default
    /// when none has been read. Action buttons are enabled while the device is online.
    /// </summary>
    private static void RefreshField(ParameterWizardFieldViewModel field, IDeviceSession? session)
    {
        // Action buttons follow the online state on every refresh.
        if (field.IsActionButton)
        {
            field.IsEnabled = session?.IsOnline ?? false;
            return;
        }

        // A field being edited, a field without a definition, or a missing session leaves the
        // field as it is.
        if (field.IsEditing || field.Definition is null || session is null)
        {
            return;
        }

        var value = session.Runtime.TryGetActualValue(field.Key, out var actualValue)
            ? actualValue
            : field.Definition.DefaultValue;
        // The selected option is the one whose value equals the raw value, or null when none does,
        // for example for a value outside the option list.
        field.ApplyRuntimeValue(
            ParameterValueTextHelper.FormatRawValue(field.Definition, value),
            field.Options.FirstOrDefault(option => option.Value == value));
    }

    private async Task ReadWizardParametersSafelyAsync(IDeviceSession session)
    {
        // Collects the definitions of all value fields. Action buttons and keys the catalog lacks
        // have none, and OfType drops them.
        var definitions = Modules
            .SelectMany(module => module.LeftSections.Concat(module.RightSections))
            .SelectMany(section => section.Fields)
            .Select(field => field.Definition)
            .OfType<ParameterDefinition>()
            .ToArray();
        try
        {
            // Refreshes only the definitions the wizard shows.
            await session.RefreshParameterRangesAsync(definitions);
            StatusMessage = "已读取参数设置向导相关参数。";
        }
        catch (Exception ex)
        {
            // This method is not awaited by ApplyNavigation, so a failed read is reported only
            // through this message.
            StatusMessage = $"读取参数设置向导相关参数失败：{ex.Message}";
        }
    }

    private void BindSession(IDeviceSession? session)
    {
        // Binding the same session again does nothing, so the handler is never attached twice.
        if (ReferenceEquals(_boundSession, session))
        {
            return;
        }

        if (_boundSession is not null)
        {
            _boundSession.SessionUpdated -= Session_SessionUpdated;
        }

        _boundSession = session;
        if (_boundSession is not null)
        {
            _boundSession.SessionUpdated += Session_SessionUpdated;
        }
    }

    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        // Events from a session that is no longer bound are ignored.
        if (sender is not IDeviceSession session || !ReferenceEquals(session, _boundSession))
        {
            return;
        }

        // Session events may arrive off the UI thread, so the refresh is marshalled to the
        // dispatcher.
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the refresh runs at once.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshFields(session);
            return;
        }

        // Background priority queues the refresh behind input and rendering work.
        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RefreshFields(session)));
    }

    private static string BuildTitle(string? deviceName)
    {
        // The title is the translated wizard name, with " - " and the device name added when a
        // name is given.
        return string.IsNullOrWhiteSpace(deviceName)
            ? T("参数设置向导")
            : $"{T("参数设置向导")} - {deviceName}";
    }

    private static string T(string? sourceText)
    {
        return UiLanguageService.Instance.Translate(sourceText);
    }
}
