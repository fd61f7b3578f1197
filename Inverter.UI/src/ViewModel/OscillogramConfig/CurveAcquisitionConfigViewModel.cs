/*
 * Configures the curve acquisition page by reusing the oscilloscope configuration view model with
 * its own page key and a fixed title. Channel loading and saving are redirected to the project's
 * curve acquisition storage instead of the oscilloscope channel storage.
 */
using Inverter.Project.Host;
using Inverter.Project.Projects;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;

namespace Inverter.UI.ViewModel.OscillogramConfig;

public sealed class CurveAcquisitionConfigViewModel : OscillogramConfigViewModel
{
    /// <summary>
    /// Hides the base PageKey, so this page is keyed apart from the oscilloscope page.
    /// </summary>
    public new const string PageKey = "CurveAcquisitionConfig";

    public CurveAcquisitionConfigViewModel(
        InverterApplicationHost applicationHost,
        StatusMonitorBackgroundService statusMonitorService,
        OnlineStateBackgroundService onlineStateMonitorService,
        AlarmMonitorBackgroundService alarmMonitorService,
        DocumentNavigationRequest request)
        : base(applicationHost, statusMonitorService, onlineStateMonitorService, alarmMonitorService, request, PageKey, "曲线采集")
    {
    }

    public override IReadOnlyList<InverterProjectOscilloscopeChannel> LoadSavedOscilloscopeChannels()
        => ProjectStorage.LoadCurveAcquisitionChannels();

    public override bool TrySaveOscilloscopeChannels(IEnumerable<InverterProjectOscilloscopeChannel> channels, out string? errorMessage)
        => ProjectStorage.TrySaveCurveAcquisitionChannels(channels, out _, out errorMessage);
}
