/*
 * Holds the device session manager, parameter catalog factory, inverter model catalog, discovery
 * service and project storage that the application shares. Each is exposed as a read-only property
 * set once at construction, and CreateDefault builds one connected set of these services.
 */
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Devices;
using Inverter.Project.Parameters;
using Inverter.Project.Projects;
using Inverter.Project.Sessions;
using Inverter.Protocol.Connections;

namespace Inverter.Project.Host;

public sealed class InverterApplicationHost(
    IDeviceSessionManager sessions,
    IParameterCatalogFactory catalogFactory,
    IInverterModelCatalog modelCatalog,
    IDeviceDiscoveryService deviceDiscovery,
    InverterProjectStorageService projects)
{
    public IDeviceSessionManager Sessions { get; } = sessions;

    public IParameterCatalogFactory CatalogFactory { get; } = catalogFactory;

    public IInverterModelCatalog ModelCatalog { get; } = modelCatalog;

    public IDeviceDiscoveryService DeviceDiscovery { get; } = deviceDiscovery;

    public InverterProjectStorageService Projects { get; } = projects;

    /// <summary>
    /// The catalog factories are chained: the Xlib factory is given the directory factory as its
    /// fallbackFactory, and the directory factory is given the demo factory. One connection factory
    /// and one model catalog are shared by the session manager and discovery. Project storage
    /// receives the same session manager and the same Xlib factory that the host exposes as
    /// CatalogFactory.
    /// </summary>
    public static InverterApplicationHost CreateDefault()
    {
        var demoCatalogFactory = new DemoParameterCatalogFactory();
        var directoryCatalogFactory = new DirectoryParameterCatalogFactory(fallbackFactory: demoCatalogFactory);
        var xlibCatalogFactory = new XlibParameterCatalogFactory(fallbackFactory: directoryCatalogFactory);
        var modelCatalog = new LegacyInverterModelCatalog();
        var connectionFactory = new DefaultDeviceConnectionFactory();
        var sessions = new DeviceSessionManager(connectionFactory, modelCatalog);
        var deviceDiscovery = new DeviceDiscoveryService(connectionFactory, modelCatalog);
        var projects = new InverterProjectStorageService(sessions, xlibCatalogFactory);

        return new InverterApplicationHost(
            sessions,
            xlibCatalogFactory,
            modelCatalog,
            deviceDiscovery,
            projects);
    }
}
