/*
 * Supplies a fixed, offline demo parameter catalog for first runs and debugging without a device.
 * The catalog is built in code from one static descriptor. The default, listing and by-descriptor
 * entry points all resolve to that single descriptor and the same hard-coded parameter set, so
 * callers see exactly one catalog choice.
 */
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

/// <summary>
/// Demo 参数目录工厂，返回一份固定的离线参数样例。
/// 仅用于首运行和无设备调试，不读取 PDF，也不依赖任何具体厂商标准。
/// </summary>
public sealed class DemoParameterCatalogFactory : IParameterCatalogFactory
{
    /// <summary>
    /// The only descriptor this factory knows. Its CatalogId becomes the id of every catalog built
    /// here, and GetAvailableCatalogs returns it as the sole entry.
    /// </summary>
    private static readonly ParameterCatalogDescriptor DemoDescriptor = new(
        "Demo",
        "Default",
        "0000",
        "default-vfd",
        string.Empty);

    /// <summary>
    /// Allocates a new definition array and a new ParameterCatalog on every call rather than
    /// caching one instance.
    /// </summary>
    public IParameterCatalog CreateDefaultCatalog()
    {
        // Eleven definitions: three read-write entries each in groups P0, P1 and P2, and two
        // read-only U0 entries. The fourth argument tracks the group in its high byte and the item
        // in its low byte. For example, P1-02 is 258 = 0x0102, and U0-02 is 0x1002.
        var parameters = new[]
        {
            new ParameterDefinition("P0-01", "P0-01", "P0", 1,   1, 0,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "", "基础功能示例参数", false, null, null, null, true),
            new ParameterDefinition("P0-02", "P0-02", "P0", 2,   1, 50,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "Hz", "", false, null, null, null, true),
            new ParameterDefinition("P0-03", "P0-03", "P0", 3,   1, 1,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "", "", false, null, null, null, true),

            new ParameterDefinition("P1-01", "P1-01", "P1", 257, 1, 0,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "", "", false, null, null, null, true),
            new ParameterDefinition("P1-02", "P1-02", "P1", 258, 1, 100,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "", "", false, null, null, null, true),
            new ParameterDefinition("P1-03", "P1-03", "P1", 259, 1, 10,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "ms", "", false, null, null, null, true),

            new ParameterDefinition("P2-01", "P2-01", "P2", 513, 1, 220,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "V", "", false, null, null, null, true),
            new ParameterDefinition("P2-02", "P2-02", "P2", 514, 1, 10,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "A", "", false, null, null, null, true),
            new ParameterDefinition("P2-03", "P2-03", "P2", 515, 1, 1500,
                ParameterAccess.ReadWrite, ParameterChangeState.Run,
                "rpm", "", false, null, null, null, true),

            new ParameterDefinition("U0-01", "U0-01", "U0", 0x1001, 1, 0,
                ParameterAccess.ReadOnly, ParameterChangeState.Run,
                "", "", false, null, null, null, true),
            new ParameterDefinition("U0-02", "U0-02", "U0", 0x1002, 1, 0,
                ParameterAccess.ReadOnly, ParameterChangeState.Run,
                "", "", false, null, null, null, true)
        };

        // Uses the descriptor's id so the built catalog matches the entry that
        // GetAvailableCatalogs advertises.
        return new ParameterCatalog(DemoDescriptor.CatalogId, parameters);
    }

    public IReadOnlyList<ParameterCatalogDescriptor> GetAvailableCatalogs() => [DemoDescriptor];

    /// <summary>
    /// The descriptor argument is ignored, so every descriptor, including unknown ones, yields the
    /// demo catalog.
    /// </summary>
    public IParameterCatalog CreateCatalog(ParameterCatalogDescriptor descriptor)
        => CreateDefaultCatalog();
}
