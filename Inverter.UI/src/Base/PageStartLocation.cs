namespace Inverter.UI.Base;

/// <summary>
///     页面停靠位置
/// </summary>
public enum PageStartLocation
{
    /// <summary>
    ///     顶部
    /// </summary>
    Top = 0,

    /// <summary>
    ///     左侧
    /// </summary>
    Left = 1,

    /// <summary>
    ///     右侧
    /// </summary>
    Right = 2,

    /// <summary>
    ///     底部
    /// </summary>
    Bottom = 3
}
