/*
 * Positional record pairing a project device document with a DeviceIdentity, compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Inverter.Core.Devices;


namespace Inverter.Project.Projects;

internal sealed record StoredDeviceProjectSnapshot(
    InverterProjectDeviceDocument DeviceDocument,
    DeviceIdentity ActualDeviceIdentity);
