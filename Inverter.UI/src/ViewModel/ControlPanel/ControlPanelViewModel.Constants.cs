using System;

namespace Inverter.UI.ViewModel.ControlPanel;

/// <summary>
/// 控制面板视图模型
/// </summary>
public partial class ControlPanelViewModel : DockDocumentViewModel
{
    /// <summary>
    /// 连接设备允许的最长等待时间
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 连接准备阶段允许的最长等待时间
    /// </summary>
    private static readonly TimeSpan ConnectPreparationTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 断开设备允许的最长等待时间
    /// </summary>
    private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 一键搜索波特率列表
    /// </summary>
    private static readonly int[] PreferredAutoSearchBaudRates =
    [
        19200,
        115200
    ];

    /// <summary>
    /// 串口通信波特率切换命令依次尝试的波特率列表。
    /// </summary>
    private static readonly int[] LegacySwitchBaudRates =
    [
        19200,
        57600,
        115200
    ];

    /// <summary>
    /// 读写消息类型
    /// </summary>
    private enum ReadWriteResultKind
    {
        /// <summary>
        /// 普通消息
        /// </summary>
        Normal,

        /// <summary>
        /// 请求消息
        /// </summary>
        Request,

        /// <summary>
        /// 成功消息
        /// </summary>
        Success,

        /// <summary>
        /// 错误消息
        /// </summary>
        Error
    }
}
