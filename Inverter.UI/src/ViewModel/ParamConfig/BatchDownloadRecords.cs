/*
 * Immutable records for batch downloads: a timed log line with an error flag, and a source
 * snapshot with its identity, session, optional catalog and groups.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Devices;
using System.Collections.Generic;

namespace Inverter.UI.ViewModel.ParamConfig;

public sealed record BatchDownloadLogEntry(
    string TimeText,
    string Message,
    bool IsError = false);

internal sealed record BatchDownloadSourceData(
    BatchDownloadSourceKind SourceKind,
    IParameterCatalog? Catalog,
    DeviceIdentity SourceIdentity,
    string SourceSessionId,
    string SourceDescription,
    IReadOnlyList<BatchDownloadGroupSnapshot> Groups);
