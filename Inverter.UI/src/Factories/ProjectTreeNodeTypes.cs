namespace Inverter.UI.Factories;

/// <summary>
/// Shared node type names used by project tree and batch operations.
/// </summary>
public static class ProjectTreeNodeTypes
{
    /// <summary>
    /// Node type names shared by the project tree and batch operations; changing a value breaks the
    /// places that compare against it.
    /// </summary>
    public const string Device = "Device";
    public const string AddDevice = "AddDevice";
    public const string LocalBurnTool = "LocalBurnTool";
}
