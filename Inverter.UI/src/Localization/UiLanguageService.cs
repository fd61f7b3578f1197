/*
 * Turns the UI's Chinese source strings into the active display language, and keeps that language
 * choice stored per user. Translate trims its input. In Chinese mode it returns resource text or
 * the source itself. In English mode it tries resource text, then the fixed EnglishTexts table,
 * then the first matching regex in DynamicEnglishPatterns, then the XML provider, and finally
 * echoes the trimmed source. The single Instance reads the stored language once at construction
 * and applies it as the UI culture. SetLanguage later updates the culture, the settings file, a
 * version counter and the change events together. The recipe-result and file-filter helpers build
 * on Translate.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace Inverter.UI.Localization;

/// <summary>
/// Process-wide singleton reached through Instance; the private constructor means no other instance
/// can be created. It implements INotifyPropertyChanged so bindings to CurrentLanguage,
/// CurrentLanguageCode, IsEnglish or LanguageVersion refresh when SetLanguage switches language. It
/// also raises a plain LanguageChanged event for code that is not data-bound and needs to rebuild
/// text itself.
/// </summary>
public sealed class UiLanguageService : INotifyPropertyChanged
{
    /// <summary>
    /// Code written to the settings file and passed to the resource providers for Chinese. It is
    /// not the culture name given to CurrentUICulture: ApplyUiCulture uses "zh-CN" for Chinese. So
    /// the provider code and the .NET culture differ for Chinese, while for English both are
    /// "en-US".
    /// </summary>
    private const string ChineseLanguageCode = "zh-CHS";
    /// <summary>
    /// Shared by three paths: the English culture set in ApplyUiCulture, the value written to the
    /// settings file, and the provider lookup code returned by GetLanguageCode.
    /// </summary>
    private const string EnglishLanguageCode = "en-US";
    /// <summary>
    /// Changed only by the constructor and by SetLanguage. IsEnglish, CurrentLanguage and
    /// CurrentLanguageCode all read it. Translate therefore picks its branch from whatever value
    /// the field holds at the moment of each call, and a string translated before a switch is not
    /// updated by this class.
    /// </summary>
    private UiLanguage _currentLanguage;
    /// <summary>
    /// Starts at 0 and grows by one on each SetLanguage call that actually changes the language. A
    /// binding or cache can compare versions to learn that translated text must be rebuilt. Asking
    /// for the language already active leaves the counter unchanged.
    /// </summary>
    private int _languageVersion;

    /// <summary>
    /// Exact-match lookup from trimmed Chinese source text to English, consulted only in English
    /// mode after the resource provider misses. The comparer is ordinal, so keys must match
    /// character for character, including full-width punctuation: "请先选择设备。" is found, but the same
    /// text without the trailing full stop is not. The index-initializer syntax assigns through the
    /// indexer, so a key listed twice keeps its last value instead of throwing; "写入成功" yields
    /// "Write Successful". Keys holding {0} placeholders match only the unformatted template,
    /// before string.Format fills it.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishTexts = new(StringComparer.Ordinal)
    {
        ["主页"] = "Home",
        ["工程"] = "Project",
        ["工具"] = "Tools",
        ["视图"] = "View",
        ["帮助"] = "Help",
        ["注意事项"] = "Notes",
        ["功能码"] = "Function Code",
        ["示波器"] = "Oscilloscope",
        ["控制面板"] = "Control Panel",
        ["系统设置"] = "System Settings",
        ["最近"] = "Recent",
        ["新建"] = "New",
        ["打开"] = "Open",
        ["另存为"] = "Save As",
        ["另存为(刷新参数)"] = "Save As (Refresh Params)",
        ["关闭"] = "Close",
        ["返回结果"] = "Result",
        ["请选择在线设备后下发运行控制命令。"] = "Select an online device before sending a run-control command.",
        ["请先选择要控制的设备。"] = "Select a device to control first.",
        ["请先选择要读写测试的设备。"] = "Select a device for the read/write test first.",
        ["当前设备离线，不能执行读写测试。"] = "The current device is offline and cannot run the read/write test.",
        ["控制面板读写测试临时参数。"] = "Temporary parameter for the control panel read/write test.",
        ["读写测试写入完成。"] = "Read/write test write completed.",
        ["读取"] = "Read",
        ["写入"] = "Write",
        ["PID 给定"] = "PID Reference",
        ["端子脉冲 X4 给定"] = "Terminal Pulse X4 Reference",
        ["多段指令给定"] = "Multi-step Command Reference",
        ["简易 PLC 运行"] = "Simple PLC Operation",
        ["拉丝收卷专用模式"] = "Wire Drawing/Winding Mode",
        ["带旋钮 LED 面板下旋钮给定（3730 及以上版本支持）"] = "LED Panel Lower Knob Reference (supported in version 3730 and later)",
        ["点动频率"] = "Jog Frequency",
        ["点动频率：PC-00"] = "Jog Frequency: PC-00",
        ["通讯给定频率"] = "Communication Frequency Reference",
        ["通讯给定频率：1000H"] = "Communication Frequency Reference: 1000H",
        ["启动方式选择"] = "Start Mode Selection",
        ["启动方式选择：P0-02"] = "Start Mode Selection: P0-02",
        ["设定频率源选择"] = "Frequency Reference Source Selection",
        ["设定频率源选择：P0-03"] = "Frequency Reference Source Selection: P0-03",
        ["速度模式运行命令通道选择。"] = "Run command channel selection in speed mode.",
        ["设置范围 0.00～最大输出频率 P0-13。"] = "Setting range: 0.00 to maximum output frequency P0-13.",
        ["设置范围 0～10000，即 0.00%～100.00%"] = "Setting range: 0 to 10000, i.e. 0.00% to 100.00%.",
        ["设置范围 0～10000，即 0.00%～100.00%。设定频率（Hz）= Data × 最大输出频率 P0-13 / 10000。"] = "Setting range: 0 to 10000, i.e. 0.00% to 100.00%. Frequency reference (Hz) = Data × maximum output frequency P0-13 / 10000.",
        ["示波器正在采样，请先停止采样后再执行运行控制。"] = "The oscilloscope is sampling. Stop sampling before executing run control.",
        ["串口波特率、数据位、校验位和停止位必须配置完整。"] = "Serial baud rate, data bits, parity, and stop bits must all be configured.",
        ["串口不能为空。"] = "The serial port cannot be empty.",
        ["当前连接不支持在线切换波特率。"] = "The current connection does not support online baud-rate switching.",
        ["当前设备会话不支持在线切换波特率。"] = "The current device session does not support online baud-rate switching.",
        ["当前设备离线，不能切换波特率。"] = "The current device is offline and cannot switch baud rate.",
        ["当前设备离线，不能写入通讯参数。"] = "The current device is offline and cannot write communication parameters.",
        ["当前未检测到可用串口。"] = "No available serial port was detected.",
        ["点动停机松开"] = "Release Jog Stop",
        ["断开设备超时，请检查是否仍有通讯任务占用串口。"] = "Timed out while disconnecting. Check whether a communication task still occupies the serial port.",
        ["反转点动停止"] = "Reverse Jog Stop",
        ["连接读取参数"] = "Connect and Read Parameters",
        ["连接前释放通讯"] = "Release Communication Before Connecting",
        ["连接准备超时，后台监控或旧串口未能及时释放，请稍后重试。"] = "Connection preparation timed out because background monitoring or the previous serial port was not released in time. Try again later.",
        ["切换波特率仅支持串口连接设备。"] = "Baud-rate switching is supported only for serially connected devices.",
        ["清空串口"] = "Clear Serial Port",
        ["清空串口超时，当前通讯任务未能及时释放。"] = "Timed out while clearing the serial port because the current communication task was not released in time.",
        ["请先选择设备。"] = "Select a device first.",
        ["请先选择通讯参数。"] = "Select a communication parameter first.",
        ["请先选择要断开的设备。"] = "Select a device to disconnect first.",
        ["请先选择要连接的设备。"] = "Select a device to connect first.",
        ["请先选择要切换波特率的设备。"] = "Select a device for baud-rate switching first.",
        ["请先选择要自动搜索的设备。"] = "Select a device for automatic search first.",
        ["请选择目标波特率后点击“切换”。"] = "Select a target baud rate, then click Switch.",
        ["请选择通讯协议。"] = "Select a communication protocol.",
        ["请选择要写入的设备。"] = "Select a device to write to.",
        ["请选择在线设备后写入通讯参数。"] = "Select an online device before writing communication parameters.",
        ["适配器不能为空。"] = "The adapter cannot be empty.",
        ["通讯参数写入失败。"] = "Failed to write communication parameters.",
        ["通讯配置保存失败。"] = "Failed to save communication configuration.",
        ["写入失败。"] = "Write failed.",
        ["正转点动停止"] = "Forward Jog Stop",
        ["只能清空串口通讯设备的保存串口号。"] = "Only the saved serial-port number of a serial communication device can be cleared.",
        ["主频率源 A 输入通道选择。"] = "Main frequency source A input channel selection.",
        ["自动搜索只支持串口通讯，请先选择串口。"] = "Automatic search supports serial communication only. Select a serial port first.",
        ["配方下载明细"] = "Recipe Download Details",
        ["功能码导入结果"] = "Function Code Import Results",
        ["写入成功/无需写入："] = "Written / No Write Needed: ",
        ["不可写："] = "Not Writable: ",
        ["写入失败："] = "Write Failed: ",
        ["总参数："] = "Total Parameters: ",
        ["目标设备"] = "Target Device",
        ["名称"] = "Name",
        ["配方值"] = "Recipe Value",
        ["写入状态"] = "Write Status",
        ["原因"] = "Reason",
        ["写入成功"] = "Written",
        ["写入失败"] = "Write Failed",
        ["无需写入"] = "No Write Needed",
        ["不可写"] = "Not Writable",
        ["当前设备值与配方值一致。"] = "Current device value matches the recipe value.",
        ["该参数不允许写入。"] = "This parameter is not writable.",
        ["设备未返回该参数的写入结果。"] = "The device did not return a write result for this parameter.",
        ["设备拒绝写入。"] = "The device rejected the write request.",
        ["写入后回读值为 {0}，与导入值不一致。"] = "Read-back value is {0}, which does not match the imported value.",
        ["写入未确认，读回值 {0} 与下发值 {1} 不一致，已按驱动器实际值刷新界面。通讯异常: {2}"] = "Write unconfirmed: read-back value {0} differs from requested value {1}. The UI has been refreshed using the drive's actual value. Communication error: {2}",
        ["写入状态未知，未读回参数值，请刷新参数确认。通讯异常: {0}"] = "Write status unknown: no read-back value was returned. Refresh parameters to confirm. Communication error: {0}",
        ["写入状态未知，读回确认失败，请刷新参数确认。通讯异常: {0}; 读回异常: {1}"] = "Write status unknown: read-back confirmation failed. Refresh parameters to confirm. Communication error: {0}; read-back error: {1}",
        ["OSC通讯错误 0x{0}：{1}"] = "OSC communication error 0x{0}: {1}",
        ["成功"] = "Success",
        ["读写错误"] = "Read/write error",
        ["地址错误"] = "Address error",
        ["参数错误"] = "Parameter error",
        ["保存功能码忙"] = "Saving function code is busy",
        ["只读参数禁止写入"] = "Read-only parameters cannot be written.",
        ["CRC 错误"] = "CRC error",
        ["密码错误"] = "Incorrect password",
        ["系统锁定"] = "System locked",
        ["示波器正在运行"] = "Oscilloscope is running",
        ["未知错误码 0x{0}"] = "Unknown error code 0x{0}",
        ["已导入并写入 {0} 条参数"] = "Imported and wrote {0} parameter(s).",
        ["已写入 {0} 条导入参数，{1} 条失败：{2} {3}"] = "Wrote {0} imported parameter(s); {1} failed: {2} {3}",
        ["导入参数写入失败: {0}"] = "Failed to write imported parameters: {0}",
        ["当前设备缺少功能码 {0}。"] = "The current device does not contain function code {0}.",
        ["功能码 {0} 为监控参数。"] = "Function code {0} is a monitoring parameter.",
        ["功能码 {0} 为初始化命令参数。"] = "Function code {0} is an initialization command parameter.",
        ["功能码 {0} 为只读参数。"] = "Function code {0} is read-only.",
        ["功能码 {0} 的参数值无法解析。"] = "The value for function code {0} cannot be parsed.",
        ["功能码 {0} 小于最小值 {1}。"] = "Function code {0} is below the minimum value {1}.",
        ["功能码 {0} 大于最大值 {1}。"] = "Function code {0} is above the maximum value {1}.",
        ["恢复默认布局"] = "Reset Layout",
        ["恢复出厂参数"] = "Factory Reset",
        ["控制方式选择"] = "Control Mode Selection",
        ["电机基本参数设置"] = "Motor Basic Parameter Setup",
        ["编码器参数设置"] = "Encoder Parameter Setup",
        ["电机参数辨识"] = "Motor Parameter Identification",
        ["频率给定设置"] = "Frequency Reference Setup",
        ["运行命令通道"] = "Run Command Channel",
        ["添加"] = "Add",
        ["删除"] = "Delete",
        ["连接所有"] = "Connect All",
        ["断开所有"] = "Disconnect All",
        ["本地密码"] = "Local Password",
        ["密码"] = "Password",
        ["密码错误。"] = "Incorrect password.",
        ["ECAT设置"] = "ECAT Settings",
        ["配置表导入"] = "Import Config",
        ["扩展工具"] = "Extended Tools",
        ["已连接 {0}。"] = "Connected {0}.",
        ["已连接 {0}"] = "Connected {0}",
        ["{0} 当前仍为离线模式"] = "{0} is still offline.",
        ["启动自动通讯完成，未发现可在线设备。"] = "Automatic communication completed; no online devices were found.",
        ["启动自动通讯完成，已连接并读取 {0} 台设备。"] = "Automatic communication completed: connected to and read {0} device(s).",
        ["通讯日志"] = "Communication Log",
        ["显示未翻译"] = "Show Untranslated",
        ["未翻译文本"] = "Untranslated Text",
        ["暂无未翻译文本。"] = "No untranslated text.",
        ["工程窗口"] = "Project Tree",
        ["状态参数"] = "Status Parameters",
        ["状态栏"] = "Status Bar",
        ["状态"] = "Status",
        ["当前没有可刷新的参数组"] = "There are no parameter groups to refresh.",
        ["当前没有可刷新的参数"] = "There are no parameters to refresh.",
        ["离线模式不读取设备参数，只显示当前离线参数"] = "Offline mode does not read device parameters; showing the current offline parameters.",
        ["伺服状态"] = "Servo Status",
        ["报警状态"] = "Alarm Status",
        ["使能"] = "Enable",
        ["使能状态"] = "Enable State",
        ["已刷新当前组功能码"] = "Refreshed function codes in the current group.",
        ["语言"] = "Language",
        ["启动"] = "Start",
        ["更新"] = "Update",
        ["关于"] = "About",
        ["意见反馈"] = "Feedback",
        ["修改记录"] = "Change Log",
        ["返回"] = "Back",
        ["返回首页"] = "Back to Start",
        ["中文"] = "Chinese",
        ["英文"] = "English",
        ["设备"] = "Device",
        ["序号"] = "No.",
        ["设备型号"] = "Device Model",
        ["通信协议"] = "Protocol",
        ["通信详情"] = "Connection",
        ["操作"] = "Action",
        ["从站"] = "Slave",
        ["未配置串口"] = "Serial Port Not Set",
        ["查找"] = "Search",
        ["当前故障"] = "Current Fault",
        ["历史故障"] = "Fault History",
        ["日期时间"] = "Date & Time",
        ["名称"] = "Name",
        ["数值"] = "Value",
        ["单位"] = "Unit",
        ["历史序号"] = "History Slot",
        ["运行频率(Hz)"] = "Running Frequency (Hz)",
        ["输出电流(A)"] = "Output Current (A)",
        ["母线电压(V)"] = "DC Bus Voltage (V)",
        ["输入端子状态"] = "Input Terminal Status",
        ["输出端子状态"] = "Output Terminal Status",
        ["故障原因"] = "Fault Cause",
        ["解决方法"] = "Solution",
        ["故障记录"] = "Fault Record",
        ["当前报警"] = "Current Alarm",
        ["无报警"] = "No Alarm",
        ["无设备"] = "No Device",
        ["等待读取"] = "Waiting for Read",
        ["功能图"] = "Control Block Diagram",
        ["参数向导"] = "Parameter Wizard",
        ["参数设置向导"] = "Parameter Setup Wizard",
        ["上一步"] = "Previous",
        ["下一步"] = "Next",
        ["确定"] = "Finish",
        ["屏蔽"] = "Mask",
        ["发送"] = "Send",
        ["未选择设备"] = "No Device Selected",
        ["频率给定"] = "Frequency Reference",
        ["频率给定设置"] = "Frequency Reference Setup",
        ["跳频设置"] = "Jump Frequency Setup",
        ["摆频设置"] = "Swing Frequency Setup",
        ["端子微调设置"] = "Terminal Trim Setup",
        ["转矩给定"] = "Torque Reference",
        ["输入与输出"] = "I/O",
        ["位置环"] = "Position Loop",
        ["速度环"] = "Speed Loop",
        ["电流环"] = "Current Loop",
        ["脉冲给定与分频"] = "Pulse Ref. & Divider",
        ["主轴定位"] = "Spindle Positioning",
        ["数字定位"] = "Digital Positioning",
        ["速度控制模式"] = "Speed Control Mode",
        ["最大输出频率"] = "Max Output Frequency",
        ["运行频率上限"] = "Upper Frequency Limit",
        ["运行频率下限"] = "Lower Frequency Limit",
        ["A频率指令选择"] = "A Frequency Source",
        ["B频率指令选择"] = "B Frequency Source",
        ["频率指令参考对象"] = "Frequency Reference Object",
        ["设定频组合方式"] = "Frequency Combination Mode",
        ["键盘设定频率"] = "Keypad Frequency Setting",
        ["加速时间1"] = "Acceleration Time 1",
        ["减速时间1"] = "Deceleration Time 1",
        ["减减速方式选择"] = "Deceleration Mode Selection",
        ["加速过程SE曲线开始段加速"] = "Accel SE Curve Start",
        ["加速过程SE曲线结束段减速"] = "Accel SE Curve End",
        ["减速过程SE曲线开始段加速"] = "Decel SE Curve Start",
        ["减速过程SE曲线结束段减速"] = "Decel SE Curve End",
        ["AI给定"] = "AI Reference",
        ["模拟输入"] = "Analog Input",
        ["频率组合"] = "Frequency Combination",
        ["A/B参考选择"] = "A/B Reference Select",
        ["斜坡限幅"] = "Ramp Limit",
        ["加减速时间"] = "Accel/Decel Time",
        ["输出频率指令"] = "Output Frequency Command",
        ["主频率命令"] = "Main Frequency Command",
        ["键盘设定"] = "Keypad Setting",
        ["PID补偿"] = "PID Compensation",
        ["闭环修正"] = "Closed-loop Compensation",
        ["设备选择"] = "Select Device",
        ["连接"] = "Connect",
        ["断开"] = "Disconnect",
        ["设备信息"] = "Device Information",
        ["设备名称"] = "Device Name",
        ["系列"] = "Series",
        ["型号"] = "Model",
        ["固件版本"] = "Firmware Version",
        ["连接状态"] = "Connection Status",
        ["通讯协议"] = "Protocol",
        ["参数表 ID"] = "Catalog ID",
        ["通讯设置"] = "Communication Settings",
        ["通讯类型"] = "Communication Type",
        ["保存"] = "Save",
        ["自动搜索"] = "Auto Search",
        ["站号"] = "Station Address",
        ["串口"] = "Serial Port",
        ["刷新"] = "Refresh",
        ["基本运行量"] = "Basic Running Values",
        ["数字输入"] = "Digital Inputs",
        ["数字输出"] = "Digital Outputs",
        ["模拟量与脉冲输入"] = "Analog and Pulse Inputs",
        ["控制相关"] = "Control Related",
        ["编码器位置"] = "Encoder Position",
        ["编码器通信"] = "Encoder Communication",
        ["伺服曲线"] = "Servo Curve",
        ["不采样"] = "No Sampling",
        ["运行频率Hz"] = "Running Frequency Hz",
        ["设定频率Hz"] = "Set Frequency Hz",
        ["母线电压V"] = "Bus Voltage V",
        ["输出电流A"] = "Output Current A",
        ["输出电压V"] = "Output Voltage V",
        ["输出转矩%"] = "Output Torque %",
        ["输出功率kW"] = "Output Power kW",
        ["继电器1"] = "Relay 1",
        ["继电器2"] = "Relay 2",
        ["AI1电压V/电流mA"] = "AI1 Voltage V / Current mA",
        ["AI1电压V"] = "AI1 Voltage V",
        ["AI2电压V/电流mA"] = "AI2 Voltage V / Current mA",
        ["AI3电压V"] = "AI3 Voltage V",
        ["PULSE输入脉冲频率kHz"] = "PULSE Input Frequency kHz",
        ["PULSE输入脉冲频率Hz"] = "PULSE Input Frequency Hz",
        ["PULSE输入脉冲频率(Hz)"] = "PULSE Input Frequency (Hz)",
        ["PULSE输入脉冲频率(kHz)"] = "PULSE Input Frequency (kHz)",
        ["PID设定值"] = "PID Set Value",
        ["PID反馈值"] = "PID Feedback Value",
        ["反馈速度Hz"] = "Feedback Speed Hz",
        ["实际反馈速度Hz"] = "Actual Feedback Speed Hz",
        ["线速度m/min"] = "Line Speed m/min",
        ["编码器多圈位置计数HH"] = "Encoder Multi-turn Position Count HH",
        ["编码器多圈位置计数HL"] = "Encoder Multi-turn Position Count HL",
        ["编码器多圈位置计数LH"] = "Encoder Multi-turn Position Count LH",
        ["编码器多圈位置计数LL"] = "Encoder Multi-turn Position Count LL",
        ["编码器通信校验错误次数累计值"] = "Encoder Communication Checksum Error Count",
        ["编码器多圈圈数高位"] = "Encoder Multi-turn Revolutions High Word",
        ["编码器多圈圈数低位"] = "Encoder Multi-turn Revolutions Low Word",
        ["编码器单圈位置计数高位"] = "Encoder Single-turn Position Count High Word",
        ["编码器单圈位置计数低位"] = "Encoder Single-turn Position Count Low Word",
        ["编码器计数位置(*1)"] = "Encoder Count Position (*1)",
        ["编码器计数位置(*10000)"] = "Encoder Count Position (*10000)",
        ["P02组-电机1参数组"] = "P02 Group - Motor 1 Parameters",
        ["开关量输入端子状态"] = "Digital Input Terminal Status",
        ["开关量输出端子状态"] = "Digital Output Terminal Status",
        ["老版本通道"] = "Legacy Channels",
        ["设定频率"] = "Set Frequency",
        ["输出频率"] = "Output Frequency",
        ["斜坡给定频率"] = "Ramp Reference Frequency",
        ["输出电压"] = "Output Voltage",
        ["输出电流"] = "Output Current",
        ["电机转速"] = "Motor Speed",
        ["转矩电流"] = "Torque Current",
        ["励磁电流"] = "Magnetizing Current",
        ["电机功率"] = "Motor Power",
        ["电机输出转矩"] = "Motor Output Torque",
        ["估测电机频率"] = "Estimated Motor Frequency",
        ["直流母线电压"] = "DC Bus Voltage",
        ["数字调节量"] = "Digital Adjustment Value",
        ["转矩给定量"] = "Torque Reference",
        ["线速度"] = "Line Speed",
        ["保留"] = "Reserved",
        ["计数值"] = "Count Value",
        ["AI1输入电压"] = "AI1 Input Voltage",
        ["AI2输入电压"] = "AI2 Input Voltage",
        ["HDIA输入频率"] = "HDIA Input Frequency",
        ["波特率"] = "Baud Rate",
        ["校验位"] = "Parity",
        ["数据位"] = "Data Bits",
        ["停止位"] = "Stop Bits",
        ["从站号"] = "Slave ID",
        ["适配器"] = "Adapter",
        ["通讯给定与运行"] = "Communication Control",
        ["通讯参数设置"] = "Communication Parameter Settings",
        ["运行控制"] = "Run Control",
        ["正转运行"] = "Forward Run",
        ["反转运行"] = "Reverse Run",
        ["减速停机"] = "Decel Stop",
        ["自由停机"] = "Coast Stop",
        ["点动停机"] = "Jog Stop",
        ["正转点动"] = "Forward Jog",
        ["反转点动"] = "Reverse Jog",
        ["故障恢复"] = "Fault Reset",
        ["自定义串口通讯"] = "Custom Serial Communication",
        ["无校验"] = "None",
        ["偶校验"] = "Even",
        ["奇校验"] = "Odd",
        ["tempProject"] = "Temp Project",
        ["添加对象"] = "Add Device",
        ["多机配方导出"] = "Multi-device Recipe Export",
        ["多机配方下载"] = "Multi-device Recipe Download",
        ["调试与诊断"] = "Debug & Diagnosis",
        ["电机参数组"] = "Motor Parameter Group",
        ["自学习"] = "Self-learning",
        ["正在等待驱动器通讯稳定，后台监控保持暂停。"] = "Waiting for the drive communication to stabilize. Background monitoring remains paused.",
        ["自学习结束，但驱动器通讯尚未稳定；后台监控保持暂停并将自动重试。"] = "Self-learning has ended, but drive communication is not stable. Background monitoring remains paused and will retry automatically.",
        ["驱动器通讯已稳定，已恢复后台监控。"] = "Drive communication is stable. Background monitoring has resumed.",
        ["读写测试"] = "Read/Write Test",
        ["切换波特率"] = "Switch Baud Rate",
        ["切换"] = "Switch",
        ["在线修改驱动器通讯波特率，成功后同步保存通讯设置。"] = "Change the drive baud rate online and synchronize the saved communication settings after success.",
        ["在线修改驱动器通讯波特率，成功后同步保存通讯设置。仅支持自定义串口通讯设备。"] = "Change the drive baud rate online and synchronize the saved communication settings after success. This is available only for devices using Custom Serial Communication.",
        ["在线修改驱动器的通讯波特率，支持自定义串口通讯和 Modbus RTU 串口连接。切换成功后将自动保存新的通讯设置。"] = "Change the drive's communication baud rate online. Both Custom Serial Communication and Modbus RTU serial connections are supported. The new communication settings are saved automatically after a successful switch.",
        ["上位机通讯配置"] = "PC Communication Settings",
        ["参数设置向导"] = "Parameter Wizard",
        ["关注功能码"] = "Watched Function Codes",
        ["常修改功能码"] = "Frequently Modified Codes",
        ["比较默认值"] = "Compare Default Values",
        ["本地烧录工具"] = "Local Update Tool",
        ["关注功能码"] = "Watched Function Codes",
        ["常修改功能码"] = "Frequently Modified Codes",
        ["修改记录"] = "Modification Record",
        ["比较默认值"] = "Compare Default Values",
        ["在线"] = "Online",
        ["离线"] = "Offline",
        ["连接中"] = "Connecting",
        ["故障"] = "Fault",
        ["多机配方"] = "Multi-device Recipe",
        ["刷新当前组"] = "Read Group",
        ["选择当前可见项"] = "Select Visible Items",
        ["取消全部勾选"] = "Clear All Checks",
        ["参数帮助"] = "Parameter Help",
        ["运行不可写"] = "Read-only While Running",
        ["只读"] = "Read Only",
        ["可正常读写"] = "Read/Write",
        ["可写不可读"] = "Write Only",
        ["运行中可改，立即生效"] = "Run, immediate",
        ["停机后可改，立即生效"] = "Stopped, immediate",
        ["运行中可改，重新上电生效"] = "Run, power-cycle",
        ["停机后可改，重新上电生效"] = "Stopped, power-cycle",
        ["批量下载"] = "Batch Download",
        ["选择差异"] = "Select Differences",
        ["导入"] = "Import",
        ["导出"] = "Export",
        ["打印"] = "Print",
        ["刷新全部组"] = "Read All",
        ["比较"] = "Compare",
        ["拷贝"] = "Copy",
        ["显示设置"] = "Display Settings",
        ["功能码名称或者索引"] = "Function code name or index",
        ["关注 / 功能码"] = "Watch / Code",
        ["功能码名称"] = "Function Code Name",
        ["当前值"] = "Current Value",
        ["旧值"] = "Old Value",
        ["默认值"] = "Default Value",
        ["范围"] = "Range",
        ["最小值"] = "Minimum",
        ["最大值"] = "Maximum",
        ["参数初始化"] = "Parameter Initialization",
        ["无操作"] = "No Action",
        ["清除记录信息"] = "Clear Record Information",
        ["电机参数组选择"] = "Motor Parameter Group Selection",
        ["电机参数组 1"] = "Motor Parameter Group 1",
        ["电机参数组 2"] = "Motor Parameter Group 2",
        ["第一电机控制方式选择"] = "Motor 1 Control Mode",
        ["电机 2 控制方式"] = "Motor 2 Control Mode",
        ["VF控制方式"] = "VF Control",
        ["VF 控制"] = "VF Control",
        ["V/F 控制（VVF）"] = "V/F Control (VVF)",
        ["无速度传感器矢量控制（SVC）"] = "Sensorless Vector Control (SVC)",
        ["有速度传感器矢量控制（FVC）"] = "Vector Control with Speed Sensor (FVC)",
        ["VF 曲线设定"] = "VF Curve Selection",
        ["直线 VF"] = "Linear VF",
        ["多点 VF"] = "Multi-point VF",
        ["平方 VF"] = "Square VF",
        ["VF 完全分离模式"] = "VF Full Separation Mode",
        ["VF 半分离模式"] = "VF Semi-separation Mode",
        ["转矩控制"] = "Torque Control",
        ["速度控制"] = "Speed Control",
        ["普通异步电机"] = "Standard Induction Motor",
        ["同步电机"] = "Synchronous Motor",
        ["编码器类型"] = "Encoder Type",
        ["编码器脉冲线数"] = "Encoder Pulse Count",
        ["编码器安装角"] = "Encoder Installation Angle",
        ["正向"] = "Forward",
        ["反向"] = "Reverse",
        ["开始调谐"] = "Start Tuning",
        ["故障复位"] = "Fault Reset",
        ["当前故障信息"] = "Current Fault Info",
        ["操作面板运行通道"] = "Keypad Run Channel",
        ["端子运行命令通道"] = "Terminal Run Command Channel",
        ["通讯运行命令通道"] = "Communication Run Command Channel",
        ["速度模式运行命令通道选择"] = "Speed Mode Run Command Channel",
        ["最大输出频率"] = "Max Output Frequency",
        ["上限频率"] = "Upper Frequency Limit",
        ["下限频率"] = "Lower Frequency Limit",
        ["主频率源 A 输入通道选择"] = "Main Frequency Source A",
        ["辅助频率源 B 输入通道选择"] = "Auxiliary Frequency Source B",
        ["通讯给定"] = "Communication Reference",
        ["数字设定（掉电不记忆）"] = "Digital Setting (No Power-off Memory)",
        ["数字设定（掉电记忆）"] = "Digital Setting (Power-off Memory)",
        ["频率限幅"] = "Frequency Limiting",
        ["频率设置"] = "Frequency Settings",
        ["加减速设定"] = "Acceleration/Deceleration Settings",
        ["加速时间 1"] = "Acceleration Time 1",
        ["减速时间 1"] = "Deceleration Time 1",
        ["加减速时间单位"] = "Accel/Decel Time Unit",
        ["加减速方式"] = "Acceleration/Deceleration Mode",
        ["界面语言已切换为中文。"] = "UI language switched to Chinese.",
        ["界面语言已切换为英文。"] = "UI language switched to English.",
        ["打开工程"] = "Open Project",
        ["基本操作"] = "Basic Actions",
        ["简体中文"] = "Simplified Chinese",
        ["可设置范围：0.01–80 s，默认 10 s"] = "Range: 0.01–80 s, default 10 s",
        ["其他"] = "Other",
        ["启动软件时检查更新"] = "Check for Updates at Startup",
        ["启动软件时提示产品选择"] = "Show Product Selection at Startup",
        ["启动软件时提示工程向导"] = "Show Project Guide at Startup",
        ["启动软件显示"] = "Startup Page",
        ["打开厂家参数组"] = "Show Manufacturer Parameters",
        ["隐藏厂家参数组"] = "Hide Manufacturer Parameters",
        ["厂家参数组已打开。"] = "Manufacturer parameters are shown.",
        ["厂家参数组已隐藏。"] = "Manufacturer parameters are hidden.",
        ["厂家参数读取完成。"] = "Manufacturer parameters were read successfully.",
        ["厂家功能密码"] = "Manufacturer Password",
        ["启用支持高分屏（重启生效）"] = "Enable High-DPI Support (Restart Required)",
        ["正在准备"] = "Preparing",
        ["正在准备读取参数..."] = "Preparing to read parameters...",
        ["正在暂停后台监控，准备读取参数..."] = "Pausing background monitoring and preparing to read parameters...",
        ["后台监控已暂停，正在读取参数..."] = "Background monitoring is paused. Reading parameters...",
        ["正在读取参数"] = "Reading parameters",
        ["正在读取参数..."] = "Reading parameters...",
        ["在线识别：等待通讯尝试结果..."] = "Online identification: waiting for communication results...",
        ["正在建立设备连接..."] = "Establishing device connection...",
        ["正在准备调谐..."] = "Preparing tuning...",
        ["当前设备为离线模式，无需读取真实参数。"] = "The current device is offline; actual parameters do not need to be read.",
        ["当前没有需要读取的参数。"] = "There are no parameters to read.",
        ["当前没有可读取的参数组。"] = "There is no parameter group available to read.",
        ["当前设备正在读取参数，请等待上一轮完成。"] = "The device is reading parameters. Please wait for the previous operation to finish.",
        ["正在读取配方文件..."] = "Reading recipe file...",
        ["配方文件读取完成。"] = "Recipe file read completed.",
        ["删除最近记录"] = "Remove Recent Entry",
        ["设置 X 轴时间范围"] = "Set X-Axis Time Range",
        ["时间范围"] = "Time Range",
        ["可设置范围：{0}–{1} s，默认 10 s"] = "Range: {0}–{1} s; default: 10 s",
        ["网络设置"] = "Network Settings",
        ["微软雅黑, 12pt"] = "Microsoft YaHei UI, 12pt",
        ["系统字体"] = "System Font",
        ["新建工程"] = "New Project",
        ["最近打开的工程"] = "Recent Projects",
        ["清空记录"] = "Clear History",
        ["ModbusRTU通讯"] = "Modbus RTU Communication",
        ["无"] = "None",
        ["保存工程失败"] = "Save Project Failed",
        ["采样点数必须是大于 0 的整数。"] = "The sample count must be an integer greater than 0.",
        ["采样频率必须是大于 0 的整数。"] = "The sampling frequency must be an integer greater than 0.",
        ["{0}设定"] = "{0} Settings",
        ["示波器采样频率范围为 {0}~{1}Hz。"] = "The oscilloscope sampling frequency range is {0}–{1} Hz.",
        ["曲线采集模式会使用采样频率和采样点数控制本次采集长度。"] = "Curve acquisition mode uses the sampling frequency and sample count to determine the acquisition length.",
        ["示波器采样频率范围为 {0}~{1}Hz；实际采样会自动匹配最接近的 8 个档位：500、250、167、125、100、83、71、63Hz。"] = "The oscilloscope sampling frequency range is {0}–{1} Hz. The actual rate is matched to the nearest level: 500, 250, 167, 125, 100, 83, 71, or 63 Hz.",
        ["打开工程失败"] = "Open Project Failed",
        ["打开最近工程失败"] = "Open Recent Project Failed",
        ["打印功能已预留。"] = "Printing is reserved for future support.",
        ["打印预览功能已预留。"] = "Print preview is reserved for future support.",
        ["当前导出方式下没有可导出的功能码。"] = "There are no function codes to export with the current export mode.",
        ["当前工程没有可用于曲线采集的设备。"] = "The current project has no device available for curve acquisition.",
        ["当前工程没有可用于示波器或曲线采集的设备。"] = "The current project has no device available for oscilloscope or curve acquisition.",
        ["示波器页面上下文未就绪。"] = "The oscilloscope page is not ready.",
        ["按 Esc 退出全屏"] = "Press Esc to exit full screen",
        ["当前没有绑定设备，示波器必须在设备在线时才能启动。"] = "No device is bound. The oscilloscope can start only when the device is online.",
        ["当前没有可采样通道，请先添加通道。"] = "No sampling channel is available. Add a channel first.",
        ["示波器启动失败：{0}"] = "Failed to start the oscilloscope: {0}",
        ["示波器启动失败：未找到通道对应的设备 {0}。"] = "Failed to start the oscilloscope: the devices for these channels were not found: {0}.",
        ["示波器启动失败：通道包含离线驱动器 {0}，无法开始采集。"] = "Failed to start the oscilloscope because these channel devices are offline: {0}.",
        ["示波器启动失败：老 OSC 实时示波器不支持按参数地址自定义通道，请改用 Modbus RTU 参数轮询设备。"] = "Failed to start the oscilloscope: the legacy OSC real-time mode does not support custom parameter-address channels. Use a Modbus RTU parameter-polling device instead.",
        ["通道总数 {0} 超过上限 {1} 条。"] = "The total channel count ({0}) exceeds the limit of {1}.",
        ["设备 {0} 的通道数 {1} 超过上限 {2} 条。"] = "Device {0} has {1} channels, exceeding the limit of {2}.",
        ["通道 {0}/{1} 的显示范围无效。"] = "The display range of channel {0}/{1} is invalid.",
        ["没有可采样的驱动器。"] = "No drive is available for sampling.",
        ["多台驱动器一起采样时，通讯方式必须一致，不能混用自定义串口通讯和 Modbus RTU。"] = "All drives must use the same communication mode for concurrent sampling; Custom Serial Communication and Modbus RTU cannot be mixed.",
        ["当前通讯方式不支持示波器采样。"] = "The current communication mode does not support oscilloscope sampling.",
        ["多台驱动器一起采样时，波特率必须一致，当前 {0}。"] = "All drives must use the same baud rate for concurrent sampling. Current settings: {0}.",
        ["曲线采集模式当前只支持单台伺服设备。"] = "Curve acquisition mode currently supports only one servo drive.",
        ["当前设备不支持新伺服曲线采集，请切回示波器模式。"] = "The current device does not support the new servo curve acquisition mode. Switch back to oscilloscope mode.",
        ["当前工程设备没有可用于批量下载的参数。"] = "The selected project device has no parameters available for batch download.",
        ["当前没有可下载的参数，请先勾选有效参数。"] = "There are no parameters to download. Select valid parameters first.",
        ["当前没有可下载的目标设备，请先勾选已匹配的在线设备。"] = "There is no target device available for download. Select a matched online device first.",
        ["当前工程还没有驱动器，无法导出多机配方。"] = "The current project has no drives, so a multi-device recipe cannot be exported.",
        ["当前曲线采集使用新伺服曲线采集链路，页面布局和添加、删除曲线方式保持一致。当前页面仅支持单台在线伺服设备，最多同时显示 4 个通道。"] = "Curve acquisition uses the new servo acquisition channel. The page layout and curve add/remove workflow remain unchanged. This page currently supports one online servo device and up to four channels.",
        ["当前示波器已切到老变频真实通道列表，虚拟 X/Y 通道已移除。在线采样会按旧版 0x31/0x32/0x33/0x34 协议和 68 字节采样帧读取，页面最多同时显示 4 个通道。"] = "The oscilloscope now uses the legacy inverter's real channel list; virtual X/Y channels have been removed. Online sampling uses the legacy 0x31/0x32/0x33/0x34 protocol and 68-byte sample frames. Up to four channels can be displayed.",
        ["导出参数"] = "Export Parameters",
        ["参数名称"] = "Parameter Name",
        ["断开设备"] = "Disconnect Device",
        ["关闭工程失败"] = "Close Project Failed",
        ["拷贝进行中，暂不允许关闭窗口。"] = "Copying is in progress. The window cannot be closed yet.",
        ["连接设备"] = "Connect Device",
        ["两侧参数完全相同。"] = "The parameters on both sides are identical.",
        ["配方文件中没有可用的驱动器参数。"] = "The recipe file contains no usable drive parameters.",
        ["配方文件中没有可用于批量下载的有效参数。"] = "The recipe file contains no valid parameters for batch download.",
        ["请输入有效的时间范围。"] = "Enter a valid time range.",
        ["时间范围必须在 {0}–{1} s 之间。"] = "The time range must be between {0} and {1} s.",
        ["请先读取批量下载的数据来源。"] = "Read the batch download data source first.",
        ["请先勾选需要导出的参数。"] = "Select the parameters to export first.",
        ["请先勾选需要导入的参数。"] = "Select the parameters to import first.",
        ["请先勾选要导出的驱动器。"] = "Select the drives to export first.",
        ["请先勾选要下载的当前设备。"] = "Select the current device to download first.",
        ["请先停止当前采集，再载入曲线数据。"] = "Stop the current acquisition before loading curve data.",
        ["请先选择配方文件。"] = "Select a recipe file first.",
        ["请先选择批量下载的数据来源。"] = "Select a batch download data source first.",
        ["请先选择文件中的驱动器配方。"] = "Select a drive recipe from the file first.",
        ["请选择工程设备。"] = "Select a project device.",
        ["曲线采集"] = "Curve Acquisition",
        ["历史数据"] = "Historical Data",
        ["曲线采集帮助"] = "Curve Acquisition Help",
        ["曲线数据保存失败："] = "Failed to save curve data:",
        ["曲线数据载入失败："] = "Failed to load curve data:",
        ["示波器帮助"] = "Oscilloscope Help",
        ["示波器设定"] = "Oscilloscope Settings",
        ["刷新参数"] = "Refresh Parameters",
        ["退出确认"] = "Exit Confirmation",
        ["是否确定关闭软件？"] = "Are you sure you want to exit the application?",
        ["确认关闭软件吗？当前工程会按现有自动保存流程处理。"] = "Are you sure you want to exit? The current project will be handled by the existing auto-save process.",
        ["下载进行中，暂不允许关闭窗口。"] = "Downloading is in progress. The window cannot be closed yet.",
        ["新建工程失败"] = "Create Project Failed",
        ["选择的配方文件不存在，请重新选择。"] = "The selected recipe file does not exist. Select it again.",
        ["选中的工程设备不存在，请重新选择。"] = "The selected project device does not exist. Select it again.",
        ["暂无可导出的拷贝结果。"] = "There are no copy results to export.",
        ["暂无可导出的下载结果。"] = "There are no download results to export.",
        ["正在执行多机配方下载，请等待当前任务完成。"] = "Multi-device recipe download is in progress. Wait for the current task to finish.",
        ["自定义地址只支持 Modbus RTU 参数轮询示波器。"] = "Custom addresses are supported only by the Modbus RTU parameter-polling oscilloscope.",
        ["自定义通道地址请输入 0x0001 到 0xFFFF 范围内的十六进制值。"] = "Enter a hexadecimal custom channel address from 0x0001 to 0xFFFF.",
        ["最近工程不存在"] = "Recent Project Not Found",
        ["每台驱动器最多支持 {0} 条曲线。"] = "Each drive supports up to {0} curves.",
        ["示波器最多支持 {0} 条曲线。"] = "The oscilloscope supports up to {0} curves.",
        ["保存变频工程"] = "Save Inverter Project",
        ["打开变频工程"] = "Open Inverter Project",
        ["变频工程 (*.ivp)|*.ivp|所有文件 (*.*)|*.*"] = "Inverter Project (*.ivp)|*.ivp|All Files (*.*)|*.*",
        ["变频工程 (*.ivp)"] = "Inverter Project (*.ivp)",
        ["所有文件 (*.*)"] = "All Files (*.*)",
        ["所有文件"] = "All Files",
        ["保存曲线采集数据"] = "Save Curve Acquisition Data",
        ["载入曲线采集数据"] = "Load Curve Acquisition Data",
        ["曲线采集文件"] = "Curve Acquisition File",
        ["JSON 文件"] = "JSON File",
        ["曲线采集文件|*.ivw"] = "Curve Acquisition File|*.ivw",
        ["曲线采集文件|*.ivw|JSON 文件|*.json|所有文件|*.*"] = "Curve Acquisition File|*.ivw|JSON File|*.json|All Files|*.*",
        ["保存示波器曲线数据"] = "Save Oscilloscope Curve Data",
        ["载入示波器曲线数据"] = "Load Oscilloscope Curve Data",
        ["示波器曲线文件"] = "Oscilloscope Curve File",
        ["示波器曲线文件|*.ivw"] = "Oscilloscope Curve File|*.ivw",
        ["示波器曲线文件|*.ivw|JSON 文件|*.json|所有文件|*.*"] = "Oscilloscope Curve File|*.ivw|JSON File|*.json|All Files|*.*",
        ["导出比较结果"] = "Export Comparison Results",
        ["导出拷贝结果"] = "Export Copy Results",
        ["导出下载结果"] = "Export Download Results",
        ["选择功能码文件"] = "Select Function Code File",
        ["选择配方文件"] = "Select Recipe File",
        ["打开多机配方文件"] = "Open Multi-device Recipe File",
        ["导出多机配方"] = "Export Multi-device Recipe",
        ["多机配方导出"] = "Multi-device Recipe Export",
        ["多机配方下载"] = "Multi-device Recipe Download",
        ["Excel 文件 (*.xlsx)|*.xlsx"] = "Excel File (*.xlsx)|*.xlsx",
        ["Excel 文件 (*.xlsx)"] = "Excel File (*.xlsx)",
        ["CSV 文件 (*.csv)"] = "CSV File (*.csv)",
        ["文本文件 (*.txt)"] = "Text File (*.txt)",
        ["CSV 文件 (*.csv)|*.csv|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*"] = "CSV File (*.csv)|*.csv|Text File (*.txt)|*.txt|All Files (*.*)|*.*",
        ["全部系列"] = "All Series",
        ["全部串口"] = "All Serial Ports",
        ["DEBUG 在线识别：等待通讯尝试结果..."] = "DEBUG Online identification: waiting for communication attempts...",
        ["当前没有可用的参数目录，暂时无法添加离线设备。"] = "No parameter catalog is available, so an offline device cannot be added.",
        ["请先在在线搜索页选择目标系列。"] = "Select a target series on the online discovery page first.",
        ["请选择在线搜索的通信协议。"] = "Select a communication protocol for online discovery.",
        ["当前在线搜索暂不支持 EtherCAT。"] = "Online discovery does not currently support EtherCAT.",
        ["当前没有可用于在线搜索的串口。"] = "No serial port is available for online discovery.",
        ["在线搜索站号必须是大于 0 的整数。"] = "The station address for online discovery must be an integer greater than 0.",
        ["请至少勾选一台需要添加的设备。"] = "Select at least one device to add.",
        ["待添加列表已清空。"] = "The pending device list has been cleared.",
        ["工程名称不能为空。"] = "The project name cannot be empty.",
        ["工程名称不能包含文件名非法字符。"] = "The project name contains invalid file-name characters.",
        ["工程路径不能为空。"] = "The project path cannot be empty.",
        ["工程路径包含非法字符。"] = "The project path contains invalid characters.",
        ["工程已存在"] = "Project Already Exists",
        ["所选目录中已存在同名工程。是否覆盖原工程？取消后请修改工程名称或保存路径。"] = "A project with the same name already exists in the selected folder. Replace it? Select Cancel and change the project name or save location.",
        ["所选目录中已存在同名工程。是否覆盖原工程？\\n\\n选择“取消”后请修改工程名称或保存路径。"] = "A project with the same name already exists in the selected folder. Replace it?\\n\\nSelect Cancel and change the project name or save location.",
        ["工程名称已存在，请修改工程名称或保存路径。"] = "A project with the same name already exists. Change the project name or save location.",
        ["请先选择有效的系列、功率段和固件版本。"] = "Select a valid series, power range, and firmware version first.",
        ["设备名称不能为空。"] = "The device name cannot be empty.",
        ["站号必须是大于 0 的整数。"] = "The station address must be an integer greater than 0.",
        ["请选择通信协议。"] = "Select a communication protocol.",
        ["端口或适配器不能为空。"] = "The port or adapter cannot be empty.",
        ["在线识别：等待读取设备身份..."] = "Online identification: waiting to read device identity...",
        ["在线识别："] = "Online identification:",
        ["没有可加入的设备"] = "No device is available to add.",
        ["未分组参数"] = "Ungrouped Parameters",
        ["参数"] = "Parameter",
        ["值"] = "Value",
        ["仅右侧存在"] = "Right Side Only",
        ["仅左侧存在"] = "Left Side Only",
        ["功能组"] = "Function Group",
        ["功能码名称/来源1"] = "Function Code Name / Source 1",
        ["功能码名称/来源2"] = "Function Code Name / Source 2",
        ["当前值/来源1"] = "Current Value / Source 1",
        ["当前值/来源2"] = "Current Value / Source 2",
        ["注释/来源1"] = "Note / Source 1",
        ["注释/来源2"] = "Note / Source 2",
        ["是否不同"] = "Different",
        ["是"] = "Yes",
        ["否"] = "No",
        ["功能码名称/设备1"] = "Function Code Name / Device 1",
        ["功能码名称/设备2"] = "Function Code Name / Device 2",
        ["功能码名称/文件1"] = "Function Code Name / File 1",
        ["功能码名称/文件2"] = "Function Code Name / File 2",
        ["当前值/设备1"] = "Current Value / Device 1",
        ["当前值/设备2"] = "Current Value / Device 2",
        ["当前值/文件1"] = "Current Value / File 1",
        ["当前值/文件2"] = "Current Value / File 2",
        ["注释/设备1"] = "Note / Device 1",
        ["注释/设备2"] = "Note / Device 2",
        ["注释/文件1"] = "Note / File 1",
        ["注释/文件2"] = "Note / File 2",
        ["无差异、无可拷贝值或目标参数不可写"] = "No differences, no copyable values, or the target parameter is not writable.",
        ["未开始"] = "Not Started",
        ["请至少勾选一条可拷贝的功能码。"] = "Select at least one copyable function code.",
        ["当前勾选项没有可写入的功能码。"] = "The selected items contain no writable function codes.",
        ["正在拷贝 0%"] = "Copying 0%",
        ["正在执行参数拷贝..."] = "Copying parameters...",
        ["拷贝完成"] = "Copy Completed",
        ["参数拷贝至少需要连接 2 台在线设备。"] = "Parameter copy requires at least two connected online devices.",
        ["请先选择源设备。"] = "Select a source device first.",
        ["请先选择目标设备。"] = "Select a target device first.",
        ["源设备和目标设备不能相同。"] = "The source and target devices cannot be the same.",
        ["源设备当前不在线，不能作为拷贝来源。"] = "The source device is offline and cannot be used as the copy source.",
        ["目标设备当前不在线，不能执行拷贝。"] = "The target device is offline and cannot receive copied parameters.",
        ["目标设备与源设备型号不一致，不能执行拷贝。"] = "The target and source device models do not match, so parameters cannot be copied.",
        ["请先选择源参数组和目标参数组。"] = "Select the source and target parameter groups first.",
        ["同一台设备请选择不同的源参数组和目标参数组。"] = "For the same device, select different source and target parameter groups.",
        ["未读取"] = "Not Read",
        ["源设备当前值未读取"] = "The current value was not read from the source device.",
        ["目标设备无对应功能码"] = "The target device has no matching function code.",
        ["目标功能码只读"] = "The target function code is read-only.",
        ["写入成功"] = "Write Successful",
        ["请勾选需要拷贝的功能码。"] = "Select the function codes to copy.",
        ["已勾选可拷贝功能码。"] = "Copyable function codes are selected.",
        ["未分组"] = "Ungrouped",
        ["设备名：-"] = "Device Name: -",
        ["等待匹配"] = "Waiting for Match",
        ["设备离线"] = "Device Offline",
        ["请选择配方文件或工程设备，然后点击读取。"] = "Select a recipe file or project device, then click Read.",
        ["读取源数据后会自动匹配相同在线设备。"] = "Matching online devices will be selected automatically after the source data is read.",
        ["无返回结果"] = "No Result Returned",
        ["下载完成"] = "Download Completed",
        ["下载完成（已跳过不可写参数）"] = "Download Completed (Unwritable Parameters Skipped)",
        ["隐藏不可写参数"] = "Hide Unwritable Parameters",
        ["隐藏相同不需写参数"] = "Hide Matching Parameters",
        ["隐藏导入成功参数"] = "Hide Successfully Imported Parameters",
        ["下载状态未知"] = "Download Status Unknown",
        ["下载失败"] = "Download Failed",
        ["部分成功（含未确认）"] = "Partially Successful (Includes Unconfirmed Writes)",
        ["部分成功"] = "Partially Successful",
        ["写入失败：无返回结果"] = "Write failed: no result was returned.",
        ["写入未确认"] = "Write Unconfirmed",
        ["写入状态未知"] = "Write Status Unknown",
        ["只读参数"] = "Read-only Parameter",
        ["小于最小值"] = "Below Minimum",
        ["大于最大值"] = "Above Maximum",
        ["设备名称不能包含空格。"] = "The device name cannot contain spaces.",
        ["设备名称只允许中文、字母、数字、下划线和连字符，不能包含其它符号。"] = "The device name may contain Chinese characters, letters, digits, underscores, and hyphens only.",
        ["工程中已存在同名设备，请使用其它名称。"] = "A device with the same name already exists in the project. Use another name.",
        ["等待下载"] = "Waiting",
        ["下载已取消。"] = "Download canceled.",
        ["前置设备下载失败，未执行。"] = "Not executed because a preceding device failed.",
        ["请选择上方配方"] = "Select a recipe above",
        ["型号或固件版本不一致"] = "Model or firmware mismatch",
        ["可在线下载"] = "Ready for online download",
        ["可离线更新"] = "Ready for offline update",
        ["配方中没有可下载的有效参数。"] = "The recipe contains no valid parameters to download.",
        ["请先打开多机配方导出的文件。"] = "Open a multi-device recipe export file first.",
        ["多机配方下载已取消。"] = "Multi-device recipe download was canceled.",
        ["未识别"] = "Unidentified",
        ["未选择配方"] = "No recipe selected",
        ["在线下载"] = "Online download",
        ["离线更新"] = "Offline update",
        ["完成"] = "Completed",
        ["失败"] = "Failed",
        ["无读写名"] = "No Name",
        ["未命名设备"] = "Unnamed Device",
        ["未识别型号"] = "Unrecognized Model",
        ["未找到本地烧录工具 FM_Update.exe。"] = "Local update tool FM_Update.exe was not found.",
        ["打开本地烧录工具失败。"] = "Failed to open the local update tool.",
        ["请先选择一台设备。"] = "Select a device first.",
        ["当前设备没有厂家隐藏参数。"] = "The current device has no hidden manufacturer parameters.",
        ["当前没有可比较的同型号在线目标设备。"] = "There are no matching online target devices of the same model to compare.",
        ["源参数与所选目标驱动器参数一致，没有需要下载的差异参数。"] = "The source parameters match the selected target drive parameters; there are no differences to download.",
        ["请先选择工程设备。"] = "Select a project device first.",
        ["当前工程设备尚未保存参数，请先读取参数并保存工程。"] = "The selected project device has no saved parameters. Read the parameters and save the project first.",
        ["参数写入失败"] = "Parameter Write Failed",
        ["调谐流程异常结束。"] = "The tuning process ended unexpectedly.",
        ["调谐成功"] = "Tuning Succeeded",
        ["调谐失败"] = "Tuning Failed",
        ["正在检查当前故障..."] = "Checking current faults...",
        ["正在调谐，请等待驱动器停机..."] = "Tuning in progress. Waiting for the drive to stop...",
        ["调谐完成，当前页面参数已刷新。"] = "Tuning completed; the parameters on the current page have been refreshed.",
        ["调谐命令已下发，但驱动器未进入调谐运行。"] = "The tuning command was sent, but the drive did not enter tuning operation.",
        ["调谐超时，驱动器长时间未结束调谐。"] = "Tuning timed out; the drive did not finish tuning for a long time.",
        ["已终止调谐，已下发自由停机命令。"] = "Tuning stopped; a coast-stop command was sent.",
        ["P8-02 写入成功后驱动器会恢复默认参数，读回值和本次写入值不一致属于正常现象。软件将重新读取全部参数，并同步刷新功能码页和参数向导显示。"] = "After P8-02 is written, the drive restores its default parameters, so a mismatch between the read-back value and the written value is expected. The software will re-read all parameters and refresh the function-code page and the parameter wizard.",
        ["恢复出厂后重新读取参数超时，请等待驱动器重新启动后再刷新当前组。"] = "Re-reading parameters after factory reset timed out. Wait for the drive to restart, then refresh the current group.",
        ["等待运行。"] = "Waiting to run.",
        ["准备开始学习"] = "Preparing to start learning",
        ["学习进行中..."] = "Learning in progress...",
        ["学习完成，已刷新学习结果。"] = "Learning completed; results have been refreshed.",
        ["学习结束，已刷新当前参数。"] = "Learning finished; current parameters have been refreshed.",
        ["刷新自学习参数失败"] = "Failed to refresh self-learning parameters",
        ["已下发终止调谐，自学习流程将停止。"] = "A stop-tuning command was sent; the self-learning process will stop.",
        ["终止中，等待驱动器退出自学习。"] = "Stopping: waiting for the drive to exit self-learning.",
        ["终止命令已下发，正在等待驱动器停止。"] = "The stop command was sent; waiting for the drive to stop.",
        ["自学习已终止，驱动器已停机。"] = "Self-learning was stopped and the drive has stopped.",
        ["终止确认超时：驱动器仍未停止。"] = "Stop confirmation timed out: the drive has not stopped.",
        ["已读取自学习相关参数。"] = "Self-learning parameters have been read.",
        ["读取自学习相关参数失败"] = "Failed to read self-learning parameters",
        ["自学习完成，已减速停机。"] = "Self-learning completed; deceleration stop finished.",
        ["正转运行已下发，但驱动器未进入自学习状态。"] = "A forward-run command was sent, but the drive did not enter self-learning.",
        ["自学习超时，驱动器长时间未结束。"] = "Self-learning timed out; the drive did not finish for a long time.",
        ["未启动"] = "Not Started",
        ["自学习中"] = "Self-learning",
        ["自学习完成"] = "Self-learning Completed",
        ["自学习失败"] = "Self-learning Failed",
        ["减速停机中"] = "Deceleration Stopping",
        ["正转运行中"] = "Forward Running",
        ["示波器采集已停止，正在完成设备收尾..."] = "Oscilloscope acquisition stopped; finishing device cleanup...",
        ["示波器采样已停止。"] = "Oscilloscope sampling stopped.",
        ["操作提示"] = "Operation Notice",
        ["示波器或曲线采集打开时，状态参数监控不能同时开启，请先关闭相关页面。"] = "Status parameter monitoring cannot be opened while the oscilloscope or curve acquisition is open. Close the related page first.",
        ["状态参数监控打开时，示波器不能同时开启，请先关闭状态参数。"] = "The oscilloscope cannot be opened while status parameter monitoring is open. Close status parameter monitoring first.",
        ["状态参数监控打开时，曲线采集不能同时开启，请先关闭状态参数。"] = "Curve acquisition cannot be opened while status parameter monitoring is open. Close status parameter monitoring first.",
        ["清空记录确认"] = "Confirm Clear History",
        ["是否确认清空全部最近工程记录？\n\n清空后不会删除工程文件，只删除最近打开记录。"] = "Clear all recent project records?\n\nThis only removes the recent-open list and does not delete project files.",
        ["当前设备："] = "Current Device: ",
    };

    /// <summary>
    /// Fallback for English text that carries runtime values, scanned in declaration order after
    /// the dictionary misses; Translate stops at the first pattern whose IsMatch succeeds. Every
    /// pattern is anchored with ^ and $, so a match covers the whole string. For example, "比较完成：共
    /// 12 条，不同 3 条" yields "Comparison completed: 12 items, 3 differences." Broad shapes such as
    /// "(?&lt;operation&gt;.+)失败：(?&lt;error&gt;.+)" match any text with that ending. A more
    /// specific pattern therefore has to sit above every broader one that would also match it, or
    /// the scan never reaches it.
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] DynamicEnglishPatterns =
    [
        CreatePattern("^(?<message>.+)；(?<operation>.+)后自动保存工程失败：(?<error>.+)$", "${message}; failed to save the project automatically after ${operation}: ${error}"),
        CreatePattern("^(?<operation>.+)后自动保存工程失败：(?<error>.+)$", "Failed to save the project automatically after ${operation}: ${error}"),
        CreatePattern("^(?<name>.+) 写入成功。$", "${name} was written successfully."),
        CreatePattern("^(?<name>.+) 写入失败[：:](?<error>.+)$", "Failed to write ${name}: ${error}"),
        CreatePattern("^(?<code>.+) 下载成功$", "Downloaded ${code} successfully."),
        CreatePattern("^(?<code>.+) 下载失败: (?<error>.+)$", "Failed to download ${code}: ${error}"),
        CreatePattern("^(?<device>.+) 当前离线，不能执行 (?<action>.+)。$", "${device} is offline and cannot perform ${action}."),
        CreatePattern("^(?<device>.+) 当前离线，刷新失败。$", "${device} is offline. Refresh failed."),
        CreatePattern("^(?<device>.+) 当前为离线模式，未刷新参数。$", "${device} is offline; parameters were not refreshed."),
        CreatePattern("^(?<device>.+) 调谐超时。$", "${device} tuning timed out."),
        CreatePattern("^(?<device>.+) 调谐完成。$", "${device} tuning completed."),
        CreatePattern("^(?<device>.+) 未进入调谐运行。$", "${device} did not enter tuning operation."),
        CreatePattern("^(?<device>.+) 未进入自学习运行。$", "${device} did not enter self-learning operation."),
        CreatePattern("^(?<device>.+) 已终止调谐。$", "Tuning was stopped for ${device}."),
        CreatePattern("^(?<device>.+) 正在等待进入调谐运行\\.\\.\\.$", "Waiting for ${device} to enter tuning operation..."),
        CreatePattern("^(?<device>.+) 正在调谐\\.\\.\\.$", "${device} is tuning..."),
        CreatePattern("^(?<device>.+) 正在读取参数，请稍候。?$", "Reading parameters from ${device}. Please wait."),
        CreatePattern("^(?<device>.+) 正在读取参数向导参数\\.\\.\\.$", "Reading parameter wizard values from ${device}..."),
        CreatePattern("^正在读取 (?<device>.+) 的厂家参数$", "Reading manufacturer parameters from ${device}"),
        CreatePattern("^正在读取 (?<device>.+) 的 (?<group>.+) 组参数$", "Reading ${group} parameters from ${device}"),
        CreatePattern("^厂家参数读取失败：(?<error>.+)$", "Failed to read manufacturer parameters: ${error}"),
        CreatePattern("^(?<device>.+) 正在刷新当前页面参数\\.\\.\\.$", "Refreshing current-page parameters from ${device}..."),
        CreatePattern("^(?<device>.+) 正在下发调谐命令\\.\\.\\.$", "Sending the tuning command to ${device}..."),
        CreatePattern("^(?<device>.+) 自学习超时。$", "${device} self-learning timed out."),
        CreatePattern("^(?<device>.+) 自学习完成。$", "${device} self-learning completed."),
        CreatePattern("^(?<name>.+) 功能待接入$", "${name} is not implemented yet."),
        CreatePattern("^比较完成：共 (?<total>\\d+) 条，不同 (?<different>\\d+) 条$", "Comparison completed: ${total} items, ${different} differences."),
        CreatePattern("^参数 (?<code>.+) 缺少定义，无法写入$", "Parameter ${code} has no definition and cannot be written."),
        CreatePattern("^开始调谐前存在报警：(?<fault>.+)$", "An alarm is active before tuning: ${fault}"),
        CreatePattern("^启动前存在报警：(?<fault>.+)$", "An alarm is active before startup: ${fault}"),
        CreatePattern("^启动主驱动器：(?<device>.+)，默认页面：(?<page>.+)$", "Starting main drive: ${device}; default page: ${page}"),
        CreatePattern("^启动主驱动器：(?<device>.+)$", "Starting main drive: ${device}"),
        CreatePattern("^另存工程前正在刷新 (?<count>\\d+) 台在线驱动器参数\\.\\.\\.$", "Refreshing parameters for ${count} online drives before Save As..."),
        CreatePattern("^正在按工程通讯配置尝试连接 (?<count>\\d+) 台设备\\.\\.\\.$", "Connecting to ${count} devices using the project communication settings..."),
        CreatePattern("^未注册页面: (?<page>.+)$", "Page not registered: ${page}"),
        CreatePattern("^系列 (?<series>.+) 当前没有可用的参数目录。$", "No parameter catalog is available for series ${series}."),
        CreatePattern("^已打开工程：(?<project>.+)$", "Project opened: ${project}"),
        CreatePattern("^已导出 (?<count>\\d+) 条比较结果$", "Exported ${count} comparison results."),
        CreatePattern("^已导出 (?<devices>\\d+) 台驱动器，(?<rows>\\d+) 条功能码。$", "Exported ${devices} drives and ${rows} function codes."),
        CreatePattern("^已加载 (?<devices>\\d+) 台驱动器，当前导出方式为“(?<mode>.+)”。$", "Loaded ${devices} drives. Current export mode: ${mode}."),
        CreatePattern("^已选驱动器：(?<count>\\d+)$", "Selected Drives: ${count}"),
        CreatePattern("^导出方式：(?<mode>.+)$", "Export Mode: ${mode}"),
        CreatePattern("^预计参数：(?<count>\\d+)$", "Estimated Parameters: ${count}"),
        CreatePattern("^通讯端点：(?<endpoint>.+)$", "Communication Endpoint: ${endpoint}"),
        CreatePattern("^从站号/IP：(?<address>.+)$", "Station Address/IP: ${address}"),
        CreatePattern("^站号 (?<station>\\d+)$", "Station ${station}"),
        CreatePattern("^已导入 (?<count>\\d+) 条参数，正在写入驱动器\\.\\.\\.$", "Imported ${count} parameters. Writing them to the drive..."),
        CreatePattern("^在线下载无需更新：(?<count>\\d+) 条参数与驱动器当前值一致。$", "No online update is required: ${count} parameters already match the current drive values."),
        CreatePattern("^离线更新无需更新：(?<count>\\d+) 条参数与驱动器当前值一致。$", "No offline update is required: ${count} parameters already match the current project values."),
        CreatePattern("^在线下载成功：写入 (?<written>\\d+) 条，跳过 (?<skipped>\\d+) 条相同参数。$", "Online download succeeded: wrote ${written} parameters and skipped ${skipped} unchanged parameters."),
        CreatePattern("^离线更新成功：写入 (?<written>\\d+) 条，跳过 (?<skipped>\\d+) 条相同参数。$", "Offline update succeeded: wrote ${written} parameters and skipped ${skipped} unchanged parameters."),
        CreatePattern("^已断开 (?<device>.+)$", "Disconnected ${device}."),
        CreatePattern("^已放弃 (?<device>.+) 的未写入修改$", "Discarded unwritten changes for ${device}."),
        CreatePattern("^已恢复上次工程：(?<project>.+)$", "Previous project restored: ${project}"),
        CreatePattern("^已加入待添加列表：(?<device>.+)$", "Added to the pending list: ${device}"),
        CreatePattern("^已将 (?<oldName>.+) 重命名为 (?<newName>.+)$", "Renamed ${oldName} to ${newName}."),
        CreatePattern("^已清除 (?<device>.+) 的修改记录$", "Cleared modification records for ${device}."),
        CreatePattern("^已刷新 (?<count>\\d+) 台在线驱动器参数，正在保存工程\\.\\.\\.$", "Refreshed ${count} online drives. Saving the project..."),
        CreatePattern("^已刷新 (?<device>.+) 的参数$", "Refreshed parameters for ${device}."),
        CreatePattern("^已提交 (?<count>\\d+) 条参数到打印队列$", "Submitted ${count} parameters to the print queue."),
        CreatePattern("^已新建工程：(?<project>.+)$", "Project created: ${project}"),
        CreatePattern("^已保存工程：(?<project>.+)$", "Project saved: ${project}"),
        CreatePattern("^已刷新在线驱动器参数并保存工程：(?<project>.+)$", "Online drive parameters refreshed and project saved: ${project}"),
        CreatePattern("^正在下发(?<action>.+)命令\\.\\.\\.$", "Sending the ${action} command..."),
        CreatePattern("^正在写入 (?<name>.+)\\.\\.\\.$", "Writing ${name}..."),
        CreatePattern("^正在执行 (?<action>.+)\\.\\.\\.$", "Executing ${action}..."),
        CreatePattern("^保存工程失败：(?<error>.+)$", "Failed to save the project: ${error}"),
        CreatePattern("^比较失败：(?<error>.+)$", "Comparison failed: ${error}"),
        CreatePattern("^打开工程失败：(?<error>.+)$", "Failed to open the project: ${error}"),
        CreatePattern("^打开最近工程失败：(?<error>.+)$", "Failed to open the recent project: ${error}"),
        CreatePattern("^导出失败：(?<error>.+)$", "Export failed: ${error}"),
        CreatePattern("^调谐失败：(?<error>.+)$", "Tuning failed: ${error}"),
        CreatePattern("^故障复位失败：(?<error>.+)$", "Fault reset failed: ${error}"),
        CreatePattern("^关闭工程失败：(?<error>.+)$", "Failed to close the project: ${error}"),
        CreatePattern("^恢复上次工程失败：(?<error>.+)$", "Failed to restore the previous project: ${error}"),
        CreatePattern("^刷新参数失败[：:](?<error>.+)$", "Failed to refresh parameters: ${error}"),
        CreatePattern("^刷新参数向导失败：(?<error>.+)$", "Failed to refresh the parameter wizard: ${error}"),
        CreatePattern("^刷新当前页面参数失败：(?<error>.+)$", "Failed to refresh the current page: ${error}"),
        CreatePattern("^写入参数失败: (?<error>.+)$", "Failed to write parameters: ${error}"),
        CreatePattern("^新建工程失败：(?<error>.+)$", "Failed to create the project: ${error}"),
        CreatePattern("^在线搜索失败：(?<error>.+)$", "Online discovery failed: ${error}"),
        CreatePattern("^终止调谐失败：(?<error>.+)$", "Failed to stop tuning: ${error}"),
        CreatePattern("^自学习失败：(?<error>.+)$", "Self-learning failed: ${error}"),
        CreatePattern("^自学习因报警结束：(?<fault>.+)$", "Self-learning ended because of an alarm: ${fault}"),
        CreatePattern("^断开 (?<device>.+) (?:通讯)?失败：(?<error>.+)$", "Failed to disconnect ${device}: ${error}"),
        CreatePattern("^连接 (?<device>.+) 失败：(?<error>.+)$", "Failed to connect ${device}: ${error}"),
        CreatePattern("^刷新 (?<device>.+) 参数失败：(?<error>.+)$", "Failed to refresh parameters for ${device}: ${error}"),
        CreatePattern("^关注功能码保存失败：(?<error>.+)$", "Failed to save watched function codes: ${error}"),
        CreatePattern("^常修改功能码保存失败：(?<error>.+)$", "Failed to save frequently modified function codes: ${error}"),
        CreatePattern("^修改记录保存失败：(?<error>.+)$", "Failed to save modification records: ${error}"),
        CreatePattern("^清除修改记录失败：(?<error>.+)$", "Failed to clear modification records: ${error}"),
        CreatePattern("^最近工程不存在：(?<project>.+)$", "Recent project does not exist: ${project}"),
        CreatePattern("^参数界面对比功能接口待接入。\\r?\\n目标设备：(?<device>.+)$", "The parameter-page comparison interface is not implemented yet. Target device: ${device}"),
        CreatePattern("^读取配方文件失败：(?<error>.+)$", "Failed to read the recipe file: ${error}"),
        CreatePattern("^读取源数据失败：(?<error>.+)$", "Failed to read source data: ${error}"),
        CreatePattern("^读取目标设备参数失败：(?<error>.+)$", "Failed to read target-device parameters: ${error}"),
        CreatePattern("^曲线数据载入失败：(?<error>.+)$", "Failed to load curve data: ${error}"),
        CreatePattern("^曲线数据保存失败：(?<error>.+)$", "Failed to save curve data: ${error}"),
        CreatePattern("^曲线采集最多支持 (?<count>\\d+) 条曲线。$", "Curve acquisition supports up to ${count} curves."),
        CreatePattern("^示波器最多支持 (?<count>\\d+) 条曲线。$", "The oscilloscope supports up to ${count} curves."),
        CreatePattern("^每台驱动器最多支持 (?<count>\\d+) 条曲线。$", "Each drive supports up to ${count} curves."),
        CreatePattern("^时间范围必须在 (?<minimum>[\\d.]+)–(?<maximum>[\\d.]+) s 之间。$", "The time range must be between ${minimum} and ${maximum} s."),
        CreatePattern("^示波器采样频率范围为 (?<minimum>[\\d.]+)~(?<maximum>[\\d.]+)Hz。$", "The oscilloscope sampling frequency range is ${minimum}–${maximum} Hz."),
        CreatePattern("^已移除 (?<device>.+)$", "Removed ${device}."),
        CreatePattern("^未搜索到可识别的设备（当前搜索站号 (?<station>\\d+)）。$", "No identifiable device was found at station address ${station}."),
        CreatePattern("^设备名称 (?<device>.+) 已存在，请更换后再添加。$", "Device name ${device} already exists. Use another name before adding it."),
        CreatePattern("^已存在未配置串口且站号为 (?<station>\\d+) 的设备，请更换站号后再添加。$", "A device with no configured serial port already uses station address ${station}. Change the station address before adding it."),
        CreatePattern("^串口 (?<port>.+) 已被其它设备占用，请选择未使用的串口后再添加。$", "Serial port ${port} is already used by another device. Select an unused serial port."),
        CreatePattern("^适配器 (?<adapter>.+) / 从站 (?<station>\\d+)$", "Adapter ${adapter} / Slave ${station}"),
        CreatePattern("^未配置串口 / 站号 (?<station>\\d+)$", "Serial Port Not Configured / Station ${station}"),
        CreatePattern("^(?<endpoint>.+) / 站号 (?<station>\\d+)$", "${endpoint} / Station ${station}"),
        CreatePattern("^(?<group>.+)组参数$", "${group} Parameters"),
        CreatePattern("^请先选择(?<source>.+)$", "Select ${source} first."),
        CreatePattern("^(?<source>.+)不存在$", "${source} does not exist."),
        CreatePattern("^正在拷贝 (?<percent>[\\d.]+%)$", "Copying ${percent}"),
        CreatePattern("^参数拷贝完成：成功 (?<success>\\d+) 条，失败 (?<failed>\\d+) 条。$", "Parameter copy completed: ${success} succeeded and ${failed} failed."),
        CreatePattern("^写入失败：(?<error>.+)$", "Write failed: ${error}"),
        CreatePattern("^源功能码 (?<total>\\d+) 条，差异 (?<different>\\d+) 条，已勾选 (?<selected>\\d+) 条。$", "Source function codes: ${total}; differences: ${different}; selected: ${selected}."),
        CreatePattern("^设备名：(?<device>.+)$", "Device Name: ${device}"),
        CreatePattern("^(?<summary>.+)  清理旧故障归档失败：(?<error>.+)$", "${summary}  Failed to clean up the old fault archive: ${error}"),
        CreatePattern("^(?<field>.+) 不能为空。$", "${field} cannot be empty."),
        CreatePattern("^(?<field>.+) 不允许输入负数。$", "${field} cannot be negative."),
        CreatePattern("^(?<field>.+) 输入格式无效，请输入十六进制整数。$", "${field} has an invalid format. Enter a hexadecimal integer."),
        CreatePattern("^(?<field>.+) 输入格式无效，请输入带符号整数，不能输入小数或其它符号。$", "${field} has an invalid format. Enter a signed integer without decimals or other symbols."),
        CreatePattern("^(?<field>.+) 输入格式无效，请输入有效整数。$", "${field} has an invalid format. Enter a valid integer."),
        CreatePattern("^(?<field>.+) 超出范围，最小值为 (?<minimum>.+)。$", "${field} is out of range. Minimum: ${minimum}."),
        CreatePattern("^(?<field>.+) 超出范围，最大值为 (?<maximum>.+)。$", "${field} is out of range. Maximum: ${maximum}."),
        CreatePattern("^(?<field>.+) 还未选择有效选项。$", "No valid option has been selected for ${field}."),
        CreatePattern("^(?<field>.+) 缺少参数定义，无法写入。$", "${field} has no parameter definition and cannot be written."),
        CreatePattern("^(?<field>.+) 写入失败。$", "Failed to write ${field}."),
        CreatePattern("^(?<action>.+)失败。$", "${action} failed."),
        CreatePattern("^(?<action>.+)已下发。$", "${action} was sent."),
        CreatePattern("^(?<action>.+)已下发：(?<details>.+)$", "${action} was sent: ${details}"),
        CreatePattern("^(?<parameter>.+) 写入成功$", "${parameter} was written successfully."),
        CreatePattern("^已刷新当前页面参数，共 (?<count>\\d+) 项。$", "Refreshed ${count} parameters on the current page."),
        CreatePattern("^当前已有报警，不能开始调谐：(?<fault>.+)$", "Tuning cannot start because an alarm is active: ${fault}"),
        CreatePattern("^调谐过程中出现报警：(?<fault>.+)$", "An alarm occurred during tuning: ${fault}"),
        CreatePattern("^(?<operation>.+)失败：(?<error>.+)$", "${operation} failed: ${error}"),
        CreatePattern("^(?<device>.+) 当前离线，不能写入 (?<field>.+)。$", "${device} is offline and ${field} cannot be written."),
        CreatePattern("^版本信息：(?<version>.+)$", "Version: ${version}"),
        CreatePattern("^生成日期：(?<date>.+)$", "Build Date: ${date}"),
        CreatePattern("^当前报警：(?<code>[^-]+)-(?<fault>.+)$", "Current Alarm: ${code}-${fault}"),
        CreatePattern("^当前设备 (?<device>.+) 暂无 U 组状态参数$", "Device ${device} has no Group U status parameters."),
        CreatePattern("^当前设备 (?<device>.+) 暂无可显示参数组$", "Device ${device} has no parameter groups to display."),
        CreatePattern("^当前所选固件未提供 (?<code>.+)，本参数不可用。$", "The selected firmware does not provide ${code}; this parameter is unavailable."),
        CreatePattern("^当前显示 (?<device>.+) 的 (?<group>.+) 组参数，待写 (?<count>\\d+) 项$", "Showing Group ${group} parameters for ${device}; ${count} pending writes."),
        CreatePattern("^当前显示 (?<device>.+) 的 (?<group>.+) 组参数。当前为离线模式，只操作本地参数，不读取设备参数，已修改 (?<count>\\d+) 项$", "Showing Group ${group} parameters for ${device}. Offline mode only changes local parameters and does not read the device; ${count} items modified."),
        CreatePattern("^当前显示 (?<device>.+) 的 U 组状态参数，共 (?<count>\\d+) 项$", "Showing Group U status parameters for ${device}; ${count} items."),
        CreatePattern("^频率 (?<frequency>[\\d.]+)Hz，采样点数 (?<count>\\d+)$", "Frequency: ${frequency} Hz; Samples: ${count}"),
        CreatePattern("^请输入范围内的值：(?<minimum>.+)~(?<maximum>.+)，即 (?<minimumHex>.+)~(?<maximumHex>.+)。$", "Enter a value from ${minimum} to ${maximum} (${minimumHex} to ${maximumHex})."),
        CreatePattern("^设备 (?<device>.+) 的通道数 (?<count>\\d+) 超过上限 (?<maximum>\\d+) 条。$", "Device ${device} has ${count} channels, exceeding the limit of ${maximum}."),
        CreatePattern("^通道 (?<channel>.+) 的显示范围无效。$", "The display range of channel ${channel} is invalid."),
        CreatePattern("^通道总数 (?<count>\\d+) 超过上限 (?<maximum>\\d+) 条。$", "The total channel count ${count} exceeds the limit of ${maximum}."),
        CreatePattern("^正在搜索设备：(?<endpoints>.+)，站号 (?<station>\\d+)，共 (?<count>\\d+) 组串口参数\\.\\.\\.$", "Searching for devices: ${endpoints}; station ${station}; ${count} serial-port configurations..."),
        CreatePattern("^终止调谐下发失败：(?<error>.+)$", "Failed to send the stop-tuning command: ${error}"),
        CreatePattern("^多台驱动器一起采样时，波特率必须一致，当前 (?<details>.+)。$", "All drives must use the same baud rate for concurrent sampling. Current settings: ${details}."),
        CreatePattern("^设备：(?<device>.+)（在线）$", "Device: ${device} (Online)"),
        CreatePattern("^设备：(?<device>.+)（离线）$", "Device: ${device} (Offline)"),
        CreatePattern("^通讯：(?<protocol>.+)$", "Communication: ${protocol}"),
        CreatePattern("^开始批量下载，共 (?<devices>\\d+) 台设备，(?<parameters>\\d+) 条参数。$", "Starting batch download for ${devices} devices and ${parameters} parameters."),
        CreatePattern("^批量下载异常终止：(?<error>.+)$", "Batch download stopped unexpectedly: ${error}"),
        CreatePattern("^(?<device>.+) 下载失败：(?<error>.+)$", "Download failed for ${device}: ${error}"),
        CreatePattern("^(?<device>.+) (?<status>.+)，成功 (?<success>\\d+) 条，跳过 (?<skipped>\\d+) 条，失败 (?<failed>\\d+) 条。$", "${device}: ${status}; ${success} succeeded, ${skipped} skipped, and ${failed} failed."),
        CreatePattern("^下载完成：成功 (?<success>\\d+) 台，部分成功 (?<partial>\\d+) 台，失败 (?<failed>\\d+) 台。$", "Download completed: ${success} succeeded, ${partial} partially succeeded, and ${failed} failed."),
        CreatePattern("^已读取 (?<source>.+)，共 (?<total>\\d+) 条参数，当前勾选 (?<selected>\\d+) 条。$", "Read ${source}: ${total} parameters, ${selected} selected."),
        CreatePattern("^配方文件 (?<file>.+)$", "Recipe File: ${file}"),
        CreatePattern("^正在读取功能码: (?<source>.+)$", "Reading function codes: ${source}"),
        CreatePattern("^工程设备 (?<device>.+)$", "Project Device: ${device}"),
        CreatePattern("^已匹配 (?<matched>\\d+) 台在线设备，当前勾选 (?<selected>\\d+) 台。$", "Matched ${matched} online devices; ${selected} selected."),
        CreatePattern("^参数 (?<code>.+) 为只读参数，已跳过下载。$", "Parameter ${code} is read-only and was skipped."),
        CreatePattern("^参数 (?<code>.+) 的值 (?<value>.+) 小于最小值 (?<minimum>.+)，已跳过下载。$", "Parameter ${code} value ${value} is below the minimum ${minimum} and was skipped."),
        CreatePattern("^参数 (?<code>.+) 的值 (?<value>.+) 大于最大值 (?<maximum>.+)，已跳过下载。$", "Parameter ${code} value ${value} is above the maximum ${maximum} and was skipped."),
        CreatePattern("^已跳过：(?<reason>.+)$", "Skipped: ${reason}"),
        CreatePattern("^写入状态未知：(?<error>.+)$", "Write status unknown: ${error}"),
        CreatePattern("^离线 / (?<endpoint>.+)$", "Offline / ${endpoint}"),
        CreatePattern("^请选择文件中的驱动器配方。$", "Select a drive recipe from the file first."),
        CreatePattern("^已选择配方：(?<recipe>.+)，共 (?<count>\\d+) 条参数。$", "Recipe selected: ${recipe}, ${count} parameters in total."),
        CreatePattern("^设备状态已刷新，请先选择文件中的驱动器配方。$", "Device status refreshed. Select a drive recipe from the file first."),
        CreatePattern("^设备状态已刷新，当前可下载 (?<matched>\\d+) 台，已勾选 (?<selected>\\d+) 台。$", "Device status refreshed: ${matched} device(s) available for download, ${selected} selected."),
        CreatePattern("^开始下载：配方 (?<recipe>.+)，目标设备 (?<count>\\d+) 台。$", "Download started: recipe ${recipe}, ${count} target device(s)."),
        CreatePattern("^下载已中断：在线成功 (?<online>\\d+) 台，离线成功 (?<offline>\\d+) 台，部分成功 (?<partial>\\d+) 台，失败 (?<failed>\\d+) 台。$", "Download interrupted: ${online} online succeeded, ${offline} offline succeeded, ${partial} partially succeeded, ${failed} failed."),
        CreatePattern("^下载完成：在线成功 (?<online>\\d+) 台，离线成功 (?<offline>\\d+) 台，部分成功 (?<partial>\\d+) 台，失败 (?<failed>\\d+) 台。$", "Download completed: ${online} online succeeded, ${offline} offline succeeded, ${partial} partially succeeded, ${failed} failed."),
        CreatePattern("^在线下载失败：(?<error>.+)$", "Online download failed: ${error}"),
        CreatePattern("^离线更新失败：(?<error>.+)$", "Offline update failed: ${error}"),
        CreatePattern("^(?<identity>.+)（(?<device>.+)）$", "${identity} (${device})"),
        CreatePattern("^正在读取目标设备参数: (?<device>.+)$", "Reading target device parameters: ${device}"),
        CreatePattern("^示波器采集中：(?<device>.+) / (?<source>.+)$", "Oscilloscope sampling: ${device} / ${source}"),
        CreatePattern("^采样策略：曲线采集，(?<channels>\\d+)通道，频率 (?<frequency>[^，]+)Hz，点数 (?<samples>[^，]+)，采样周期 (?<interval>.+)ms$", "Sampling policy: curve acquisition, ${channels} channel(s), frequency ${frequency} Hz, samples ${samples}, sample period ${interval} ms"),
        CreatePattern("^采样策略：示波器，(?<baud>\\d+)bps，(?<channels>\\d+)通道，频率 (?<frequency>[^，]+)Hz，点数 (?<samples>[^，]+)，采样档位 (?<slot>[^，]+)，采样周期 (?<interval>.+)ms$", "Sampling policy: oscilloscope, ${baud} bps, ${channels} channel(s), frequency ${frequency} Hz, samples ${samples}, sample level ${slot}, sample period ${interval} ms"),
        CreatePattern("^在线采样已停止：(?<error>.+)$", "Online sampling stopped: ${error}"),
        CreatePattern("^示波器停止指令执行异常：(?<error>.+)$", "Oscilloscope stop command error: ${error}"),
        CreatePattern("^示波器停止时采样线程已退出：(?<error>.+)$", "The oscilloscope sampling thread exited while stopping: ${error}"),
        CreatePattern("^当前已有报警，不能启动：(?<fault>.+)$", "An alarm is active, so the operation cannot start: ${fault}"),
        CreatePattern("^正转运行下发失败：(?<error>.+)$", "Failed to send the forward-run command: ${error}"),
        CreatePattern("^自学习过程中出现报警：(?<fault>.+)$", "An alarm occurred during self-learning: ${fault}"),
        CreatePattern("^减速停机下发失败：(?<error>.+)$", "Failed to send the deceleration-stop command: ${error}"),
    ];

    /// <summary>
    /// Read-only singleton built by the type's static initialisation, after EnglishTexts and
    /// DynamicEnglishPatterns, because static field initialisers run in textual order. Reading
    /// Instance for the first time guarantees the private constructor has run, and with it the
    /// settings-file read and the change of the process UI culture.
    /// </summary>
    public static UiLanguageService Instance { get; } = new();

    /// <summary>
    /// Runs once. The language must be loaded before the culture is applied, because ApplyUiCulture
    /// takes that value. No events are raised here, since nobody can have subscribed before the
    /// instance exists.
    /// </summary>
    private UiLanguageService()
    {
        // Resolves the stored choice from up to three files, falling back to Chinese. A value
        // found in one of the two fallback files is copied forward into the per-user file.
        _currentLanguage = ReadLanguageFromIni();
        // Applied immediately, so resource lookups and culture-sensitive UI code follow the stored
        // language from the first screen, not only after a later SetLanguage call.
        ApplyUiCulture(_currentLanguage);
    }

    /// <summary>
    /// Raised only by SetLanguage, four times per real change: once each for CurrentLanguage,
    /// CurrentLanguageCode, IsEnglish and LanguageVersion.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after the four PropertyChanged notifications, with EventArgs.Empty. Handlers
    /// therefore see every property already holding its new value.
    /// </summary>
    public event EventHandler? LanguageChanged;

    public UiLanguage CurrentLanguage => _currentLanguage;

    /// <summary>
    /// Selects the English lookup chain in Translate and the English sentence in
    /// TranslateRecipeDownloadResult; any other enum value takes the Chinese path.
    /// </summary>
    public bool IsEnglish => _currentLanguage == UiLanguage.English;

    /// <summary>
    /// Lookup code handed to the resource and XML providers: "en-US" in English, "zh-CHS"
    /// otherwise.
    /// </summary>
    public string CurrentLanguageCode => GetLanguageCode(_currentLanguage);

    /// <summary>
    /// Exposed so XAML can bind to it and re-evaluate translation converters whenever it changes,
    /// since it changes exactly once per real switch.
    /// </summary>
    public int LanguageVersion => _languageVersion;

    /// <summary>
    /// Entry point for visible text. It passes true, which reaches
    /// XmlLanguageTextProvider.TryTranslate as trackUntranslated on the last lookup step.
    /// </summary>
    public string Translate(string? sourceText)
    {
        return Translate(sourceText, true);
    }

    /// <summary>
    /// Same lookup chain as Translate, except that false goes to the XML provider's
    /// trackUntranslated argument. In this file that argument is the only difference between the
    /// two entry points.
    /// </summary>
    public string TranslateWithoutTracking(string? sourceText)
    {
        return Translate(sourceText, false);
    }

    /// <summary>
    /// Lookup chain for one string. Null, empty or all-whitespace input gives string.Empty, and
    /// other input is trimmed first, so "  主页 " is looked up as "主页" and in English mode returns
    /// "Home". The output itself is not trimmed: "总参数：" yields "Total Parameters: " with its
    /// trailing space, so callers can append a count directly. When nothing matches, the trimmed
    /// input is returned as it is, never null.
    /// </summary>
    private string Translate(string? sourceText, bool trackUntranslated)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            // Empty rather than null, so callers can bind or concatenate the result without a null
            // check.
            return string.Empty;
        }

        // Every later lookup, including the dictionary and the regex scan, uses this trimmed form,
        // which is why dictionary keys carry no leading or trailing spaces.
        var normalizedSourceText = sourceText.Trim();

        // First attempt, made for both languages. On success the provider's text for the current
        // code is returned unchanged. On failure the call can still report invariantResourceText,
        // which the next step uses as a substitute source.
        if (UiResxTextProvider.Instance.TryGetString(
            normalizedSourceText,
            CurrentLanguageCode,
            out var resourceTranslation,
            out var invariantResourceText))
        {
            return resourceTranslation;
        }

        // When the provider knew the text only in its invariant form, that form replaces the
        // caller's string for every later step. The dictionary, patterns and XML provider are then
        // keyed by the invariant text rather than by the original input.
        if (!string.IsNullOrWhiteSpace(invariantResourceText))
        {
            normalizedSourceText = invariantResourceText;
        }

        // Chinese branch: only the resource provider is consulted. The English dictionary, the
        // patterns and the XML provider are never reached, and the tracking flag has no effect
        // here.
        if (!IsEnglish)
        {
            // Retries with the three-argument overload, this time with the possibly substituted
            // source text.
            if (UiResxTextProvider.Instance.TryGetString(
                normalizedSourceText,
                CurrentLanguageCode,
                out var chineseResourceText))
            {
                return chineseResourceText;
            }

            // With no resource hit, the source text, which is already Chinese, is shown as it is.
            return normalizedSourceText;
        }

        // The English branch repeats the resource lookup with the substituted text before falling
        // back to the tables in this file. For the same key, resource entries therefore take
        // priority over EnglishTexts.
        if (UiResxTextProvider.Instance.TryGetString(
            normalizedSourceText,
            CurrentLanguageCode,
            out var englishResourceText))
        {
            return englishResourceText;
        }

        // Exact ordinal match on the normalised text; a hit skips the regex scan entirely.
        if (EnglishTexts.TryGetValue(normalizedSourceText, out var translatedText))
        {
            return translatedText;
        }

        // Linear scan in array order. On each dictionary miss every pattern before the matching
        // one is tested, so the cost grows with the list's length and with the position of the
        // match.
        foreach (var (pattern, replacement) in DynamicEnglishPatterns)
        {
            if (pattern.IsMatch(normalizedSourceText))
            {
                // IsMatch has already shown that the anchored pattern spans the whole string, so
                // Replace substitutes exactly once. Captured groups are copied verbatim, not
                // translated: "已断开 变频器1" becomes "Disconnected 变频器1.", and a device name written
                // in Chinese stays Chinese.
                return pattern.Replace(normalizedSourceText, replacement);
            }
        }

        // Last lookup, reached only in English mode after the resources, the dictionary and the
        // patterns all miss. It is the only call that receives trackUntranslated.
        if (XmlLanguageTextProvider.Instance.TryTranslate(
            normalizedSourceText,
            CurrentLanguageCode,
            out var xmlTranslation,
            trackUntranslated))
        {
            return xmlTranslation;
        }

        // Untranslated fallback: the user sees the trimmed Chinese text rather than an empty
        // string.
        return normalizedSourceText;
    }

    /// <summary>
    /// Builds a one-line summary of a recipe download from counters the caller has gathered. Both
    /// languages derive the same numbers: unwritable is read-only plus status plus command plus
    /// device-rejected, and invalid is missing-definition plus invalid-value. unchangedCount and
    /// failedWriteCount are reported as given. For example, total 10, success 6, unchanged 2,
    /// read-only 1, rejected 1 and no failures gives "completed" with 2 unwritable and 0 invalid.
    /// </summary>
    public string TranslateRecipeDownloadResult(
        string operationName,
        int totalCount,
        int successCount,
        int unchangedCount,
        int readOnlyCount,
        int statusParameterCount,
        int commandParameterCount,
        int missingDefinitionCount,
        int invalidValueCount,
        int deviceRejectedCount,
        int failedWriteCount)
    {
        // The Chinese text is assembled directly here rather than looked up, and operationName is
        // inserted untranslated.
        if (!IsEnglish)
        {
            // The result word depends only on whether any write failed and whether any succeeded.
            // No failures and no successes gives 无, no failures with successes gives 完成, failures
            // with no successes gives 失败, and both gives 部分成功.
            var resultText = failedWriteCount == 0
                ? successCount == 0 ? "无" : "完成"
                : successCount == 0 ? "失败" : "部分成功";
            // Device-rejected writes are counted with the definitional read-only, status and
            // command cases, not with failedWriteCount. They therefore never turn the result word
            // into a failure.
            var unwritableCount = readOnlyCount
                + statusParameterCount
                + commandParameterCount
                + deviceRejectedCount;
            // Missing definitions and unparsable values are grouped apart from unwritable ones and
            // also leave the result word unaffected.
            var invalidCount = missingDefinitionCount + invalidValueCount;

            // The counts are not checked against totalCount; the message shows whatever numbers
            // the caller passed.
            return $"{operationName}{resultText}：配方 {totalCount} 条，写入 {successCount} 条，值相同 {unchangedCount} 条，" +
                   $"不可写 {unwritableCount} 条（只读 {readOnlyCount}、监控 {statusParameterCount}、命令 {commandParameterCount}、设备拒绝 {deviceRejectedCount}），" +
                   $"无效 {invalidCount} 条（目标缺少 {missingDefinitionCount}、值无效 {invalidValueCount}），写入失败 {failedWriteCount} 条。";
        }

        // Same four-way choice as the Chinese branch, in English. With 0 failed and 0 written it
        // gives "nothing to write"; 0 failed and 3 written gives "completed"; 2 failed and 0
        // written gives "failed"; 2 failed and 3 written gives "partially completed".
        var status = failedWriteCount == 0
            ? successCount == 0 ? "nothing to write" : "completed"
            : successCount == 0 ? "failed" : "partially completed";
        // Same sum as the Chinese branch; the two branches must be kept in step so both languages
        // report identical figures.
        var unwritable = readOnlyCount
                         + statusParameterCount
                         + commandParameterCount
                         + deviceRejectedCount;
        var invalid = missingDefinitionCount + invalidValueCount;
        // Only the English branch translates the operation name, through the tracked Translate
        // path. A name with no entry anywhere appears in Chinese inside the English sentence.
        var operation = Translate(operationName);

        // The parenthesised breakdowns let a reader reconcile the unwritable and invalid totals
        // with their parts.
        return $"{operation} {status}: {totalCount} in recipe, {successCount} written, {unchangedCount} unchanged, " +
               $"{unwritable} unwritable (read-only {readOnlyCount}, status {statusParameterCount}, command {commandParameterCount}, device-rejected {deviceRejectedCount}), " +
               $"{invalid} invalid (missing {missingDefinitionCount}, invalid value {invalidValueCount}), {failedWriteCount} write failures.";
    }

    /// <summary>
    /// Translates the labels of a file dialog filter. Filters use the
    /// alternating "Label|pattern" format; preserving that structure is
    /// required for the dialog to parse the extension list.
    /// </summary>
    public string TranslateFileDialogFilter(string? sourceFilter)
    {
        // A null or whitespace filter returns string.Empty rather than null, matching Translate.
        if (string.IsNullOrWhiteSpace(sourceFilter))
        {
            return string.Empty;
        }

        // "Excel 文件 (*.xlsx)|*.xlsx" splits into two parts: the label at index 0 and the pattern
        // at index 1.
        var parts = sourceFilter.Trim().Split('|');
        // An odd number of parts cannot form label/pattern pairs. Such a filter, for example
        // "A|*.a|B", is returned trimmed but otherwise untranslated.
        if (parts.Length % 2 != 0)
        {
            return sourceFilter.Trim();
        }

        // Steps by two so that only labels at even indexes are translated; extension patterns at
        // odd indexes are left exactly as given.
        for (var index = 0; index < parts.Length; index += 2)
        {
            // Each label goes through the full chain, so "所有文件 (*.*)" becomes "All Files (*.*)"
            // from its own dictionary entry. Translate also trims the label, dropping any spaces
            // around it, and turns a blank label into an empty one.
            parts[index] = Translate(parts[index]);
        }

        // Rejoins the parts in their original order, giving "Excel File (*.xlsx)|*.xlsx" for the
        // example above.
        return string.Join('|', parts);
    }

    /// <summary>
    /// Pairs a regex with its replacement template. Compiled adds work when the static array is
    /// built but speeds each later match. CultureInvariant keeps matching independent of the thread
    /// culture, which ApplyUiCulture changes.
    /// </summary>
    private static (Regex Pattern, string Replacement) CreatePattern(string pattern, string replacement)
    {
        return (
            new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant),
            replacement);
    }

    /// <summary>
    /// Switches the language. Calling it with the current value returns early, so no culture
    /// change, file write, version bump or event happens.
    /// </summary>
    public void SetLanguage(UiLanguage language)
    {
        if (_currentLanguage == language)
        {
            return;
        }

        // State is updated before the culture, the file and the notifications, so any handler that
        // reads the service back sees the new language.
        _currentLanguage = language;
        // The culture is switched before the events fire, so handlers that reload resources get
        // the new culture.
        ApplyUiCulture(language);
        // Stores the choice; a write error is caught inside WriteLanguageToIni, so the in-memory
        // switch still completes and the events still fire.
        WriteLanguageToIni(language);
        // Incremented before the notifications, so LanguageVersion already carries the new value
        // when its change is announced.
        _languageVersion++;

        // Handlers run synchronously on the calling thread in this order. The property names come
        // from nameof, so renaming a property keeps them aligned.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguageCode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnglish)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageVersion)));
        // Raised last, after every property notification has gone out.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps the enum to a .NET culture: English to "en-US", every other value to "zh-CN". Only the
    /// UI culture is changed; CurrentCulture, which governs number and date formatting, keeps its
    /// value.
    /// </summary>
    private static void ApplyUiCulture(UiLanguage language)
    {
        // GetCultureInfo returns a cached, read-only culture object, so repeated switches create
        // no new instances.
        var culture = CultureInfo.GetCultureInfo(language == UiLanguage.English ? EnglishLanguageCode : "zh-CN");
        // Affects only the calling thread, normally the UI thread that constructs the singleton or
        // calls SetLanguage.
        CultureInfo.CurrentUICulture = culture;
        // Default for threads that have not set their own UI culture, so threads started later
        // follow the same language without touching this service.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Primary settings file under the per-user local application data folder. It is the first file
    /// read and the only file this class writes.
    /// </summary>
    private static string UserLanguageSettingsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PELTARO",
        "VFD DriveShop",
        "settings.ini");

    /// <summary>
    /// Second source, read only by ReadLanguageFromIni. A value found there is copied into the
    /// primary file, and this file is left unchanged.
    /// </summary>
    private static string LegacyUserLanguageSettingsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PELTARO",
        "DriveShop",
        "settings.ini");

    /// <summary>
    /// Third source, located under the application's base directory rather than the user profile,
    /// so every user of one installation shares it. This class only ever reads it.
    /// </summary>
    private static string LegacySetupIniFilePath => Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "config",
        "setup.ini");

    /// <summary>
    /// Returns the first language found in priority order: primary file, then
    /// LegacyUserLanguageSettingsFilePath, then LegacySetupIniFilePath, then Chinese. A file counts
    /// as found as soon as it has a language= line, even if the value is not recognised, so
    /// lower-priority files are not consulted after that.
    /// </summary>
    private static UiLanguage ReadLanguageFromIni()
    {
        // A hit in the primary file is returned without rewriting anything.
        if (TryReadLanguage(UserLanguageSettingsFilePath, out var language))
        {
            return language;
        }

        if (TryReadLanguage(LegacyUserLanguageSettingsFilePath, out language))
        {
            // Copies the value forward so the next start finds it in the primary file and stops at
            // the first lookup.
            WriteLanguageToIni(language);
            return language;
        }

        // Installed packages may already carry the product's language into
        // config/setup.ini. Import that one-way as first-run /migration data;
        // do not let the global startup folder become the operator's settings.
        if (TryReadLanguage(LegacySetupIniFilePath, out language))
        {
            // Same forward copy, so the shared file under the base directory is read only until
            // the user has a file of their own.
            WriteLanguageToIni(language);
            return language;
        }

        // None of the three files has a language line, or every read threw. Nothing is written in
        // this case, so the primary file is created only by SetLanguage or by a forwarded value.
        return UiLanguage.Chinese;
    }

    /// <summary>
    /// Parses one file. The out value is preset to Chinese and changes only for an English value,
    /// so every return path leaves a defined result.
    /// </summary>
    private static bool TryReadLanguage(string filePath, out UiLanguage language)
    {
        language = UiLanguage.Chinese;
        try
        {
            // A missing file is reported as not found, which moves the caller on to the next
            // source.
            if (!File.Exists(filePath))
            {
                return false;
            }

            // ReadLines is lazy and FirstOrDefault stops at the first hit, so the file is read
            // only as far as the first language line. The search ignores section headers and
            // leading whitespace and is case-insensitive: "  LANGUAGE=en-US" matches, but
            // "language = en-US" does not, because of the space before '='.
            var languageLine = File.ReadLines(filePath)
                .FirstOrDefault(line => line.TrimStart().StartsWith("language=", StringComparison.OrdinalIgnoreCase));

            // A file without any language line counts as not found, so the next source gets its
            // turn.
            if (languageLine is null)
            {
                return false;
            }

            // IndexOf finds the '=' that ends the "language=" prefix, and everything after it,
            // trimmed, is the value: "language= en-US " gives "en-US".
            var rawValue = languageLine[(languageLine.IndexOf('=') + 1)..].Trim();
            // Any value starting with "en" in any case counts as English, such as "en-US", "EN" or
            // "english". Every other value, including "zh-CHS", an empty value or an unknown code,
            // stays Chinese and still returns true.
            if (rawValue.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                language = UiLanguage.English;
            }

            // True means a language line existed, not that its value was recognised.
            return true;
        }
        catch
        {
            // Any I/O or access error counts as no setting in this file. A locked or unreadable
            // file therefore moves the lookup to the next source instead of failing construction.
            return false;
        }
    }

    /// <summary>
    /// Writes the choice to the primary per-user file only. It creates the folder and file when
    /// they are missing, and otherwise updates one line while keeping the rest.
    /// </summary>
    private static void WriteLanguageToIni(UiLanguage language)
    {
        try
        {
            // Derived from the same path property used for reading, so reads and writes always
            // target one file.
            var directoryPath = Path.GetDirectoryName(UserLanguageSettingsFilePath);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                // CreateDirectory also creates missing parent folders and does not fail when the
                // folder already exists.
                Directory.CreateDirectory(directoryPath);
            }

            // Only these two codes are ever written, and TryReadLanguage reads them back as
            // English for "en-US" and Chinese for "zh-CHS".
            var languageCode = language == UiLanguage.English
                ? EnglishLanguageCode
                : ChineseLanguageCode;

            // A fresh file gets a [General] section header followed by the language line, and
            // nothing else.
            if (!File.Exists(UserLanguageSettingsFilePath))
            {
                File.WriteAllLines(
                    UserLanguageSettingsFilePath,
                    ["[General]", $"language={languageCode}"]);
                return;
            }

            // Existing content is loaded in full so that other keys and sections survive the
            // rewrite.
            var lines = File.ReadAllLines(UserLanguageSettingsFilePath).ToList();
            var updated = false;
            // Replaces only the first language= line, the same line TryReadLanguage reads. The
            // replacement drops any leading whitespace the old line had.
            for (var i = 0; i < lines.Count; i++)
            {
                if (!lines[i].TrimStart().StartsWith("language=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lines[i] = $"language={languageCode}";
                updated = true;
                break;
            }

            // With no existing language line, one is appended at the end of the file, under
            // whichever section comes last. The reader ignores sections, so it still finds the
            // line.
            if (!updated)
            {
                lines.Add($"language={languageCode}");
            }

            // The whole file is rewritten in one call with the edited line list.
            File.WriteAllLines(UserLanguageSettingsFilePath, lines);
        }
        catch
        {
            // 语言配置写入失败不应影响实际功能。
        }
    }

    /// <summary>
    /// Backs CurrentLanguageCode: English maps to "en-US", and every other enum value maps to
    /// "zh-CHS".
    /// </summary>
    private static string GetLanguageCode(UiLanguage language)
    {
        return language == UiLanguage.English ? EnglishLanguageCode : ChineseLanguageCode;
    }
}
