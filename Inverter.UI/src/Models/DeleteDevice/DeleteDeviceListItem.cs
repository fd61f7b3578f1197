/*
 * Holds one row of a device-delete list, keyed by a session id fixed at construction, while the
 * display fields stay bindable. Rows start unchecked, and Sequence stays 0 until assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.Models.DeleteDevice;

public sealed partial class DeleteDeviceListItem : ObservableObject
{
    public DeleteDeviceListItem(string sessionId, string deviceName, string deviceModel, string communicationType, string communicationDetail)
    {
        SessionId = sessionId;
        DeviceName = deviceName;
        DeviceModel = deviceModel;
        CommunicationType = communicationType;
        CommunicationDetail = communicationDetail;
    }

    /// <summary>
    /// Read-only, so the row's session link cannot change after creation.
    /// </summary>
    public string SessionId { get; }

    [ObservableProperty]
    private int _sequence;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private string _deviceName;

    [ObservableProperty]
    private string _deviceModel;

    [ObservableProperty]
    private string _communicationType;

    [ObservableProperty]
    private string _communicationDetail;
}
