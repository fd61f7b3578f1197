/*
 * Builds a checklist of the host's device sessions for a delete dialog and reports which rows the
 * user ticked. The constructor loads one row per session from the application host, numbered from
 * 1. A language change rebuilds every row so translated labels refresh, and checked state carries
 * over by session id, ignoring case. Confirm raises CloseRequested with true only when at least
 * one row is checked; otherwise it shows a status message and the dialog stays open. Cancel raises
 * the event with false. GetSelectedSessionIds exposes the ticked ids to whoever handles that
 * event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Models.DeleteDevice;
using System.Globalization;

namespace Inverter.UI.ViewModel.DeleteDevice;

public sealed partial class DeleteDeviceDialogViewModel : BaseViewModel
{
    private readonly InverterApplicationHost _applicationHost;

    public DeleteDeviceDialogViewModel(InverterApplicationHost applicationHost)
    {
        _applicationHost = applicationHost;
        ReloadDeviceItems();

        // This message is set only here, so a later reload neither sets nor clears it.
        if (DeviceItems.Count == 0)
        {
            StatusMessage = "Ui.DeleteDevice.NoDevices|当前没有可删除的设备。";
        }
    }

    /// <summary>
    /// The argument is true for a confirmed close and false for a cancel; with no subscriber
    /// nothing happens.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty]
    private ObservableCollection<DeleteDeviceListItem> _deviceItems = new();

    /// <summary>
    /// Returns a fresh array in list order, empty when nothing is checked.
    /// </summary>
    public IReadOnlyList<string> GetSelectedSessionIds()
    {
        return DeviceItems
            .Where(item => item.IsChecked)
            .Select(item => item.SessionId)
            .ToArray();
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var item in DeviceItems)
        {
            item.IsChecked = true;
        }
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var item in DeviceItems)
        {
            item.IsChecked = false;
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        if (GetSelectedSessionIds().Count == 0)
        {
            StatusMessage = "Ui.DeleteDevice.SelectFirst|请先勾选要删除的设备。";
            return;
        }

        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    /// <summary>
    /// The sequence passed in is the 1-based position from ReloadDeviceItems (index + 1), so the
    /// third session shows as 3.
    /// </summary>
    private static DeleteDeviceListItem CreateItem(IDeviceSession session, int sequence)
    {
        return new DeleteDeviceListItem(
            session.SessionId,
            session.DisplayName,
            BuildDeviceModel(session),
            BuildCommunicationType(session.ConfiguredProfile),
            BuildCommunicationDetail(session.ConfiguredProfile))
        {
            Sequence = sequence
        };
    }

    /// <summary>
    /// Falls back from identity text to catalog id to a translated "unrecognized" label;
    /// whitespace-only values count as missing.
    /// </summary>
    private static string BuildDeviceModel(IDeviceSession session)
    {
        if (!string.IsNullOrWhiteSpace(session.DeviceIdentity.DisplayText))
        {
            return session.DeviceIdentity.DisplayText;
        }

        if (!string.IsNullOrWhiteSpace(session.Catalog.CatalogId))
        {
            return session.Catalog.CatalogId;
        }

        return T("Ui.DeleteDevice.UnrecognizedModel|未识别型号");
    }

    /// <summary>
    /// The EtherCAT label is a fixed string and is not translated; any protocol other than the two
    /// named ones gets the custom-serial label.
    /// </summary>
    private static string BuildCommunicationType(ConnectionProfile profile)
    {
        return profile.Protocol switch
        {
            DeviceProtocolKind.ModbusRtu => T("Ui.DeleteDevice.Protocol.ModbusRtu|Modbus RTU 通讯"),
            DeviceProtocolKind.EtherCat => "EtherCAT",
            _ => T("Ui.DeleteDevice.Protocol.Legacy|自定义串口通讯")
        };
    }

    /// <summary>
    /// Chosen by connection kind, not by protocol; every kind other than Offline and EtherCat uses
    /// the serial layout of endpoint and station address.
    /// </summary>
    private static string BuildCommunicationDetail(ConnectionProfile profile)
    {
        return profile.Kind switch
        {
            ConnectionKind.Offline => F("Ui.DeleteDevice.Detail.Offline|离线 / {0}", profile.Endpoint),
            ConnectionKind.EtherCat => F("Ui.DeleteDevice.Detail.EtherCat|适配器 {0} / 从站 {1}", profile.Endpoint, profile.StationAddress),
            _ => F("Ui.DeleteDevice.Detail.Serial|{0} / 站号 {1}", profile.Endpoint, profile.StationAddress)
        };
    }

    protected override void OnLanguageChangedInternal()
    {
        ReloadDeviceItems();
    }

    private void ReloadDeviceItems()
    {
        // Checked ids must be captured before the collection is replaced, or every rebuilt row
        // would start unchecked; on the first call from the constructor the set is empty.
        var checkedSessionIds = DeviceItems
            .Where(item => item.IsChecked)
            .Select(item => item.SessionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Assigning a new collection goes through the generated property setter, so bound views
        // receive a change notification and rebind.
        DeviceItems = new ObservableCollection<DeleteDeviceListItem>(_applicationHost.Sessions.Sessions
            .Select((session, index) => CreateItem(session, index + 1)));
        foreach (var item in DeviceItems)
        {
            item.IsChecked = checkedSessionIds.Contains(item.SessionId);
        }
    }

    private static string T(string keyWithFallback) => Localization.UiLanguageService.Instance.Translate(keyWithFallback);
    private static string F(string keyWithFallback, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(keyWithFallback), args);
}
