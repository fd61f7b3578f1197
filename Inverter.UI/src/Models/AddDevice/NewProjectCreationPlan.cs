/*
 * Immutable records holding a new project's name, directory and file path, plus one plan for each
 * offline device to add.
 */
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using System.Collections.Generic;

namespace Inverter.UI.Models.AddDevice;

public sealed record NewProjectCreationPlan(
    string ProjectName,
    string ProjectDirectory,
    string ProjectFilePath,
    IReadOnlyList<OfflineDeviceCreationPlan> DevicePlans);

/// <summary>
/// Parameters are not read after the add unless a caller passes true.
/// </summary>
public sealed record OfflineDeviceCreationPlan(
    string DisplayName,
    ParameterCatalogDescriptor CatalogDescriptor,
    ConnectionProfile Profile,
    bool ShouldReadParametersAfterAdd = false);
