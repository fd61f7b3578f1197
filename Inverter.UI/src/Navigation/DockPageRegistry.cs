/*
 * Maps page keys, ignoring case, to two functions: one that derives a document id from a
 * navigation request and one that builds the document view model for it. Register stores a pair
 * and returns the registry so calls can be chained. TryResolveDocumentId and TryCreate look up the
 * request's page key, run the matching function and return false for an unknown key. CreateDefault
 * wires the built-in pages to their view models, handing each one the monitoring, run-control and
 * fault services it needs.
 */
using System;
using System.Collections.Generic;
using Inverter.Project.Host;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.Services.Faults;
using Inverter.UI.ViewModel;
using Inverter.UI.ViewModel.ControlPanel;
using Inverter.UI.ViewModel.ControlBlockDiagram;
using Inverter.UI.ViewModel.ParameterWizard;
using Inverter.UI.ViewModel.SelfLearning;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.UI.ViewModel.RecipeExport;
using Inverter.UI.ViewModel.StatusParam;
using Inverter.UI.ViewModel.SystemSettings;
using Inverter.UI.ViewModel.ParamConfig;
using Inverter.UI.ViewModel.FaultRecord;

namespace Inverter.UI.Navigation;

/// <summary>
/// Registry mapping a page key to its document id resolver and view model factory.
/// </summary>
public sealed class DockPageRegistry
{
    /// <summary>
    /// Because keys are compared ordinal ignoring case, "controlpanel" and "ControlPanel" reach the
    /// same descriptor.
    /// </summary>
    private readonly Dictionary<string, DockPageDescriptor> _pageDescriptors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a page.
    /// </summary>
    /// <param name="pageKey">Page key.</param>
    /// <param name="documentIdFactory">Resolves the document id for a request.</param>
    /// <param name="factory">Creates the document view model for a request.</param>
    /// <returns>The registry itself, for chaining.</returns>
    public DockPageRegistry Register(
        string pageKey,
        Func<DocumentNavigationRequest, string> documentIdFactory,
        Func<DocumentNavigationRequest, DockDocumentViewModel> factory)
    {
        // Assigning through the indexer replaces an earlier registration under the same key
        // instead of throwing, so the last Register call for a key wins.
        _pageDescriptors[pageKey] = new DockPageDescriptor(documentIdFactory, factory);
        return this;
    }

    /// <summary>
    /// Resolves the document id for a navigation request.
    /// </summary>
    public bool TryResolveDocumentId(DocumentNavigationRequest request, out string documentId)
    {
        // A null PageKey makes Dictionary.TryGetValue throw ArgumentNullException rather than
        // return false.
        if (_pageDescriptors.TryGetValue(request.PageKey, out var descriptor))
        {
            documentId = descriptor.ResolveDocumentId(request);
            return true;
        }

        // On a miss the id is empty, so callers must test the returned bool rather than the id.
        documentId = string.Empty;
        return false;
    }

    /// <summary>
    /// Creates the document view model for a navigation request.
    /// </summary>
    public bool TryCreate(DocumentNavigationRequest request, out DockDocumentViewModel document)
    {
        if (_pageDescriptors.TryGetValue(request.PageKey, out var descriptor))
        {
            document = descriptor.CreateDocument(request);
            return true;
        }

        // The null-forgiving value only silences nullable warnings; document is actually null
        // whenever false is returned.
        document = null!;
        return false;
    }

    /// <summary>
    /// Pages whose id function returns a constant share one id, while ControlBlockDiagram,
    /// ParameterWizard and SelfLearning compose it from the page key and the session id, falling
    /// back to the device name, so separate sessions or devices get separate ids.
    /// </summary>
    public static DockPageRegistry CreateDefault(
        InverterApplicationHost applicationHost,
        StatusMonitorBackgroundService statusMonitorService,
        OnlineStateBackgroundService onlineStateMonitorService,
        AlarmMonitorBackgroundService alarmMonitorService,
        MonitoringPauseCoordinatorService monitoringPauseCoordinatorService,
        RunControlCoordinatorService runControlCoordinator,
        FaultHistoryRecorderService faultHistoryRecorder)
    {
        // These locals are captured by the two factories below and so outlive this call, caching
        // one view model per registry.
        OscillogramConfigViewModel? oscilloscopeDocument = null;
        CurveAcquisitionConfigViewModel? curveAcquisitionDocument = null;

        // Each factory receives the full request, so view models can read DeviceName, SessionId or
        // PageArgument themselves.
        return new DockPageRegistry()
            .Register(
                "ControlPanel",
                _ => "ControlPanel",
                request => new ControlPanelViewModel(applicationHost, monitoringPauseCoordinatorService, runControlCoordinator, request))
            .Register(
                "ControlBlockDiagram",
                static request => request.ComposeDocumentId(),
                request => new ControlBlockDiagramViewModel(applicationHost, request))
            .Register(
                "ParameterWizard",
                static request => request.ComposeDocumentId(),
                request => new ParameterWizardViewModel(applicationHost, alarmMonitorService, runControlCoordinator, request))
            .Register(
                "SelfLearning",
                static request => request.ComposeDocumentId(),
                request => new SelfLearningViewModel(applicationHost, monitoringPauseCoordinatorService, runControlCoordinator, request))
            .Register(
                "MultiRecipeExport",
                _ => "MultiRecipeExport",
                request => new MultiRecipeExportViewModel(applicationHost, request))
            .Register(
                "MultiRecipeDownload",
                _ => "MultiRecipeDownload",
                request => new MultiRecipeDownloadViewModel(applicationHost, monitoringPauseCoordinatorService, request))
            .Register(
                "ParamConfig",
                _ => "ParamConfig",
                request => new ParamConfigViewModel(applicationHost, monitoringPauseCoordinatorService, request))

            .Register(
                "FaultRecord",
                _ => "FaultRecord",
                request => new FaultRecordViewModel(applicationHost, alarmMonitorService, faultHistoryRecorder, request))
                
            .Register(
                "OscillogramConfig",
                _ => "OscillogramConfig",
                request =>
                {
                    // The view model is built only on the first call; every later call returns
                    // that same instance, and the request passed then is ignored.
                    oscilloscopeDocument ??= new OscillogramConfigViewModel(
                        applicationHost,
                        statusMonitorService,
                        onlineStateMonitorService,
                        alarmMonitorService,
                        request);
                    return oscilloscopeDocument;
                })
            
            .Register(
                "CurveAcquisitionConfig",
                _ => "CurveAcquisitionConfig",
                request =>
                {
                    // Works like the oscillogram cache: the first request builds the instance and
                    // later requests reuse it unchanged.
                    curveAcquisitionDocument ??= new CurveAcquisitionConfigViewModel(
                        applicationHost,
                        statusMonitorService,
                        onlineStateMonitorService,
                        alarmMonitorService,
                        request);
                    return curveAcquisitionDocument;
                })

             .Register(
                "StatusParam",
                _ => "StatusParam",
                request => new StatusParamViewModel(applicationHost, statusMonitorService, request))

             .Register(
                "SystemSettings",
                _ => "SystemSettings",
                request => new SystemSettingsViewModel(request));
    }

    /// <summary>
    /// Both functions run on every lookup; the descriptor holds no cached ids or documents of its
    /// own.
    /// </summary>
    private sealed record DockPageDescriptor(
        Func<DocumentNavigationRequest, string> ResolveDocumentId,
        Func<DocumentNavigationRequest, DockDocumentViewModel> CreateDocument);
}
