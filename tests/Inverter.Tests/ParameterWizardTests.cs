/*
 * Drives the parameter setup wizard's view model over an offline session seeded with chosen
 * values. CreateWizard builds a fresh host, the session and the view model, which finds its
 * session through the navigation request's session id. Fields and Field flatten the left and right
 * sections of every module so a test can reach one field by its key. The tests read field text and
 * options, apply edits to the session, and step through the modules with the Next, Previous and
 * Finish commands.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.ViewModel.ParameterWizard;

namespace Inverter.Tests;

/// <summary>
/// The parameter setup wizard as DockPageRegistry creates it, on an offline session of the
/// shipped model.
/// </summary>
public sealed class ParameterWizardTests
{
    [Fact]
    public void Steps_HoldTheCatalogsParameters_WithTheSessionsCurrentValues()
    {
        // P0-01 and P1-02 are seeded; P1-05 is left out so that its catalog default shows.
        var (_, viewModel) = CreateWizard(new ParameterValue("P0-01", 1), new ParameterValue("P1-02", 400));

        // There is one step per module, and the first step starts current with its module shown.
        Assert.Equal(viewModel.Modules.Count, viewModel.Steps.Count);
        Assert.True(viewModel.Steps[0].IsCurrent);
        Assert.Same(viewModel.Modules[0], viewModel.CurrentModule);
        // Every parameter a step names is in the shipped catalog.
        Assert.All(Fields(viewModel).Where(field => !field.IsActionButton), field => Assert.NotNull(field.Definition));
        var controlMode = Field(viewModel, "P0-01");
        Assert.Equal("1", controlMode.ValueText);
        Assert.Equal(1, controlMode.SelectedOption?.Value);
        // The range text joins the two limits, here 0 and 2, with a tilde.
        Assert.Equal("0~2", controlMode.RangeText);
        Assert.Equal("400", Field(viewModel, "P1-02").ValueText);
        // A value not read yet shows the catalog default.
        Assert.Equal("1440", Field(viewModel, "P1-05").ValueText);
    }

    [Fact]
    public async Task Edit_ReachesTheSession_AndAnOutOfRangeValueIsRefusedWithItsMessage()
    {
        var (session, viewModel) = CreateWizard();
        var presetFrequency = Field(viewModel, "P0-10");
        // Setting ValueText only changes the field; ApplyFieldValueAsync is what writes the value
        // to the session.
        presetFrequency.ValueText = "3000";

        Assert.True(await viewModel.ApplyFieldValueAsync(presetFrequency));
        Assert.True(session.Runtime.TryGetActualValue("P0-10", out var written));
        Assert.Equal(3000, written);

        var ratedVoltage = Field(viewModel, "P1-02");
        ratedVoltage.ValueText = "2500";

        // 2500 is above P1-02's maximum of 2000, so the apply returns false and sets the status
        // message checked below.
        Assert.False(await viewModel.ApplyFieldValueAsync(ratedVoltage));
        Assert.Equal($"{ratedVoltage.DisplayName} 超出范围，最大值为 2000。", viewModel.StatusMessage);
        // This passes whether P1-02 is missing from the runtime or holds another value; it only
        // rules out 2500.
        Assert.False(session.Runtime.TryGetActualValue("P1-02", out var voltage) && voltage == 2500);
        // No P1-02 value was seeded, so the field text goes back to 380, the value it showed
        // before the edit.
        Assert.Equal("380", ratedVoltage.ValueText);
    }

    [Fact]
    public void NextAndPrevious_MarkTheStepsCompletedAndCurrent_AndFinishCompletesAll()
    {
        var (_, viewModel) = CreateWizard();

        viewModel.NextStepCommand.Execute(null);
        viewModel.NextStepCommand.Execute(null);
        // After two Next and one Previous, step 1 is current and only step 0 counts as completed.
        viewModel.PreviousStepCommand.Execute(null);

        Assert.Equal([true, false, false], viewModel.Steps.Take(3).Select(step => step.IsCompleted));
        Assert.Equal([false, true, false], viewModel.Steps.Take(3).Select(step => step.IsCurrent));
        Assert.Equal(1, viewModel.CurrentModule?.StepIndex);
        // Finish stays disabled before the last step.
        Assert.False(viewModel.FinishCommand.CanExecute(null));

        // NextStepCommand can no longer execute on the last step, which ends the loop.
        while (viewModel.NextStepCommand.CanExecute(null))
        {
            viewModel.NextStepCommand.Execute(null);
        }

        // Finish marks every step completed and keeps the last step current.
        viewModel.FinishCommand.Execute(null);
        Assert.True(viewModel.Steps[^1].IsCurrent);
        Assert.All(viewModel.Steps, step => Assert.True(step.IsCompleted));
    }

    private static (IDeviceSession Session, ParameterWizardViewModel ViewModel) CreateWizard(params ParameterValue[] values)
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = host.Sessions.CreateOfflineSession(
            "Drive",
            host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("wizard", values));
        // The request carries the page key, display name and session id, and the wizard uses them
        // to find the session created above.
        var viewModel = new ParameterWizardViewModel(
            host,
            new AlarmMonitorBackgroundService(),
            new RunControlCoordinatorService(),
            new DocumentNavigationRequest(ParameterWizardViewModel.PageKey, session.DisplayName, session.SessionId));
        return (session, viewModel);
    }

    private static IEnumerable<ParameterWizardFieldViewModel> Fields(ParameterWizardViewModel viewModel)
    {
        return viewModel.Modules
            .SelectMany(module => module.LeftSections.Concat(module.RightSections))
            .SelectMany(section => section.Fields);
    }

    private static ParameterWizardFieldViewModel Field(ParameterWizardViewModel viewModel, string key)
    {
        // Single fails the test if no field has the key or more than one does.
        return Fields(viewModel).Single(field => field.Key == key);
    }
}
