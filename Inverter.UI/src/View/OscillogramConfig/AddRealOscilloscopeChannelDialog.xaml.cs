/*
 * A WPF dialog for picking real-time oscilloscope channels per device, with limits on the total
 * count and on the count per device. The constructor seeds the selection from the caller's list
 * and rebuilds a grouped, searchable tree of checkboxes for whichever device is chosen in the
 * combo box. Ticks, unticks and hex addresses typed by the user all update one shared selection
 * map, keyed by session id plus channel key. Custom address channels are stored per session and
 * merged with the shared channel list each time the tree is built. The caller reads
 * SelectedChannels after OK.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
using Inverter.Core.Parameters;

namespace Inverter.UI.View.OscillogramConfig;

/// <summary>
/// 实时示波器手动添加通道对话框。
/// </summary>
public partial class AddRealOscilloscopeChannelDialog : Window
{
    /// <summary>
    /// Channel definitions shared by every device; the per-session custom channels are merged in by
    /// GetMergedChannels.
    /// </summary>
    private readonly List<RealOscilloscopeChannelDefinition> _channels;
    private readonly List<OscilloscopeDeviceSelection> _devices;
    /// <summary>
    /// Kept in step with _selectedChannels, holding the same keys, and it is the set the limit
    /// checks count against; both compare case-insensitively.
    /// </summary>
    private readonly HashSet<string> _selectedKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SelectedOscilloscopeChannel> _selectedChannels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Custom address channels per session id, fed by the initial selection and by
    /// AddCustomChannelFromInput, so a custom channel shows only under the device it was added for.
    /// </summary>
    private readonly Dictionary<string, List<RealOscilloscopeChannelDefinition>> _customChannelsBySession = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _maxTotalChannelCount;
    private readonly int _maxChannelCountPerDevice;

    /// <summary>
    /// 初始化手动添加通道对话框。
    /// </summary>
    /// <param name="devices">可选设备列表。</param>
    /// <param name="channels">通道列表。</param>
    /// <param name="selectedChannels">已选通道。</param>
    /// <param name="maxTotalChannelCount">全局通道上限。</param>
    /// <param name="maxChannelCountPerDevice">单设备通道上限。</param>
    /// <param name="preferredSessionId">优先选中的设备会话标识。</param>
    public AddRealOscilloscopeChannelDialog(
        IReadOnlyList<OscilloscopeDeviceSelection> devices,
        IReadOnlyList<RealOscilloscopeChannelDefinition> channels,
        IReadOnlyList<SelectedOscilloscopeChannel> selectedChannels,
        int maxTotalChannelCount,
        int maxChannelCountPerDevice,
        string? preferredSessionId = null)
    {
        InitializeComponent();
        _devices = devices.ToList();
        _channels = channels.ToList();
        _maxTotalChannelCount = maxTotalChannelCount;
        _maxChannelCountPerDevice = maxChannelCountPerDevice;
        // The selection must be loaded before the first RebuildTree so that custom channels
        // already exist and their checkboxes come up ticked.
        InitializeSelectedChannels(selectedChannels);
        DeviceComboBox.ItemsSource = _devices;
        DeviceComboBox.DisplayMemberPath = "DeviceName";
        // The initial device is picked before the SelectionChanged handler is attached, so the
        // tree is built once by the explicit call below instead of twice.
        SelectInitialDevice(preferredSessionId);
        DeviceComboBox.SelectionChanged += (_, _) => RebuildTree();
        RebuildTree();
    }

    private void SelectInitialDevice(string? preferredSessionId)
    {
        if (_devices.Count == 0)
        {
            DeviceComboBox.SelectedIndex = -1;
            return;
        }

        // The preferred session is matched case-insensitively; if it is blank or not found, the
        // first device is used.
        var initialDevice = string.IsNullOrWhiteSpace(preferredSessionId)
            ? null
            : _devices.FirstOrDefault(device => string.Equals(device.SessionId, preferredSessionId, StringComparison.OrdinalIgnoreCase));
        DeviceComboBox.SelectedItem = initialDevice ?? _devices[0];
    }

    private void InitializeSelectedChannels(IReadOnlyList<SelectedOscilloscopeChannel> selectedChannels)
    {
        foreach (var selectedChannel in selectedChannels)
        {
            // A selected channel that is a custom address (code 0, address above 0) must be
            // registered for its session, or it would not appear in the tree for that device.
            if (IsCustomAddressChannel(selectedChannel.Channel))
            {
                AddCustomChannelDefinitionIfNeeded(selectedChannel.Device.SessionId, selectedChannel.Channel);
            }

            var selectionKey = BuildSelectionKey(selectedChannel.Device.SessionId, selectedChannel.Channel.Key);
            _selectedKeys.Add(selectionKey);
            _selectedChannels[selectionKey] = selectedChannel;
        }
    }

    /// <summary>
    /// 已选通道集合。
    /// </summary>
    public IReadOnlyList<SelectedOscilloscopeChannel> SelectedChannels => _selectedChannels.Values.ToList();

    private OscilloscopeDeviceSelection? SelectedDevice => DeviceComboBox.SelectedItem as OscilloscopeDeviceSelection;

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RebuildTree();
    }

    private void RebuildTree()
    {
        // Clears the tree on every call, including when no device is selected, so a stale tree
        // never remains.
        ChannelTree.Items.Clear();
        var device = SelectedDevice;
        if (device == null)
        {
            return;
        }

        var keyword = SearchTextBox.Text.Trim();
        // Channels with an address sort by that address, others by channel code, so custom and
        // parameter channels interleave with coded ones. GroupBy keeps the order in which each
        // group first appears, so groups follow that sort.
        var selectableChannels = GetMergedChannels(device)
            .Where(CanDisplayChannel)
            .OrderBy(channel => channel.ParameterAddress > 0 ? channel.ParameterAddress : channel.ChannelCode)
            .ThenBy(channel => channel.ChannelCode)
            .ThenBy(channel => channel.BitStart)
            .GroupBy(channel => channel.GroupName);
        foreach (var group in selectableChannels)
        {
            var channels = group.ToList();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Filtering happens per group after grouping, so groups left empty by the search
                // are skipped and each header count reflects the matches only.
                channels = channels.Where(channel => IsChannelMatchKeyword(device, channel, keyword)).ToList();
            }

            if (channels.Count == 0)
            {
                continue;
            }

            var groupItem = new TreeViewItem
            {
                Header = $"{LocalizeChannelGroup(group.Key)} ({channels.Count})",
                IsExpanded = true
            };
            foreach (var channel in channels)
            {
                var selectionKey = BuildSelectionKey(device.SessionId, channel.Key);
                // IsChecked is set in the initializer, before the Checked/Unchecked handlers are
                // attached, so building the tree never runs the selection logic. The Tag carries
                // the device/channel pair that the handler reads back.
                var checkBox = new CheckBox
                {
                    Content = BuildChannelDisplayText(device, channel),
                    Tag = new SelectedOscilloscopeChannel(device, channel),
                    Margin = new Thickness(18, 3, 0, 3),
                    IsChecked = _selectedKeys.Contains(selectionKey)
                };
                checkBox.Checked += ChannelCheckBox_Changed;
                checkBox.Unchecked += ChannelCheckBox_Changed;
                groupItem.Items.Add(checkBox);
            }

            ChannelTree.Items.Add(groupItem);
        }
    }

    private void ChannelCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.Tag is not SelectedOscilloscopeChannel selection)
        {
            return;
        }

        var selectionKey = BuildSelectionKey(selection.Device.SessionId, selection.Channel.Key);
        if (checkBox.IsChecked == true)
        {
            // The limits are checked before the key is added. Resetting IsChecked to false raises
            // Unchecked, which re-enters this handler and removes a key that was never added.
            if (_selectedKeys.Count >= _maxTotalChannelCount)
            {
                checkBox.IsChecked = false;
                AppMessageBox.ShowInfo(F("Ui.Oscilloscope.AddChannel.MaxTotalLimit|示波器最多支持 {0} 条曲线。", _maxTotalChannelCount), T("Ui.Oscilloscope.Title|示波器"), this);
                return;
            }

            // Counts the channels already selected for this device across the whole map, not just
            // the visible tree. For example, with a per-device limit of 4 and four channels of
            // this session selected, a fifth tick is refused.
            var selectedDeviceChannelCount = _selectedChannels.Values.Count(item => string.Equals(item.Device.SessionId, selection.Device.SessionId, StringComparison.OrdinalIgnoreCase));
            if (selectedDeviceChannelCount >= _maxChannelCountPerDevice)
            {
                checkBox.IsChecked = false;
                AppMessageBox.ShowInfo(F("Ui.Oscilloscope.AddChannel.MaxDeviceLimit|每台驱动器最多支持 {0} 条曲线。", _maxChannelCountPerDevice), T("Ui.Oscilloscope.Title|示波器"), this);
                return;
            }

            _selectedKeys.Add(selectionKey);
            _selectedChannels[selectionKey] = selection;
            return;
        }

        // Unticking removes the key from both collections together.
        _selectedKeys.Remove(selectionKey);
        _selectedChannels.Remove(selectionKey);
    }

    private void AddCustomChannelButton_Click(object sender, RoutedEventArgs e)
    {
        AddCustomChannelFromInput();
    }

    private void CustomAddressTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        AddCustomChannelFromInput();
        // Marks Enter as handled so the key press goes no further once the custom channel has been
        // added.
        e.Handled = true;
    }

    private void CustomAddressTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Blocks any typed text that contains a character other than a hex digit or x/X, allowing
        // input such as "0x1A2B". Where the x sits is not checked here; TryParseHexAddress rejects
        // bad forms later.
        e.Handled = e.Text.Any(ch => !Uri.IsHexDigit(ch) && ch is not ('x' or 'X'));
    }

    private void AddCustomChannelFromInput()
    {
        var device = SelectedDevice;
        if (device == null)
        {
            return;
        }

        // Custom addresses are accepted if either the live profile or the configured profile of
        // the session uses Modbus RTU.
        if (device.Session.Profile.Protocol != Core.Connections.DeviceProtocolKind.ModbusRtu
            && device.Session.ConfiguredProfile.Protocol != Core.Connections.DeviceProtocolKind.ModbusRtu)
        {
            AppMessageBox.ShowInfo(T("Ui.Oscilloscope.AddChannel.CustomAddressProtocolOnly|自定义地址只支持 Modbus RTU 参数轮询示波器。"), T("Ui.Oscilloscope.Title|示波器"), this);
            return;
        }

        // Zero is rejected explicitly, and TryParseHexAddress fails on anything above 0xFFFF, so
        // accepted addresses run from 0x0001 to 0xFFFF.
        if (!TryParseHexAddress(CustomAddressTextBox.Text.Trim(), out var address) || address == 0)
        {
            AppMessageBox.ShowInfo(T("Ui.Oscilloscope.AddChannel.CustomAddressRangeTip|自定义通道地址请输入 0x0001 到 0xFFFF 范围内的十六进制值。"), T("Ui.Oscilloscope.Title|示波器"), this);
            return;
        }

        // Looks up a catalog parameter at that address so that an existing channel can also be
        // matched by parameter key and the custom definition can take its unit and range.
        var parameterDefinition = device.Session.Catalog.Definitions.FirstOrDefault(definition => definition.Address == address);
        var existingChannels = GetMergedChannels(device)
            .Where(item => item.ParameterAddress == address
                           || (!string.IsNullOrWhiteSpace(item.ParameterKey)
                               && string.Equals(item.ParameterKey, parameterDefinition?.Key, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // An existing channel is reused only when exactly one matches; in every other case a new
        // custom definition is built for the address.
        var channel = existingChannels.Count == 1
            ? existingChannels[0]
            : CreateCustomChannelDefinition(parameterDefinition, address);
        var selectionKey = BuildSelectionKey(device.SessionId, channel.Key);
        // Limits apply only to a new key; entering an address that is already selected skips them
        // and just re-stores the selection.
        if (!_selectedKeys.Contains(selectionKey))
        {
            if (_selectedKeys.Count >= _maxTotalChannelCount)
            {
                AppMessageBox.ShowInfo(F("Ui.Oscilloscope.AddChannel.MaxTotalLimit|示波器最多支持 {0} 条曲线。", _maxTotalChannelCount), T("Ui.Oscilloscope.Title|示波器"), this);
                return;
            }

            var selectedDeviceChannelCount = _selectedChannels.Values.Count(item => string.Equals(item.Device.SessionId, device.SessionId, StringComparison.OrdinalIgnoreCase));
            if (selectedDeviceChannelCount >= _maxChannelCountPerDevice)
            {
                AppMessageBox.ShowInfo(F("Ui.Oscilloscope.AddChannel.MaxDeviceLimit|每台驱动器最多支持 {0} 条曲线。", _maxChannelCountPerDevice), T("Ui.Oscilloscope.Title|示波器"), this);
                return;
            }
        }
        // Has an effect only for custom address channels; a reused shared channel is left out of
        // the per-session list.
        AddCustomChannelDefinitionIfNeeded(device.SessionId, channel);
        _selectedKeys.Add(selectionKey);
        _selectedChannels[selectionKey] = new SelectedOscilloscopeChannel(device, channel);
        CustomAddressTextBox.Clear();
        // The rebuild makes the new channel appear ticked; a custom channel gets its own group,
        // named after its hex address.
        RebuildTree();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog; the selection map was
        // already updated on each tick.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static string BuildSelectionKey(string sessionId, string channelKey)
    {
        // Joins session and channel key, for example "S1" and "Speed" give "S1:Speed"; the
        // collections compare these keys case-insensitively.
        return $"{sessionId}:{channelKey}";
    }

    private void AddCustomChannelDefinitionIfNeeded(string sessionId, RealOscilloscopeChannelDefinition channel)
    {
        if (!IsCustomAddressChannel(channel))
        {
            return;
        }

        if (!_customChannelsBySession.TryGetValue(sessionId, out var channels))
        {
            channels = new List<RealOscilloscopeChannelDefinition>();
            _customChannelsBySession[sessionId] = channels;
        }

        // Duplicate keys are ignored, so registering the same channel again from the initial list
        // or from input does nothing.
        if (channels.Any(existing => string.Equals(existing.Key, channel.Key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        channels.Add(channel);
    }

    private IReadOnlyList<RealOscilloscopeChannelDefinition> GetMergedChannels(OscilloscopeDeviceSelection device)
    {
        var customChannels = _customChannelsBySession.TryGetValue(device.SessionId, out var channels)
            ? channels
            : new List<RealOscilloscopeChannelDefinition>();
        // Shared channels come before the custom channels, and only the first of each
        // case-insensitive key is kept, so on a clash the shared definition wins.
        return _channels
            .Concat(customChannels)
            .GroupBy(channel => channel.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    private static bool IsCustomAddressChannel(RealOscilloscopeChannelDefinition channel)
    {
        // Matches the definitions that CreateCustomChannelDefinition builds, which have code 0 and
        // a non-zero address.
        return channel.ChannelCode == 0 && channel.ParameterAddress > 0;
    }

    private static bool CanDisplayChannel(RealOscilloscopeChannelDefinition channel)
    {
        // Hides channels that have no code, no address and no parameter key, since nothing would
        // identify them.
        return channel.ChannelCode > 0 || channel.ParameterAddress > 0 || !string.IsNullOrWhiteSpace(channel.ParameterKey);
    }

    private bool IsChannelMatchKeyword(OscilloscopeDeviceSelection device, RealOscilloscopeChannelDefinition channel, string keyword)
    {
        // The separators include full-width comma and semicolon. Each term is reduced to lowercase
        // letters and digits, so "Speed, REF" gives the terms "speed" and "ref".
        var searchTerms = keyword
            .Split(new[] { ' ', '，', ',', '；', ';', '/', '\\', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeSearchText)
            .Where(term => !string.IsNullOrEmpty(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A keyword made only of separators or punctuation leaves no terms and matches every
        // channel.
        if (searchTerms.Count == 0)
        {
            return true;
        }

        var candidates = BuildChannelSearchCandidates(device, channel)
            .Select(NormalizeSearchText)
            .Where(candidate => !string.IsNullOrEmpty(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Every term must occur in at least one candidate, so this is an AND across terms, each
        // term being a substring match.
        return searchTerms.All(term => candidates.Any(candidate => candidate.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string> BuildChannelSearchCandidates(OscilloscopeDeviceSelection device, RealOscilloscopeChannelDefinition channel)
    {
        yield return channel.DisplayName;
        yield return LocalizeChannelName(device, channel);
        if (!string.IsNullOrWhiteSpace(channel.ParameterKey))
        {
            yield return channel.ParameterKey;
        }

        // The catalog definition is looked up only when the channel has a parameter key; its key,
        // raw name and localized name then become extra candidates.
        var definition = string.IsNullOrWhiteSpace(channel.ParameterKey)
            ? null
            : device.Session.Catalog.TryGetDefinition(channel.ParameterKey, out var resolvedDefinition)
                ? resolvedDefinition
                : null;
        if (definition != null)
        {
            yield return definition.Key;
            yield return definition.DisplayName;
            yield return ParameterLocalizationService.Instance.GetDisplayName(definition, definition.DisplayName);
        }
    }

    private static string NormalizeSearchText(string text)
    {
        // Keeps only letters and digits, lower-cased invariantly, so "0x2001" stays "0x2001" and
        // "Speed-Ref" becomes "speedref".
        return new string(text.Where(character => char.IsLetterOrDigit(character)).Select(character => char.ToLowerInvariant(character)).ToArray());
    }

    private static string LocalizeChannelGroup(string groupName)
    {
        return T(groupName);
    }

    private static string LocalizeChannelName(OscilloscopeDeviceSelection device, RealOscilloscopeChannelDefinition channel)
    {
        // A name with no character in the CJK range U+4E00–U+9FFF is returned as it stands,
        // without translation.
        if (!channel.DisplayName.Any(character => character >= '\u4e00' && character <= '\u9fff'))
        {
            return channel.DisplayName;
        }

        var translated = T(channel.DisplayName);
        if (!string.Equals(translated, channel.DisplayName, StringComparison.Ordinal))
        {
            return translated;
        }

        // When translation leaves the name unchanged, a catalog definition found by parameter key
        // supplies the localized name, with the raw name passed as fallback.
        return !string.IsNullOrWhiteSpace(channel.ParameterKey)
               && device?.Session.Catalog.TryGetDefinition(channel.ParameterKey, out var definition) == true
            ? ParameterLocalizationService.Instance.GetDisplayName(definition, channel.DisplayName)
            : translated;
    }

    private static string BuildChannelDisplayText(OscilloscopeDeviceSelection device, RealOscilloscopeChannelDefinition channel)
    {
        var displayName = LocalizeChannelName(device, channel);
        var parameterKey = channel.ParameterKey;
        if (string.IsNullOrWhiteSpace(parameterKey) && channel.ParameterAddress > 0)
        {
            // A channel without a key but with an address borrows the key of the catalog parameter
            // at that address, if there is one.
            parameterKey = device.Session.Catalog.Definitions.FirstOrDefault(definition => definition.Address == channel.ParameterAddress)?.Key;
        }

        if (!string.IsNullOrWhiteSpace(parameterKey))
        {
            return $"{displayName}    [{parameterKey}]";
        }

        if (channel.ParameterAddress > 0)
        {
            return $"{displayName}    [0x{channel.ParameterAddress:X4}]";
        }

        // Codes up to 255 are shown in decimal and larger ones as four-digit hex; code 200 shows
        // "[200]" and code 300 shows "[0x012C]".
        return channel.ChannelCode <= byte.MaxValue
            ? $"{displayName}    [{channel.ChannelCode}]"
            : $"{displayName}    [0x{channel.ChannelCode:X4}]";
    }

    private static bool TryParseHexAddress(string text, out ushort address)
    {
        address = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim();
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Only one leading 0x or 0X prefix is stripped; the rest must be pure hex.
            normalized = normalized[2..];
        }

        // Parsing into a ushort makes anything above 0xFFFF fail; for example "1A2B" gives 6699
        // and "10000" returns false.
        return ushort.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address);
    }

    private static RealOscilloscopeChannelDefinition CreateCustomChannelDefinition(ParameterDefinition? parameterDefinition, ushort address)
    {
        var coefficient = ResolveUnitCoefficient(parameterDefinition?.Unit);
        var minimum = ConvertRangeValue(parameterDefinition?.MinimumValue, coefficient);
        var maximum = ConvertRangeValue(parameterDefinition?.MaximumValue, coefficient);
        // A missing or inverted range falls back to 0 to 100. For example, with no catalog
        // parameter both ends become 0, and the fallback applies.
        if (maximum <= minimum)
        {
            minimum = 0;
            maximum = 100;
        }

        // Code 0 with a non-zero address makes IsCustomAddressChannel true for this definition,
        // and the hex group name gives it a group of its own in the tree.
        return new RealOscilloscopeChannelDefinition(
            displayName: T("Ui.Oscilloscope.AddChannel.CustomChannel|自定义通道"),
            groupName: $"0x{address:X4}",
            channelCode: 0,
            unit: parameterDefinition?.Unit ?? string.Empty,
            unitCoefficient: coefficient,
            yMinimum: minimum,
            yMaximum: maximum,
            parameterAddress: address,
            parameterKey: parameterDefinition?.Key);
    }

    private static string T(string keyOrText)
    {
        return UiLanguageService.Instance.Translate(keyOrText);
    }

    private static string F(string keyOrText, params object[] args)
    {
        // The translated text supplies the format pattern, with {0} receiving the limit value.
        return string.Format(T(keyOrText), args);
    }

    private static double ResolveUnitCoefficient(string? unitText)
    {
        // The unit text is trimmed and lower-cased, and only its leading scale prefix is examined;
        // for example "0.01V" gives 0.01, while a missing or unprefixed unit gives 1.
        var normalized = unitText?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.StartsWith("0.001", StringComparison.Ordinal))
        {
            return 0.001;
        }

        if (normalized.StartsWith("0.01", StringComparison.Ordinal))
        {
            return 0.01;
        }

        if (normalized.StartsWith("0.1", StringComparison.Ordinal))
        {
            return 0.1;
        }

        return 1;
    }

    private static double ConvertRangeValue(long? value, double coefficient)
    {
        // Scales a raw catalog limit by the coefficient; for example 1000 with 0.1 gives 100. A
        // missing limit becomes 0.
        return value.HasValue ? value.Value * coefficient : 0;
    }
}
