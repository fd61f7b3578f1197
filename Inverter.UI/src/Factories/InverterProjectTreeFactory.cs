/*
 * Builds the left-hand project tree as TreeNodeModel objects: a project root with three fixed
 * children, and device nodes whose subtrees come from static ProjectTreeNodeDefinition lists, from
 * a debug group built by hand, and from a "功能码" group derived from the session's parameter
 * catalog. CreateNode turns a definition into a node recursively, setting ParentNode and passing
 * the same session id down, so every node under a device carries that device's SessionId.
 * CreateDeviceNode sets the device's ParentNode to the project node but does not add it to the
 * project node's Children; the caller attaches it. The function-code group can later be rebuilt in
 * place through EnableManufacturerParameters or DisableManufacturerParameters, which keep its
 * expanded state and position.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using Inverter.Core.Sessions;
using Inverter.UI.Models;
using Inverter.UI.ViewModel;

namespace Inverter.UI.Factories;

/// <summary>
/// 左侧项目树工厂：负责构建项目树结构。
/// </summary>
public sealed class InverterProjectTreeFactory
{
    /// <summary>
    /// 一级兄弟节点定义。
    /// </summary>
    private static readonly IReadOnlyList<ProjectTreeNodeDefinition> ProjectChildrenDefinitions =
    [
        new ProjectTreeNodeDefinition
        {
            // Headers are Chinese source text that is later passed through translation, so they
            // also act as lookup keys.
            Header = "添加对象",
            Icon = "/Inverter.UI;component/Image/Add.png",
            NodeType = "AddDevice",
            AllowRepeatClick = true
        },
        new ProjectTreeNodeDefinition
        {
            Header = "多机配方导出",
            Icon = "/Inverter.UI;component/Image/Export.png",
            PageKey = "MultiRecipeExport"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "多机配方下载",
            Icon = "/Inverter.UI;component/Image/download.png",
            PageKey = "MultiRecipeDownload"
        }
    ];

    /// <summary>
    /// 设备节点下的二级节点定义。
    /// </summary>
    private static readonly IReadOnlyList<ProjectTreeNodeDefinition> DeviceSecondaryDefinitions =
    [
        new ProjectTreeNodeDefinition
        {
            // This entry's child list is never used: CreateDeviceNode matches this header and
            // builds the node through CreateDebugDiagnosisNode instead.
            Header = "调试与诊断",
            Icon = "/Inverter.UI;component/Image/debug.png",
            Children =
            [
                new ProjectTreeNodeDefinition
                {
                    // Duplicated by CreateDebugDiagnosisNode, which only adds this group when it
                    // has at least one scope; edits here do not reach the tree.
                    Header = "电机参数组",
                    Icon = "/Inverter.UI;component/Image/electricParameter.png"
                },
                new ProjectTreeNodeDefinition
                {
                    Header = "自学习",
                    Icon = "/Inverter.UI;component/Image/selfLearning.png",
                    PageKey = "SelfLearning"
                },
                new ProjectTreeNodeDefinition
                {
                    Header = "读写测试",
                    Icon = "/Inverter.UI;component/Image/readWrite.png",
                    PageKey = "ControlPanel",
                    PageArgument = "ReadWriteTest"
                },
                new ProjectTreeNodeDefinition
                {
                    Header = "故障记录",
                    Icon = "/Inverter.UI;component/Image/errorRecording.png",
                    PageKey = "FaultRecord"
                },
                new ProjectTreeNodeDefinition
                {
                    Header = "示波器",
                    Icon = "/Inverter.UI;component/Image/2.png",
                    PageKey = "OscillogramConfig",
                    AllowRepeatClick = true
                }
            ]
        },
        new ProjectTreeNodeDefinition
        {
            Header = "上位机通讯配置",
            Icon = "/Inverter.UI;component/Image/CommunicationConfig.png",
            Children =
            [
                new ProjectTreeNodeDefinition
                {
                    // Several nodes share the ControlPanel page and are told apart only by
                    // PageArgument.
                    Header = "通讯类型",
                    Icon = "/Inverter.UI;component/Image/CommunicationType.png",
                    PageKey = "ControlPanel",
                    PageArgument = "CommunicationType"
                },
                new ProjectTreeNodeDefinition
                {
                    Header = "通讯给定与运行",
                    Icon = "/Inverter.UI;component/Image/CommunicationGiven.png",
                    PageKey = "ControlPanel",
                    PageArgument = "CommunicationGiven"
                }
            ]
        },
        new ProjectTreeNodeDefinition
        {
            Header = "参数设置向导",
            Icon = "/Inverter.UI;component/Image/parameterSetting.png",
            PageKey = "ParameterWizard"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "功能图",
            Icon = "/Inverter.UI;component/Image/277.png",
            PageKey = "ControlBlockDiagram"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "关注功能码",
            Icon = "/Inverter.UI;component/Image/attentionCode.png",
            PageKey = "ParamConfig",
            PageArgument = "关注功能码"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "常修改功能码",
            Icon = "/Inverter.UI;component/Image/FrequentlyRevised.png",
            PageKey = "ParamConfig",
            PageArgument = "常修改功能码"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "修改记录",
            Icon = "/Inverter.UI;component/Image/FrequentlyRevised2.png",
            PageKey = "ParamConfig",
            PageArgument = "修改记录"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "比较默认值",
            Icon = "/Inverter.UI;component/Image/RelativelyDefault.png",
            PageKey = "ParamConfig",
            PageArgument = "比较默认值"
        },
        new ProjectTreeNodeDefinition
        {
            Header = "本地烧录工具",
            Icon = "/Inverter.UI;component/Image/LocalBurning.png",
            NodeType = "LocalBurnTool"
        }
    ];

    /// <summary>
    /// 构建项目根节点及其后续子节点。
    /// </summary>
    public TreeNodeModel CreateProjectRoot(string? projectName = null)
    {
        // A null or blank name becomes "tempProject"; a non-blank name is kept untrimmed.
        var normalizedProjectName = string.IsNullOrWhiteSpace(projectName)
            ? "tempProject"
            : projectName;

        // The root starts expanded so its three children are visible at once; IsBold is given a
        // WPF FontWeights value, so that property holds a font weight rather than a flag.
        TreeNodeModel projectNode = new()
        {
            Header = normalizedProjectName,
            Icon = "/Inverter.UI;component/Image/TempProject.png",
            IsExpanded = true,
            IsBold = FontWeights.Normal
        };

        // The definition list is shared and static, but CreateNode makes new nodes on every call,
        // so each call returns an independent tree; no session id is passed, so these
        // project-level nodes keep a null SessionId.
        foreach (var definition in ProjectChildrenDefinitions)
        {
            // Children are added in list order, so the root always ends up with exactly three
            // children in the order they are declared above.
            projectNode.Children.Add(CreateNode(definition, projectNode));
        }

        // The returned root has no device nodes; those come from CreateDeviceNode and must be
        // added to this node's Children by the caller.
        return projectNode;
    }

    /// <summary>
    /// 创建设备节点及其固定二级结构。
    /// </summary>
    public TreeNodeModel CreateDeviceNode(
        TreeNodeModel projectNode,
        IDeviceSession session,
        bool includeManufacturerParameters = false)
    {
        // Icon and ConnectionText are read from IsOnline only once, here; nothing in this class
        // updates them afterwards, so a changed connection state shows only after the caller
        // rebuilds or edits the node.
        TreeNodeModel deviceNode = new()
        {
            Header = session.DisplayName,
            ConnectionText = GetDeviceConnectionText(session),
            Icon = session.IsOnline
                ? "/Inverter.UI;component/Image/connect.png"
                : "/Inverter.UI;component/Image/offLine.png",
            ParentNode = projectNode,
            NodeType = "Device",
            IsDeviceNode = true,
            SessionId = session.SessionId,
            IsBold = FontWeights.Normal
        };

        // The function-code group is always first, and ReplaceFunctionCodeNode relies on finding
        // it by its "功能码" header.
        deviceNode.Children.Add(CreateFunctionCodeNode(deviceNode, session, includeManufacturerParameters));

        // After this loop the device has one child more than there are definitions: "功能码" at index
        // 0 followed by the nine definitions in list order, giving ten children.
        foreach (var definition in DeviceSecondaryDefinitions)
        {
            // Must match the header string exactly; renaming either side silently switches to the
            // static definition.
            deviceNode.Children.Add(definition.Header == "调试与诊断"
                ? CreateDebugDiagnosisNode(deviceNode, session)
                : CreateNode(definition, deviceNode, session.SessionId));
        }

        // The device node's ParentNode points at projectNode, but projectNode.Children is left
        // untouched.
        return deviceNode;
    }

    /// <summary>
    /// 构建“调试与诊断”二级节点，电机参数组存在时挂在最前面。
    /// </summary>
    private static TreeNodeModel CreateDebugDiagnosisNode(TreeNodeModel deviceNode, IDeviceSession session)
    {
        // Built by hand instead of through CreateNode, so it gets the session id directly and
        // leaves PageKey, PageArgument and NodeType unset.
        TreeNodeModel debugNode = new()
        {
            Header = "调试与诊断",
            Icon = "/Inverter.UI;component/Image/debug.png",
            ParentNode = deviceNode,
            SessionId = session.SessionId,
            IsBold = FontWeights.Normal
        };

        // The group is always built first and then kept or thrown away depending on whether any
        // scope matched the device's catalog.
        TreeNodeModel motorGroupNode = CreateMotorParameterGroupNode(debugNode, session);
        // An empty motor group is omitted, so the debug node may have five or six children.
        if (motorGroupNode.Children.Count > 0)
        {
            // Added before the fixed entries, so when present it is the debug node's first child.
            debugNode.Children.Add(motorGroupNode);
        }

        // Each fixed child goes through CreateNode with a new definition, which gives it the debug
        // node as parent and the session's id.
        debugNode.Children.Add(CreateNode(new ProjectTreeNodeDefinition
        {
            Header = "自学习",
            Icon = "/Inverter.UI;component/Image/selfLearning.png",
            PageKey = "SelfLearning"
        }, debugNode, session.SessionId));
        // This entry shares the ControlPanel page with the communication nodes and is told apart
        // only by the "ReadWriteTest" argument.
        debugNode.Children.Add(CreateNode(new ProjectTreeNodeDefinition
        {
            Header = "读写测试",
            Icon = "/Inverter.UI;component/Image/readWrite.png",
            PageKey = "ControlPanel",
            PageArgument = "ReadWriteTest"
        }, debugNode, session.SessionId));
        // A plain page node with no argument; it opens FaultRecord for this node's session id.
        debugNode.Children.Add(CreateNode(new ProjectTreeNodeDefinition
        {
            Header = "故障记录",
            Icon = "/Inverter.UI;component/Image/errorRecording.png",
            PageKey = "FaultRecord"
        }, debugNode, session.SessionId));
        // AllowRepeatClick is set on this entry and the one after it, the only two entries under
        // the debug node that set it.
        debugNode.Children.Add(CreateNode(new ProjectTreeNodeDefinition
        {
            Header = "示波器",
            Icon = "/Inverter.UI;component/Image/2.png",
            PageKey = "OscillogramConfig",
            AllowRepeatClick = true
        }, debugNode, session.SessionId));
        // This entry uses the same icon file as the oscilloscope entry and is the last child of
        // the debug node.
        debugNode.Children.Add(CreateNode(new ProjectTreeNodeDefinition
        {
            Header = "曲线采集",
            Icon = "/Inverter.UI;component/Image/2.png",
            PageKey = "CurveAcquisitionConfig",
            AllowRepeatClick = true
        }, debugNode, session.SessionId));

        // With no matching motor scope the debug node holds five children; otherwise it holds six.
        return debugNode;
    }

    /// <summary>
    /// 构建电机参数组子节点，只包含当前设备参数中存在定义的分组范围。
    /// </summary>
    private static TreeNodeModel CreateMotorParameterGroupNode(TreeNodeModel debugNode, IDeviceSession session)
    {
        // The group node has no PageKey; only its children point at a page.
        TreeNodeModel groupNode = new()
        {
            Header = "电机参数组",
            Icon = "/Inverter.UI;component/Image/electricParameter.png",
            ParentNode = debugNode,
            SessionId = session.SessionId,
            IsBold = FontWeights.Normal
        };

        // Scopes with no parameter definition in this device's catalog are skipped.
        foreach (var range in UI.Services.ParamConfig.MotorParameterGroupScopeCatalog.GetScopes()
                     .Where(scope => UI.Services.ParamConfig.MotorParameterGroupScopeCatalog.HasAnyDefinition(session.Catalog, scope)))
        {
            // The scope's Header fills both the displayed header and PageArgument, so the
            // ParamConfig page receives the same text the tree shows.
            groupNode.Children.Add(new TreeNodeModel
            {
                Header = range.Header,
                Icon = "/Inverter.UI;component/Image/functionCode.png",
                ParentNode = groupNode,
                PageKey = "ParamConfig",
                PageArgument = range.Header,
                SessionId = session.SessionId,
                IsBold = FontWeights.Normal
            });
        }

        // The node may have no children; the caller checks Children.Count before using it.
        return groupNode;
    }

    /// <summary>
    /// 重建设备节点下的功能码分组，并包含厂家参数分组。
    /// </summary>
    public void EnableManufacturerParameters(TreeNodeModel deviceNode, IDeviceSession session)
    {
        // Adds the manufacturer groups by rebuilding the whole "功能码" node; calling it twice simply
        // rebuilds it again.
        ReplaceFunctionCodeNode(deviceNode, session, includeManufacturerParameters: true);
    }

    /// <summary>
    /// 重建设备节点下的功能码分组，只保留标准功能码分组。
    /// </summary>
    public void DisableManufacturerParameters(TreeNodeModel deviceNode, IDeviceSession session)
    {
        // Same rebuild with the standard definitions only, which removes any manufacturer groups
        // added earlier.
        ReplaceFunctionCodeNode(deviceNode, session, includeManufacturerParameters: false);
    }

    /// <summary>
    /// 用新的分组清单重建设备节点下的功能码分组，保留当前展开状态。
    /// </summary>
    private static void ReplaceFunctionCodeNode(TreeNodeModel deviceNode, IDeviceSession session, bool includeManufacturerParameters)
    {
        // The lookup is by header text, so the "功能码" header must stay untranslated in the model.
        var existingNode = deviceNode.Children.FirstOrDefault(node => string.Equals(node.Header, "功能码", StringComparison.Ordinal));
        // When the device has no child titled "功能码", a new group is made instead of replacing one.
        if (existingNode is null)
        {
            // With no existing node the group is put back at index 0 to restore the usual first
            // position.
            deviceNode.Children.Insert(0, CreateFunctionCodeNode(deviceNode, session, includeManufacturerParameters));
            // Returning here skips the expansion copy, so a newly inserted group starts collapsed.
            return;
        }

        // Read before the replacement exists, since the old node is dropped from the collection
        // below.
        var wasExpanded = existingNode.IsExpanded;
        // The new group is built from the session's catalog as it is now, so catalog changes since
        // the last build also show up.
        var replacement = CreateFunctionCodeNode(deviceNode, session, includeManufacturerParameters);
        // Only the expansion of the group node itself is kept; child nodes are new and start
        // collapsed.
        replacement.IsExpanded = wasExpanded;
        // IndexOf finds the node by reference, so it gets the same slot FirstOrDefault found
        // above.
        var index = deviceNode.Children.IndexOf(existingNode);
        // Replacing at the same index, instead of remove-then-insert, keeps sibling order.
        deviceNode.Children[index] = replacement;
    }

    /// <summary>
    /// 创建设备节点下的“功能码”分组；包含厂家参数时使用全部参数定义生成分组。
    /// </summary>
    private static TreeNodeModel CreateFunctionCodeNode(TreeNodeModel deviceNode, IDeviceSession session, bool includeManufacturerParameters)
    {
        // The group node itself points at ParamConfig with a null PageArgument, while each child
        // below passes its group as the argument.
        TreeNodeModel functionCodeNode = new()
        {
            Header = "功能码",
            Icon = "/Inverter.UI;component/Image/1.png",
            ParentNode = deviceNode,
            PageKey = "ParamConfig",
            SessionId = session.SessionId,
            IsBold = FontWeights.Normal
        };

        // Groups come back already sorted by lowest address, so children appear in address order.
        foreach (var group in GetFunctionGroups(session, includeManufacturerParameters))
        {
            // The header is always built from the raw group key; with manufacturer parameters on,
            // only PageArgument is passed through CreateManufacturerPageArgument, so two trees can
            // show the same header with different arguments.
            functionCodeNode.Children.Add(new TreeNodeModel
            {
                Header = BuildFunctionGroupHeader(group),
                Icon = "/Inverter.UI;component/Image/functionCode.png",
                ParentNode = functionCodeNode,
                PageKey = "ParamConfig",
                PageArgument = includeManufacturerParameters
                    ? UI.ViewModel.ParamConfig.ParamConfigViewModel.CreateManufacturerPageArgument(group)
                    : group,
                SessionId = session.SessionId,
                IsBold = FontWeights.Normal
            });
        }

        return functionCodeNode;
    }

    /// <summary>
    /// 按参数定义的组字段获取设备可见功能码分组。
    /// </summary>
    private static IReadOnlyList<string> GetFunctionGroups(IDeviceSession session, bool includeManufacturerParameters)
    {
        // AllDefinitions is used when manufacturer parameters are wanted and Definitions
        // otherwise; which definitions each list contains is set by the catalog.
        var definitions = includeManufacturerParameters
            ? session.Catalog.AllDefinitions
            : session.Catalog.Definitions;

        // Grouping ignores case, so "F0" and "f0" merge, and the key kept is whichever spelling
        // appears first.
        return definitions
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .Where(group => IsFunctionGroup(group.Key))
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key)
            .ToArray();
    }

    /// <summary>
    /// 判断组字段是否属于功能码语义类别。
    /// </summary>
    private static bool IsFunctionGroup(string group)
    {
        // Defers entirely to ParameterGroupPolicy, so which group keys count as function groups is
        // decided there, not in this class.
        return Core.Parameters.ParameterGroupPolicy.IsFunctionGroup(group);
    }

    /// <summary>
    /// 生成功能码分组的树节点标题。
    /// </summary>
    private static string BuildFunctionGroupHeader(string group)
    {
        // The display title comes from FunctionCodeGroupTitleHelper; the raw key is still what
        // identifies the group in PageArgument.
        return UI.Services.ParamConfig.FunctionCodeGroupTitleHelper.BuildDisplayTitle(group);
    }

    /// <summary>
    /// 获取设备节点显示在左侧工程树上的连接状态文本。
    /// </summary>
    private static string GetDeviceConnectionText(IDeviceSession session)
    {
        // Only two states exist: any session that is not online is shown with the offline text.
        if (!session.IsOnline)
        {
            // The returned text is a fixed string; it is not looked up or built from other data
            // here.
            return "离线";
        }

        // Shown for any session whose IsOnline is true; it matches the connect icon chosen in
        // CreateDeviceNode.
        return "在线";
    }

    /// <summary>
    /// 根据定义递归创建节点。
    /// </summary>
    private static TreeNodeModel CreateNode(ProjectTreeNodeDefinition definition, TreeNodeModel parentNode, string? sessionId = null)
    {
        // DocumentRegion is copied only on this path; nodes built by hand in this class leave it
        // at its default value.
        TreeNodeModel node = new()
        {
            Header = definition.Header,
            Icon = definition.Icon,
            ParentNode = parentNode,
            NodeType = definition.NodeType,
            PageKey = definition.PageKey,
            PageArgument = definition.PageArgument,
            DocumentRegion = definition.DocumentRegion,
            AllowRepeatClick = definition.AllowRepeatClick,
            SessionId = sessionId,
            IsBold = FontWeights.Normal
        };

        // Children share the parent's session id, so every node under a device carries it.
        foreach (var childDefinition in definition.Children)
        {
            // Recursion goes as deep as the definitions are nested, which is two levels in the
            // static lists above, and each child gets the node just built as its parent.
            node.Children.Add(CreateNode(childDefinition, node, sessionId));
        }

        // The node is returned with its whole subtree built but not attached; the caller adds it
        // to the parent's Children.
        return node;
    }
}

/// <summary>
/// 项目树节点构建定义。
/// </summary>
public sealed class ProjectTreeNodeDefinition
{
    /// <summary>
    /// 页面键。
    /// </summary>
    public string? PageKey { get; init; }

    /// <summary>
    /// 页面参数。
    /// </summary>
    public string? PageArgument { get; init; }

    /// <summary>
    /// 节点标题。
    /// </summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>
    /// 节点图标。
    /// </summary>
    public string Icon { get; init; } = string.Empty;

    /// <summary>
    /// 节点类型。
    /// </summary>
    public string NodeType { get; init; } = string.Empty;

    /// <summary>
    /// 打开目标区域。
    /// </summary>
    public DockDocumentRegion DocumentRegion { get; init; }

    /// <summary>
    /// 是否允许重复使用同一单例页面。
    /// </summary>
    public bool AllowRepeatClick { get; init; }

    /// <summary>
    /// 子节点定义集合。
    /// </summary>
    public IReadOnlyList<ProjectTreeNodeDefinition> Children { get; init; } = [];
}
