using System;
using System.Collections.Generic;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;

namespace Inverter.UI.ViewModel.ControlPanel;

/// <summary>
/// 控制面板二级导航项视图模型
/// </summary>
/// <param name="key">导航键</param>
/// <param name="title">导航标题</param>
/// <param name="iconSource">导航图标</param>
public sealed class ControlPanelSectionItemViewModel(string key, string title, string iconSource)
{
    /// <summary>
    /// 导航键
    /// </summary>
    public string Key { get; } = key;

    /// <summary>
    /// 导航标题
    /// </summary>
    public string Title { get; } = title;

    /// <summary>
    /// 导航图标
    /// </summary>
    public string IconSource { get; } = iconSource;
}

/// <summary>
/// 设备会话下拉项视图模型
/// </summary>
/// <param name="session">会话实例</param>
public sealed class DeviceSessionOptionViewModel(Inverter.Core.Sessions.IDeviceSession session)
{
    /// <summary>
    /// 会话实例
    /// </summary>
    public Inverter.Core.Sessions.IDeviceSession Session { get; } = session;

    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName => Session.DisplayName;

    /// <summary>
    /// 下拉项文本
    /// </summary>
    public string DisplayText => Session.IsOnline ? Session.DisplayName + "(" + Inverter.UI.Localization.UiLanguageService.Instance.Translate("Ui.Common.Online|在线") + ")" : Session.DisplayName + "(" + Inverter.UI.Localization.UiLanguageService.Instance.Translate("Ui.Common.Offline|离线") + ")";
}

/// <summary>
/// 地址选项视图模型
/// </summary>
/// <param name="metadata">地址元数据</param>
public sealed class CommunicationParameterOptionViewModel(CommunicationParameterDefinitionMetadata metadata)
{
    /// <summary>
    /// 地址元数据
    /// </summary>
    public CommunicationParameterDefinitionMetadata Metadata { get; } = metadata;

    /// <summary>
    /// 下拉展示文本
    /// </summary>
    public string DisplayText => Metadata.DisplayText;
}

/// <summary>
/// 通信参数值选项视图模型。
/// </summary>
/// <param name="Value">原始寄存器值。</param>
/// <param name="DisplayText">界面显示文本。</param>
public sealed record CommunicationParameterValueOptionViewModel(
    long Value,
    string DisplayText);

/// <summary>
/// 通信参数定义视图层元数据。
/// </summary>
/// <param name="Key">参数键。</param>
/// <param name="DisplayText">参数显示文本。</param>
/// <param name="DisplayName">参数显示名称。</param>
/// <param name="Address">通信地址。</param>
/// <param name="MinimumValue">最小值。</param>
/// <param name="MaximumValue">最大值。</param>
/// <param name="Unit">单位。</param>
/// <param name="Description">说明。</param>
/// <param name="Options">可选值列表。</param>
public sealed record CommunicationParameterDefinitionMetadata(
    string Key,
    string DisplayText,
    string DisplayName,
    ushort Address,
    long? MinimumValue,
    long? MaximumValue,
    string? Unit,
    string? Description,
    IReadOnlyList<ParameterOption> Options)
{
    /// <summary>
    /// 是否临时地址。
    /// </summary>
    public bool IsTemporaryAddress => Key.StartsWith("COMM-", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 通用命名选项
/// </summary>
/// <typeparam name="T">值类型</typeparam>
/// <param name="Value">选项值</param>
/// <param name="DisplayName">显示名称</param>
public sealed record NamedOption<T>(T Value, string DisplayName);
