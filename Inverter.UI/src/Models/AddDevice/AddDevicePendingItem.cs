/*
 * Holds one row of a pending device-add list, pairing an offline creation plan with bindable
 * display fields. The constructor takes the name from the plan's display name and checks the row,
 * so new rows start selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.Models.AddDevice;

public sealed partial class AddDevicePendingItem : ObservableObject
{
    public AddDevicePendingItem(
        OfflineDeviceCreationPlan plan,
        string deviceModel,
        string firmwareVersion,
        string communicationType,
        string communicationDetail)
    {
        Plan = plan;
        // Copied once, so later edits to DeviceName leave Plan.DisplayName unchanged.
        DeviceName = plan.DisplayName;
        DeviceModel = deviceModel;
        FirmwareVersion = firmwareVersion;
        CommunicationType = communicationType;
        CommunicationDetail = communicationDetail;
        IsChecked = true;
    }

    public OfflineDeviceCreationPlan Plan { get; }

    /// <summary>
    /// Not set by the constructor, so it stays 0 until the owner numbers the rows.
    /// </summary>
    [ObservableProperty]
    private int _sequence;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private string _deviceName;

    [ObservableProperty]
    private string _deviceModel;

    [ObservableProperty]
    private string _firmwareVersion;

    [ObservableProperty]
    private string _communicationType;

    [ObservableProperty]
    private string _communicationDetail;
}
