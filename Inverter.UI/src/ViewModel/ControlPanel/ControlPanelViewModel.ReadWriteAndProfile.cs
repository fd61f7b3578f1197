/*
 * Backs part of a device control panel: it checks typed communication-parameter values against
 * their limits and builds the range and description texts shown beside them. It runs a raw
 * register read/write test, showing numbers in hex or decimal and logging each step to a result
 * list. It also keeps the selected device's information fields in step with its session and loads,
 * validates and saves connection settings. Auto-search for a serial device tries protocols and
 * serial settings in a set order. The range check and the range text share
 * ResolveCommunicationParameterMaximumValue, so the limit that is enforced and the limit that is
 * shown come from the same place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.View.Dialogs;
using CommunityToolkit.Mvvm.Input;

namespace Inverter.UI.ViewModel.ControlPanel;

public partial class ControlPanelViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Picks the raw text, parses it through the localization service, then applies an inclusive
    /// range check. On success errorMessage is empty. On a range failure, value still holds the
    /// parsed number, so callers must go by the return value.
    /// </summary>
    private bool TryParseCommunicationParameterValue(
        ParameterDefinition definition,
        out long value,
        out string errorMessage)
    {
        // A selected option wins over the typed text: its numeric value is used in invariant form
        // and the text box is ignored.
        var rawText = SelectedCommunicationParameterValueOption?.Value.ToString(CultureInfo.InvariantCulture)
                      ?? CommunicationParameterValueText;
        if (!ParameterLocalizationService.Instance.TryParseDisplayValue(
                definition,
                rawText,
                out value))
        {
            errorMessage = F("Ui.ControlPanel.CommunicationParameter.InvalidValue|请输入有效的 {0} 数值。", definition.Key);
            return false;
        }

        // Only the definition's own minimum is used here, with 0 when it has none; metadata is not
        // consulted.
        var minimum = definition.MinimumValue ?? 0;
        var maximum = ResolveCommunicationParameterMaximumValue(
            SelectedDeviceOption?.Session,
            definition);
        // Both ends are inclusive. With a range of 0 to 5000, the value 5000 passes and 5001
        // fails.
        if (value < minimum || value > maximum)
        {
            errorMessage = F("Ui.ControlPanel.CommunicationParameter.ValueOutOfRange|{0} 超出范围：{1}～{2}。",
                definition.Key,
                minimum,
                maximum);
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Only PC-00 gets a dynamic limit: the session's actual P0-13 value, if it has been read and
    /// is above zero. Example: P0-13 reads 5000, so PC-00 is capped at 5000. If P0-13 is unread or
    /// 0, the limit is the definition's maximum, or 65535 when that is null.
    /// </summary>
    private static long ResolveCommunicationParameterMaximumValue(
        IDeviceSession? session,
        ParameterDefinition definition)
    {
        if (string.Equals(definition.Key, "PC-00", StringComparison.OrdinalIgnoreCase)
            && session is not null
            && session.Runtime.TryGetActualValue(
                "P0-13",
                out var configuredMaximumFrequency)
            && configuredMaximumFrequency > 0)
        {
            return configuredMaximumFrequency;
        }

        return definition.MaximumValue ?? 65535;
    }

    private static string BuildCommunicationParameterRangeText(
        IDeviceSession? session,
        ParameterDefinition definition,
        CommunicationParameterDefinitionMetadata metadata)
    {
        // The minimum falls back from the definition to the metadata and then to 0.
        var minimum = definition.MinimumValue ?? metadata.MinimumValue ?? 0;
        var maximum = ResolveCommunicationParameterMaximumValue(
            session,
            definition);

        // COMM-1000 always gets a fixed text, whatever minimum and maximum were worked out above.
        if (string.Equals(definition.Key, "COMM-1000", StringComparison.OrdinalIgnoreCase))
        {
            return T("Ui.ControlPanel.CommunicationParameter.Range.Percent|设置范围 0～10000，即 0.00%～100.00%");
        }

        if (string.Equals(definition.Key, "PC-00", StringComparison.OrdinalIgnoreCase))
        {
            // PC-00 limits are raw hundredths. A maximum of 5000 is shown as "50.00".
            return F("Ui.ControlPanel.CommunicationParameter.Range.Frequency|设置范围 {0}～{1}Hz", FormatFrequencyHundredth(minimum), FormatFrequencyHundredth(maximum));
        }

        return F("Ui.ControlPanel.CommunicationParameter.Range.Generic|设置范围 {0}～{1}", minimum, maximum);
    }

    /// <summary>
    /// Builds a header with the display name and the address as four upper-case hex digits
    /// (0x00A1). It adds the description, then one line per localized option. Blank lines are
    /// dropped, so a missing description leaves no gap.
    /// </summary>
    private static string BuildCommunicationParameterDescriptionText(
        ParameterDefinition definition,
        CommunicationParameterDefinitionMetadata metadata)
    {
        var displayName = ParameterLocalizationService.Instance.GetDisplayName(definition, metadata.DisplayName);
        var description = ParameterLocalizationService.Instance.GetDescription(definition, metadata.Description);
        var localizedOptions = ParameterLocalizationService.Instance.LocalizeOptions(definition, definition.Options);
        var lines = new List<string>
        {
            F("Ui.ControlPanel.CommunicationParameter.DescriptionHeader|{0}  地址：0x{1}", displayName, definition.Address.ToString("X4", CultureInfo.InvariantCulture)),
            description
        };
        if (localizedOptions.Count > 0)
        {
            lines.AddRange(localizedOptions.Select(option => option.DisplayText));
        }

        return string.Join(
            Environment.NewLine,
            lines.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// Divides as a double and formats with two decimals in invariant culture: 5000 gives "50.00"
    /// and 123 gives "1.23".
    /// </summary>
    private static string FormatFrequencyHundredth(long rawValue)
    {
        return (rawValue / 100d).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Re-renders both boxes in the current mode. Addresses pad to four hex digits and lengths to
    /// two.
    /// </summary>
    private void RefreshReadWriteNumberTexts()
    {
        ReadWriteAddressText = FormatReadWriteNumber(ReadWriteAddressValue, 4);
        ReadWriteLengthText = FormatReadWriteNumber(ReadWriteLengthValue, 2);
    }

    /// <summary>
    /// In hex mode the digit count is only a minimum width. For example, 255 with 4 digits gives
    /// "0x00FF", and a wider value keeps all its digits.
    /// </summary>
    private string FormatReadWriteNumber(int value, int hexDigits)
    {
        if (!IsReadWriteHexMode)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        return "0x" + value.ToString($"X{hexDigits}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Blank or unparsable text returns fallbackValue unclamped; a parsed value is clamped to
    /// minimum..maximum. In hex mode one leading "0x" is removed, because HexNumber accepts no
    /// prefix or sign. So "0x1FFFF" with a maximum of 65535 becomes 65535. In decimal mode "0x10"
    /// fails and yields the fallback.
    /// </summary>
    private int ParseReadWriteNumber(string? text, int minimum, int maximum, int fallbackValue)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallbackValue;
        }

        var normalized = text.Trim();
        var styles = NumberStyles.Integer;
        if (IsReadWriteHexMode)
        {
            normalized = normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? normalized[2..]
                : normalized;
            styles = NumberStyles.HexNumber;
        }

        if (!int.TryParse(normalized, styles, CultureInfo.InvariantCulture, out var parsedValue))
        {
            return fallbackValue;
        }

        return Math.Clamp(parsedValue, minimum, maximum);
    }

    /// <summary>
    /// Reads consecutive registers by building one temporary definition per address and refreshing
    /// them together. Each result is then taken from the session runtime, not from the refresh
    /// call.
    /// </summary>
    private async Task ExecuteReadWriteReadAsync(IDeviceSession session)
    {
        var definitions = BuildReadWriteDefinitions(ReadWriteAddressValue, ReadWriteLengthValue);
        AppendReadWriteResult(
            F("Ui.ControlPanel.ReadWrite.ReadRequest|发送读取请求：{0}，长度 {1}", FormatReadWriteAddress(ReadWriteAddressValue), ReadWriteLengthValue),
            ReadWriteResultKind.Request);
        // The using scope lasts to the end of the method, so the refresh and all result handling
        // fall inside this log scope.
        using var logScope = CommunicationLogService.BeginScope(
            BuildReadWriteLogSource(T("Ui.ControlPanel.ReadWrite.Operation.Read|读取"), ReadWriteAddressValue, ReadWriteLengthValue));
        await session.RefreshAsync(definitions);

        var resultLines = new List<string>
        {
            F("Ui.ControlPanel.ReadWrite.ReadCompleted|读取完成：{0}，长度 {1}", FormatReadWriteAddress(ReadWriteAddressValue), ReadWriteLengthValue)
        };
        foreach (var definition in definitions)
        {
            // A register that was not read is reported as a failure instead of showing a value.
            if (!session.Runtime.TryGetActualValue(definition.Key, out var value))
            {
                var failureText = F("Ui.ControlPanel.ReadWrite.ReadRegisterFailed|读取失败：{0}", FormatReadWriteAddress(definition.Address));
                resultLines.Add(failureText);
                AppendReadWriteResult(failureText, ReadWriteResultKind.Error);
                continue;
            }

            resultLines.Add($"{FormatReadWriteAddress(definition.Address)} = {FormatReadWriteValue(value)}");
            AppendReadWriteResult(
                F("Ui.ControlPanel.ReadWrite.ReadSuccess|读取成功：{0} = {1}", FormatReadWriteAddress(definition.Address), FormatReadWriteValue(value)),
                ReadWriteResultKind.Success);
        }

        // The summary keeps the header plus one line per register, failures included.
        ReadWriteResultText = string.Join(Environment.NewLine, resultLines);
        // The count is every register requested, not only those that were read.
        StatusMessage = F("Ui.ControlPanel.ReadWrite.ReadStatus|读写测试读取完成，共读取 {0} 个寄存器。", definitions.Length);
    }

    /// <summary>
    /// Parses the data box into the range 0..65535, using 0 when parsing fails. It writes the
    /// normalized text back so the box shows exactly what is sent. For example, typing 70000 in
    /// decimal mode sends 65535; in hex mode the box then shows "0xFFFF".
    /// </summary>
    private async Task ExecuteReadWriteWriteAsync(IDeviceSession session)
    {
        var value = ParseReadWriteNumber(ReadWriteDataText, 0, ushort.MaxValue, 0);
        ReadWriteDataText = FormatReadWriteNumber(value, 4);
        var definition = BuildReadWriteDefinition(ReadWriteAddressValue);
        AppendReadWriteResult(
            F("Ui.ControlPanel.ReadWrite.WriteRequest|发送写入请求：{0} = {1}", FormatReadWriteAddress(ReadWriteAddressValue), FormatReadWriteValue(value)),
            ReadWriteResultKind.Request);
        using var logScope = CommunicationLogService.BeginScope(
            BuildReadWriteLogSource(T("Ui.ControlPanel.ReadWrite.Operation.Write|写入"), ReadWriteAddressValue, 1, value));
        // Only the first failed result matters. An empty result list counts as success.
        var writeResult = (await session.WriteParametersAsync(
                new[]
                {
                    new ParameterWriteRequest(definition, value)
                }))
            .FirstOrDefault(result => !result.Success);
        if (writeResult is not null)
        {
            // A failure with no message from the session falls back to a generic text. The same
            // text goes to the result box, the log and the status bar.
            ReadWriteResultText = writeResult.ErrorMessage ?? T("Ui.ControlPanel.ReadWrite.WriteFailed|写入失败。");
            AppendReadWriteResult(ReadWriteResultText, ReadWriteResultKind.Error);
            StatusMessage = ReadWriteResultText;
            return;
        }

        ReadWriteResultText = F("Ui.ControlPanel.ReadWrite.WriteCompleted|写入完成：{0} = {1}", FormatReadWriteAddress(ReadWriteAddressValue), FormatReadWriteValue(value));
        AppendReadWriteResult(ReadWriteResultText, ReadWriteResultKind.Success);
        StatusMessage = T("Ui.ControlPanel.ReadWrite.WriteStatus|读写测试写入完成。");
    }

    /// <summary>
    /// The placeholder entry is removed only when it is the sole item. The match is by its
    /// localized text, so it must have been added in the same language. Each entry is prefixed with
    /// the local time as HH:mm:ss.
    /// </summary>
    private void AppendReadWriteResult(string message, ReadWriteResultKind kind)
    {
        if (ReadWriteResultItems.Count == 1
            && ReadWriteResultItems[0].Message == T("Ui.ControlPanel.ReadWrite.ResultPlaceholder|返回结果"))
        {
            ReadWriteResultItems.Clear();
        }

        ReadWriteResultItems.Add(new ReadWriteResultLogItem(
            $"{DateTime.Now:HH:mm:ss}  {message}",
            GetReadWriteResultForeground(kind)));
    }

    /// <summary>
    /// Maps each result kind to a hex colour string. Any kind not listed gets the neutral fallback.
    /// </summary>
    private static string GetReadWriteResultForeground(ReadWriteResultKind kind)
    {
        return kind switch
        {
            ReadWriteResultKind.Request => "#2F6FED",
            ReadWriteResultKind.Success => "#15803D",
            ReadWriteResultKind.Error => "#DC2626",
            _ => "#777777"
        };
    }

    /// <summary>
    /// Produces length definitions for startAddress, startAddress+1 and so on. A length of 0 gives
    /// an empty array.
    /// </summary>
    private static ParameterDefinition[] BuildReadWriteDefinitions(int startAddress, int length)
    {
        var definitions = new ParameterDefinition[length];
        for (var offset = 0; offset < length; offset++)
        {
            definitions[offset] = BuildReadWriteDefinition(startAddress + offset);
        }

        return definitions;
    }

    /// <summary>
    /// The checked cast throws OverflowException for addresses outside 0..65535 instead of
    /// wrapping. A block starting at 0xFFFF with length 2 therefore throws while its definitions
    /// are built. The key embeds the address, so each register has its own runtime entry.
    /// </summary>
    private static ParameterDefinition BuildReadWriteDefinition(int rawAddress)
    {
        var address = checked((ushort)rawAddress);
        return new ParameterDefinition(
            $"RW-0x{address:X4}",
            F("Ui.ControlPanel.ReadWrite.TempParameterDisplayName|读写测试 0x{0:X4}", address),
            "RW",
            address,
            1,
            0,
            ParameterAccess.ReadWrite,
            ParameterChangeState.Stop,
            string.Empty,
            T("Ui.ControlPanel.ReadWrite.TempParameterDescription|控制面板读写测试临时参数。"),
            true,
            null,
            0,
            ushort.MaxValue,
            true);
    }

    /// <summary>
    /// The data suffix is added only when a value is given, which is on writes. It appears as at
    /// least four hex digits, such as 0x1234.
    /// </summary>
    private static string BuildReadWriteLogSource(string operation, int address, int length, long? value = null)
    {
        var source = F("Ui.ControlPanel.ReadWrite.LogSource|{0}(地址 0x{1:X4}, 长度 {2})", operation, address, length);
        if (value is not null)
        {
            source += F("Ui.ControlPanel.ReadWrite.LogSourceDataSuffix| 数据 0x{0:X4}", value.Value);
        }

        return source;
    }

    private static string FormatReadWriteAddress(int address)
        => $"0x{address:X4}";

    /// <summary>
    /// Shows the low 16 bits in hex next to the full decimal value. For example, 70000 becomes
    /// "0x1170 (70000)" and -1 becomes "0xFFFF (-1)".
    /// </summary>
    private static string FormatReadWriteValue(long value)
        => $"0x{(value & 0xFFFF):X4} ({value})";

    /// <summary>
    /// Copies the identity fields, showing "-" for any that are blank. It then raises change
    /// notifications, because the CanUse and CanClear flags and the clear command depend on the
    /// selection and on connection state.
    /// </summary>
    private void RefreshSelectedDeviceInformation(IDeviceSession session)
    {
        var identity = session.DeviceIdentity;

        SelectedDeviceName = session.DisplayName;
        SelectedDeviceSeries = string.IsNullOrWhiteSpace(identity.Series) ? "-" : identity.Series!;
        SelectedDeviceModel = string.IsNullOrWhiteSpace(identity.ModelName) ? "-" : identity.ModelName!;
        SelectedDeviceFirmwareVersion = string.IsNullOrWhiteSpace(identity.FirmwareVersion)
            ? "-"
            : identity.FirmwareVersion!;
        SelectedDeviceConnectionState = BuildConnectionStateText(session);
        SelectedDeviceProtocolName = BuildProtocolDisplayName(session.ConfiguredProfile.Protocol);
        SelectedCatalogId = string.IsNullOrWhiteSpace(identity.CatalogId) ? "-" : identity.CatalogId!;
        OnPropertyChanged(nameof(CanUseRunControlButtons));
        OnPropertyChanged(nameof(CanUseCommunicationParameterSettings));
        OnPropertyChanged(nameof(CanUseReadWriteTest));
        OnPropertyChanged(nameof(CanClearSavedSerialPort));
        ClearSavedSerialPortCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clearing is allowed only for a selected serial-port session that is not connected.
    /// </summary>
    private static bool CanClearSavedSerialPortForSession(IDeviceSession? session)
    {
        return session is not null
               && session.ConnectionState != DeviceConnectionState.Connected
               && session.ConfiguredProfile.Kind == ConnectionKind.SerialPort;
    }

    /// <summary>
    /// Reloads whenever no device-option refresh is running. During a refresh it reloads only when
    /// a different session id, compared case-insensitively, is selected. Re-selecting the same
    /// session during a refresh keeps the current field values.
    /// </summary>
    private bool ShouldReloadCommunicationProfile(string selectedSessionId)
    {
        return !_isRefreshingDeviceOptions
               || !string.Equals(_lastSelectedDeviceSessionId, selectedSessionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resets to fixed defaults: the first protocol, no parity, one stop bit, the first baud rate,
    /// the first legacy switch rate, the last data-bits option, an empty endpoint and station 1.
    /// </summary>
    private void ClearSelectedDeviceInformation()
    {
        SelectedDeviceName = T("Ui.Common.NoDeviceSelected|未选择设备");
        SelectedDeviceSeries = "-";
        SelectedDeviceModel = "-";
        SelectedDeviceFirmwareVersion = "-";
        SelectedDeviceConnectionState = T("Ui.Common.Offline|离线");
        SelectedDeviceProtocolName = "-";
        SelectedCatalogId = "-";
        OnPropertyChanged(nameof(CanUseRunControlButtons));
        OnPropertyChanged(nameof(CanUseCommunicationParameterSettings));
        OnPropertyChanged(nameof(CanUseReadWriteTest));
        OnPropertyChanged(nameof(CanClearSavedSerialPort));
        ClearSavedSerialPortCommand.NotifyCanExecuteChanged();

        // These selections are reset after the notifications, so their own setters raise whatever
        // changes they raise.
        SelectedProtocol = ProtocolOptions.FirstOrDefault();
        SelectedParity = FindParityOption(SerialParityKind.None);
        SelectedStopBits = FindStopBitsOption(SerialStopBitsKind.One);
        SelectedBaudRate = BaudRateOptions.FirstOrDefault();
        SelectedReadWriteBaudRate = LegacySwitchBaudRates[0];
        SelectedDataBits = DataBitsOptions.LastOrDefault();
        EndpointText = string.Empty;
        StationAddressText = "1";
    }

    /// <summary>
    /// Copies the session's saved profile into the editors. An unknown protocol falls back to the
    /// first option.
    /// </summary>
    private void LoadCommunicationProfile(IDeviceSession session)
    {
        var profile = session.ConfiguredProfile;
        SelectedProtocol = FindProtocolOption(profile.Protocol) ?? ProtocolOptions.FirstOrDefault();
        EndpointText = profile.Endpoint?.Trim() ?? string.Empty;
        StationAddressText = profile.StationAddress.ToString();
        SelectedBaudRate = profile.SerialPort.BaudRate;
        // The read/write baud rate is taken only if it is one of LegacySwitchBaudRates; otherwise
        // the first of them is used.
        SelectedReadWriteBaudRate = LegacySwitchBaudRates.Contains(profile.SerialPort.BaudRate)
            ? profile.SerialPort.BaudRate
            : LegacySwitchBaudRates[0];
        SelectedDataBits = profile.SerialPort.DataBits;
        SelectedParity = FindParityOption(profile.SerialPort.Parity);
        SelectedStopBits = FindStopBitsOption(profile.SerialPort.StopBits);
        // Visibility depends on the protocol just set, so it is re-notified here.
        OnPropertyChanged(nameof(SerialConfigurationVisibility));
        OnPropertyChanged(nameof(EtherCatConfigurationVisibility));
    }

    /// <summary>
    /// Rebuilds the port list from the operating system. Names are trimmed, de-duplicated
    /// case-insensitively and sorted by ParseComPortOrder, then by name. When preserveSelection is
    /// false, EndpointText is left as it was.
    /// </summary>
    private void RefreshSerialEndpointOptions(bool preserveSelection)
    {
        var current = EndpointText;
        SerialEndpointOptions = new ObservableCollection<string>(
            SerialPort.GetPortNames()
                .Where(portName => !string.IsNullOrWhiteSpace(portName))
                .Select(portName => portName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ParseComPortOrder)
                .ThenBy(portName => portName, StringComparer.OrdinalIgnoreCase));

        if (!preserveSelection)
        {
            return;
        }

        // For EtherCat the endpoint is an adapter, not a port, so the earlier text is kept as is.
        if (SelectedProtocol?.Value == DeviceProtocolKind.EtherCat)
        {
            EndpointText = current;
            return;
        }

        // A serial endpoint is kept only if that port still exists. Otherwise it becomes the first
        // listed port, or empty when there are none.
        EndpointText = SerialEndpointOptions.Any(portName => string.Equals(portName, current, StringComparison.OrdinalIgnoreCase))
            ? current
            : SerialEndpointOptions.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Checks run in order and the first failure sets errorMessage: device, protocol, endpoint,
    /// station address, then serial settings for non-EtherCat protocols.
    /// </summary>
    private bool TryBuildConnectionProfile(out ConnectionProfile? profile, out string errorMessage)
    {
        profile = null;
        errorMessage = string.Empty;

        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            errorMessage = T("Ui.ControlPanel.Validation.SelectDevice|请先选择设备。");
            return false;
        }

        if (SelectedProtocol is null)
        {
            errorMessage = T("Ui.ControlPanel.Validation.ProtocolRequired|请选择通讯协议。");
            return false;
        }

        var protocol = SelectedProtocol.Value;
        var endpoint = EndpointText.Trim();
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            errorMessage = protocol == DeviceProtocolKind.EtherCat
                ? T("Ui.ControlPanel.Validation.AdapterRequired|适配器不能为空。")
                : T("Ui.ControlPanel.Validation.SerialPortRequired|串口不能为空。");
            return false;
        }

        // Parsing uses the current culture. Zero and negative numbers are rejected, and no upper
        // limit is checked here.
        if (!int.TryParse(StationAddressText, out var stationAddress) || stationAddress <= 0)
        {
            errorMessage = T("Ui.ControlPanel.Validation.StationAddressPositive|站号必须是大于 0 的整数。");
            return false;
        }

        if (protocol != DeviceProtocolKind.EtherCat
            && (!BaudRateOptions.Contains(SelectedBaudRate)
                || !DataBitsOptions.Contains(SelectedDataBits)
                || SelectedParity is null
                || SelectedStopBits is null))
        {
            errorMessage = T("Ui.ControlPanel.Validation.SerialSettingsIncomplete|串口波特率、数据位、校验位和停止位必须配置完整。");
            return false;
        }

        // For serial protocols the fallbacks cannot apply, since the checks above passed. For
        // EtherCat these options are built but not passed on.
        var serialOptions = new SerialPortOptions
        {
            BaudRate = SelectedBaudRate,
            DataBits = SelectedDataBits,
            Parity = SelectedParity?.Value ?? SerialParityKind.None,
            StopBits = SelectedStopBits?.Value ?? SerialStopBitsKind.One
        };

        // Any protocol other than ModbusRtu and EtherCat produces a legacy inverter serial
        // profile.
        profile = protocol switch
        {
            DeviceProtocolKind.ModbusRtu => ConnectionProfile.CreateModbusRtuSerial(session.DisplayName, endpoint, stationAddress, serialOptions),
            DeviceProtocolKind.EtherCat => ConnectionProfile.CreateEtherCat(session.DisplayName, endpoint, stationAddress),
            _ => ConnectionProfile.CreateLegacyInverterSerial(session.DisplayName, endpoint, stationAddress, serialOptions)
        };

        return true;
    }

    /// <summary>
    /// Validates and builds the profile, applies it to the session, refreshes the device fields and
    /// then auto-saves the project. Only a validation failure also opens a message box.
    /// </summary>
    private bool TrySaveCommunicationSettingsCore(bool showSuccessStatusMessage, out string? errorMessage)
    {
        errorMessage = null;

        if (!TryBuildConnectionProfile(out var profile, out var validationMessage) || profile is null)
        {
            errorMessage = validationMessage;
            StatusMessage = validationMessage;
            AppMessageBox.ShowInfo(
                validationMessage,
                T("Ui.ControlPanel.Dialog.CommunicationSettings|通讯设置"));
            return false;
        }

        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            errorMessage = T("Ui.ControlPanel.Validation.SelectDevice|请先选择设备。");
            StatusMessage = errorMessage;
            return false;
        }

        // From here on the session holds the new profile. An auto-save failure below returns false
        // even though the settings were applied.
        session.UpdateConfiguredProfile(profile);
        RefreshSelectedDeviceInformation(session);
        if (!_applicationHost.Projects.TryAutoSave(out _, out var autoSaveError))
        {
            errorMessage = F("Ui.ControlPanel.Settings.AutoSaveFailed|通讯配置已更新，但自动保存工程失败：{0}", autoSaveError);
            StatusMessage = errorMessage;
            return false;
        }
        if (showSuccessStatusMessage)
        {
            StatusMessage = F("Ui.ControlPanel.Settings.SaveSucceeded|{0} 的通讯配置已保存。", session.DisplayName);
        }

        return true;
    }

    /// <summary>
    /// Tries each protocol in turn on the single given endpoint with its serial candidates. It
    /// returns the first discovered device whose identity matches the session's device. Other
    /// devices found are ignored, and null means nothing matched under any protocol.
    /// </summary>
    private async Task<DiscoveredDeviceInfo?> SearchCommunicationProfileAsync(
        IDeviceSession session,
        string endpoint,
        int stationAddress)
    {
        foreach (var protocol in BuildSerialProtocolSearchOrder())
        {
            var candidates = BuildAutoSearchSerialPortCandidates(protocol);
            var discoveredDevices = await _applicationHost.DeviceDiscovery.DiscoverAsync(
                new DeviceDiscoveryRequest(
                    protocol,
                    new[] { endpoint },
                    candidates,
                    stationAddress));
            var discovered = discoveredDevices.FirstOrDefault(item =>
                IsSameDeviceIdentity(session.DeviceIdentity, item.DeviceIdentity));

            if (discovered is not null)
            {
                return discovered;
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the selected protocol first if it is one of the two serial protocols, then adds the
    /// other. For example, ModbusRtu gives [ModbusRtu, LegacyInverter]. EtherCat or no selection
    /// gives [LegacyInverter, ModbusRtu].
    /// </summary>
    private IReadOnlyList<DeviceProtocolKind> BuildSerialProtocolSearchOrder()
    {
        var selectedProtocol = SelectedProtocol?.Value ?? DeviceProtocolKind.LegacyInverter;
        var protocols = new List<DeviceProtocolKind>();
        if (selectedProtocol is DeviceProtocolKind.LegacyInverter or DeviceProtocolKind.ModbusRtu)
        {
            protocols.Add(selectedProtocol);
        }

        foreach (var protocol in new[] { DeviceProtocolKind.LegacyInverter, DeviceProtocolKind.ModbusRtu })
        {
            if (!protocols.Contains(protocol))
            {
                protocols.Add(protocol);
            }
        }

        return protocols;
    }

    /// <summary>
    /// Starts with the current editor settings using 200 ms timeouts, first at the selected baud
    /// rate and then at each preferred rate, with repeats of the same rate removed. The protocol's
    /// built-in probe list follows, ordered by baud-rate priority.
    /// </summary>
    private IReadOnlyList<SerialPortOptions> BuildAutoSearchSerialPortCandidates(DeviceProtocolKind protocol)
    {
        var selectedOptions = new SerialPortOptions
        {
            BaudRate = SelectedBaudRate,
            DataBits = SelectedDataBits,
            Parity = SelectedParity?.Value ?? SerialParityKind.None,
            StopBits = SelectedStopBits?.Value ?? SerialStopBitsKind.One,
            ReadTimeoutMilliseconds = 200,
            WriteTimeoutMilliseconds = 200
        };
        var candidates = new List<SerialPortOptions>();
        foreach (var baudRateToTry in new[] { selectedOptions.BaudRate }
                     .Concat(PreferredAutoSearchBaudRates)
                     .Distinct())
        {
            AddSerialCandidate(candidates, selectedOptions with { BaudRate = baudRateToTry });
        }

        // OrderBy is stable, so probe entries with equal priority keep their listed order.
        foreach (var candidate in (protocol == DeviceProtocolKind.ModbusRtu
                     ? SerialPortOptions.ModbusRtuAutoProbeCandidates
                     : SerialPortOptions.LegacyInverterAutoProbeCandidates)
                 .OrderBy(option => ResolveAutoSearchBaudRatePriority(option.BaudRate)))
        {
            AddSerialCandidate(candidates, candidate);
        }

        return candidates;
    }

    /// <summary>
    /// Unlike LoadCommunicationProfile, this leaves SelectedReadWriteBaudRate unchanged. It also
    /// keeps the current protocol when no option matches the discovered one.
    /// </summary>
    private void ApplyDiscoveredCommunicationProfile(ConnectionProfile profile)
    {
        SelectedProtocol = FindProtocolOption(profile.Protocol) ?? SelectedProtocol;
        EndpointText = profile.Endpoint;
        StationAddressText = profile.StationAddress.ToString();
        SelectedBaudRate = profile.SerialPort.BaudRate;
        SelectedDataBits = profile.SerialPort.DataBits;
        SelectedParity = FindParityOption(profile.SerialPort.Parity);
        SelectedStopBits = FindStopBitsOption(profile.SerialPort.StopBits);
        OnPropertyChanged(nameof(SerialConfigurationVisibility));
        OnPropertyChanged(nameof(EtherCatConfigurationVisibility));
    }
}
