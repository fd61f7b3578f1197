/*
 * Shows an inverter's control block diagrams in a dockable document, with a tree of diagram topics
 * on one side and a canvas of positioned items for the chosen topic. The constructor builds the
 * tree, picks a leaf, binds a device session and draws the first diagram. Choosing a leaf or
 * changing the language sets SelectedNode, and that rebuilds DiagramItems through RebuildDiagram
 * and one of the Build methods. Those methods place parameter, value, text, button and chart items
 * at fixed canvas coordinates. Parameter items hold the session that was bound when they were
 * built, and the session's update event asks them to reread their values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using System.Collections.ObjectModel;

namespace Inverter.UI.ViewModel.ControlBlockDiagram;

public sealed partial class ControlBlockDiagramViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Page key that BelongsToSession combines with a session id to rebuild this document's Id for
    /// comparison.
    /// </summary>
    public const string PageKey = "ControlBlockDiagram";

    /// <summary>
    /// Source of the session list, the current session and the current project's software version.
    /// </summary>
    private readonly InverterApplicationHost _applicationHost;
    /// <summary>
    /// Passes the whole "key|fallback" string to the shared language service, so each call site
    /// carries its own fallback text next to the key.
    /// </summary>
    private static string T(string keyWithFallback)
        => Inverter.UI.Localization.UiLanguageService.Instance.Translate(keyWithFallback);
    /// <summary>
    /// Session whose SessionUpdated event this document is subscribed to; null when no session
    /// matched, and in that case parameter items are built without one.
    /// </summary>
    private IDeviceSession? _session;

    /// <summary>
    /// The generated DeviceName property starts with the translated "no device" placeholder, and
    /// OnLanguageChangedInternal compares against that same placeholder to decide whether a real
    /// name is shown.
    /// </summary>
    [ObservableProperty]
    private string _deviceName = T("Ui.Common.NoDeviceSelected|未选择设备");

    [ObservableProperty]
    private string _diagramTitle = T("Ui.ControlBlockDiagram.Node.FrequencyReferenceSettings|频率给定设置");

    /// <summary>
    /// Replaced as a whole collection on a language change rather than edited in place, so any view
    /// bound to TreeItems gets a new set of node objects.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ControlBlockTreeNodeItem> _treeItems = new();

    [ObservableProperty]
    private ControlBlockTreeNodeItem? _selectedNode;

    /// <summary>
    /// Rebuilt as a new collection by RebuildDiagram on every topic change, never edited item by
    /// item.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FlowDiagramItem> _diagramItems = new();

    /// <summary>
    /// Starting size only; RebuildDiagram replaces both canvas dimensions with the size of the
    /// diagram it builds.
    /// </summary>
    [ObservableProperty]
    private double _canvasWidth = 1280;

    [ObservableProperty]
    private double _canvasHeight = 640;

    /// <summary>
    /// Same default that ApplyNavigation falls back to when the project reports a blank version.
    /// </summary>
    [ObservableProperty]
    private string _softwareVersion = "1.0.1";

    /// <summary>
    /// BuildTitle is static because it runs in the base constructor call, before the instance
    /// exists.
    /// </summary>
    public ControlBlockDiagramViewModel(
        InverterApplicationHost applicationHost,
        DocumentNavigationRequest request)
        : base(request.ComposeDocumentId(), BuildTitle(request.DeviceName), request.ResolveRegion())
    {
        _applicationHost = applicationHost;
        // Setting SelectedNode here already triggers OnSelectedNodeChanged and a first rebuild,
        // but at this point no session is bound, so its parameter items have a null session.
        TreeItems = CreateTreeItems();
        // Prefers the leaf that CreateTreeItems marks as selected (FrequencyReferenceSettings) and
        // otherwise takes the first leaf in depth-first order.
        SelectedNode = TreeItems
            .SelectMany(EnumerateNodes)
            .FirstOrDefault(node => node.IsLeaf && node.IsSelected)
            ?? TreeItems.SelectMany(EnumerateNodes).FirstOrDefault(node => node.IsLeaf);

        // Must come before the rebuild below so _session is bound when the parameter items are
        // created.
        ApplyNavigation(request);
        // Rebuilds a second time, now with the bound session, replacing the session-less items
        // from the selection above.
        RebuildDiagram();
    }

    /// <summary>
    /// Runs from the constructor and for each later navigation to this document; it refreshes the
    /// name, title and version and may bind a different session without rebuilding the diagram.
    /// </summary>
    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        DeviceName = string.IsNullOrWhiteSpace(request.DeviceName)
            ? T("Ui.Common.NoDeviceSelected|未选择设备")
            : request.DeviceName;
        // Uses the raw request name, so a blank name gives the bare prefix instead of a title that
        // includes the placeholder.
        Title = BuildTitle(request.DeviceName);

        // A null or blank project version falls back to the same default as the field.
        SoftwareVersion = string.IsNullOrWhiteSpace(_applicationHost.Projects.CurrentSoftwareVersion)
            ? "1.0.1"
            : _applicationHost.Projects.CurrentSoftwareVersion;

        // Rebinds only if the lookup yields a different session object than the one already held.
        BindSession(request.SessionId, request.DeviceName);
    }

    /// <summary>
    /// A null or blank id never matches; otherwise the id is composed the same way as the document
    /// id and compared case-insensitively.
    /// </summary>
    public override bool BelongsToSession(string? sessionId)
        => !string.IsNullOrWhiteSpace(sessionId) &&
           string.Equals(Id, ComposeId(PageKey, sessionId), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Detaches the update handler so the session no longer calls into a closed document; nothing
    /// here has to be awaited.
    /// </summary>
    public override Task PrepareCloseAsync()
    {
        if (_session is not null)
        {
            _session.SessionUpdated -= Session_SessionUpdated;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Entry point for tree clicks: null and group nodes are ignored, so clicking a group header
    /// leaves the current diagram on screen.
    /// </summary>
    public void SelectNode(ControlBlockTreeNodeItem? value)
    {
        if (value is null || !value.IsLeaf)
        {
            return;
        }

        SelectedNode = value;
    }

    /// <summary>
    /// The tree is rebuilt because node titles are translated when the nodes are created.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        // Keeps the key rather than the node, since the nodes below are new objects and a
        // reference would no longer match.
        var selectedKey = SelectedNode?.DiagramKey;
        TreeItems = CreateTreeItems();
        // Restores the previous topic by DiagramKey and falls back to the first leaf if no node
        // has that key.
        SelectedNode = TreeItems
                           .SelectMany(EnumerateNodes)
                           .FirstOrDefault(node => node.DiagramKey == selectedKey)
                       ?? TreeItems.SelectMany(EnumerateNodes).FirstOrDefault(node => node.IsLeaf);

        DiagramTitle = SelectedNode?.Title ?? T("Ui.ControlBlockDiagram.Node.FrequencyReferenceSettings|频率给定设置");
        // A DeviceName equal to the translated placeholder counts as no device, so the title gets
        // no " - name" suffix.
        Title = BuildTitle(DeviceName == T("Ui.Common.NoDeviceSelected|未选择设备") ? null : DeviceName);
        RebuildDiagram();
    }

    /// <summary>
    /// Generated hook that runs after SelectedNode changes; group nodes and null are stored but
    /// cause no title change or rebuild.
    /// </summary>
    partial void OnSelectedNodeChanged(ControlBlockTreeNodeItem? value)
    {
        if (value is null || !value.IsLeaf)
        {
            return;
        }

        DiagramTitle = value.Title;
        // Walks every node, groups included, so exactly the chosen node ends up with IsSelected
        // true and a previously selected one is cleared.
        foreach (var node in TreeItems.SelectMany(EnumerateNodes))
        {
            node.IsSelected = ReferenceEquals(node, value);
        }

        RebuildDiagram();
    }

    /// <summary>
    /// Example: for "Inverter1" the result is the translated prefix, then " - Inverter1"; for null,
    /// empty or whitespace it is the prefix alone.
    /// </summary>
    private static string BuildTitle(string? deviceName)
    {
        var prefix = T("Ui.ControlBlockDiagram.Title|功能图");
        return string.IsNullOrWhiteSpace(deviceName)
            ? prefix
            : $"{prefix} - {deviceName}";
    }

    /// <summary>
    /// Ignores rename notices for other sessions; for its own session it updates both the displayed
    /// name and the document title.
    /// </summary>
    public override void RefreshSessionDisplayName(SessionDisplayNameChangedEventArgs e)
    {
        if (!BelongsToSession(e.SessionId))
        {
            return;
        }

        DeviceName = e.DisplayName;
        Title = BuildTitle(e.DisplayName);
    }

    /// <summary>
    /// Chooses a session in this order: an exact id match (case-insensitive), then a display-name
    /// match, then the host's current session, which may itself be null.
    /// </summary>
    private void BindSession(string? sessionId, string deviceName)
    {
        // Each lambda checks its own argument for blank, so a blank id or name simply skips that
        // step instead of matching a blank entry.
        var session = _applicationHost.Sessions.Sessions.FirstOrDefault(item =>
                          !string.IsNullOrWhiteSpace(sessionId) &&
                          string.Equals(item.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                      ?? _applicationHost.Sessions.Sessions.FirstOrDefault(item =>
                          !string.IsNullOrWhiteSpace(deviceName) &&
                          string.Equals(item.DisplayName, deviceName, StringComparison.OrdinalIgnoreCase))
                      ?? _applicationHost.Sessions.CurrentSession;

        // Prevents a second subscription when the same session is found again, which would make
        // each update run twice.
        if (ReferenceEquals(_session, session))
        {
            return;
        }

        // Unsubscribes from the old session before switching so its updates stop reaching this
        // document.
        if (_session is not null)
        {
            _session.SessionUpdated -= Session_SessionUpdated;
        }

        _session = session;
        if (_session is not null)
        {
            _session.SessionUpdated += Session_SessionUpdated;
        }
    }

    /// <summary>
    /// May be raised on a background thread; it only asks the current parameter items to reread
    /// their values and does not rebuild the diagram.
    /// </summary>
    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        // Off the UI thread, the handler re-posts itself to the dispatcher and returns; when there
        // is no Application, the null check yields null rather than false, so the work runs
        // inline.
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == false)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                Session_SessionUpdated(sender, EventArgs.Empty));
            return;
        }

        // Only parameter items read from the session; value boxes, text, buttons and charts are
        // not refreshed.
        foreach (var item in DiagramItems.OfType<FlowParameterDiagramItem>())
        {
            item.RefreshFromRuntime();
        }
    }

    /// <summary>
    /// Builds fresh nodes with newly translated titles on each call: six groups, each with an icon,
    /// third argument true and child leaves, and leaves that carry the DiagramKey which
    /// RebuildDiagram switches on.
    /// </summary>
    private static ObservableCollection<ControlBlockTreeNodeItem> CreateTreeItems()
        =>
        [
            new(T("Ui.ControlBlockDiagram.Node.FrequencyReference|频率给定"), "/Inverter.UI;component/Image/277.png", true, children:
            [
                new(T("Ui.ControlBlockDiagram.Node.FrequencyReferenceSettings|频率给定设置"), null, false,
                    isSelected: true, diagramKey: "FrequencyReferenceSettings"),
                new(T("Ui.ControlBlockDiagram.Node.FrequencyJumpSettings|跳频设置"), null, false, diagramKey: "FrequencyJumpSettings"),
                new(T("Ui.ControlBlockDiagram.Node.SwingFrequencySettings|摆频设置"), null, false, diagramKey: "SwingFrequencySettings"),
                new(T("Ui.ControlBlockDiagram.Node.TerminalTrimSettings|端子微调设置"), null, false, diagramKey: "TerminalTrimSettings"),
                new(T("Ui.ControlBlockDiagram.Node.HighSpeedPulseInput|高速脉冲输入"), null, false, diagramKey: "HighSpeedPulseInput")
            ]),
            new(T("Ui.ControlBlockDiagram.Node.TorqueReference|转矩给定"), "/Inverter.UI;component/Image/278.png", true, children:
            [
                new(T("Ui.ControlBlockDiagram.Node.TorqueReference|转矩给定"), null, false,
                    diagramKey: "TorqueReference")
            ]),
            new(T("Ui.ControlBlockDiagram.Node.InputOutput|输入与输出"), "/Inverter.UI;component/Image/279.png", true, children:
            [
                new("AI", null, false, diagramKey: "AI"),
                new("AO", null, false, diagramKey: "AO"),
                new("DI", null, false, diagramKey: "DI"),
                new("DO", null, false, diagramKey: "DO")
            ]),
            new(T("Ui.ControlBlockDiagram.Node.PositionLoop|位置环"), "/Inverter.UI;component/Image/280.png", true, children:
            [
                new(T("Ui.ControlBlockDiagram.Node.PulseReferenceDivider|脉冲给定与分频"), null, false, diagramKey: "PulseReferenceDivider"),
                new(T("Ui.ControlBlockDiagram.Node.PositionLoop|位置环"), null, false, diagramKey: "PositionLoop"),
                new(T("Ui.ControlBlockDiagram.Node.SpindlePositioning|主轴定位"), null, false, diagramKey: "SpindlePositioning"),
                new(T("Ui.ControlBlockDiagram.Node.DigitalPositioning|数字定位"), null, false, diagramKey: "DigitalPositioning")
            ]),
            new(T("Ui.ControlBlockDiagram.Node.SpeedLoop|速度环"), "/Inverter.UI;component/Image/282.png", true, children:
            [
                new(T("Ui.ControlBlockDiagram.Node.SpeedLoop|速度环"), null, false,
                    diagramKey: "SpeedLoop")
            ]),
            new(T("Ui.ControlBlockDiagram.Node.CurrentLoop|电流环"), "/Inverter.UI;component/Image/282.png", true, children:
            [
                new(T("Ui.ControlBlockDiagram.Node.CurrentLoop|电流环"), null, false,
                    diagramKey: "CurrentLoop")
            ])
        ];

    /// <summary>
    /// Turns the selected leaf's key into a diagram and publishes its size and items; with no
    /// selection it uses the FrequencyReferenceSettings key.
    /// </summary>
    private void RebuildDiagram()
    {
        var key = SelectedNode?.DiagramKey ?? "FrequencyReferenceSettings";
        // Unknown keys, including FrequencyReferenceSettings itself, reach the default arm and get
        // the frequency reference diagram; the eight keys mapped to BuildBlankDiagram show an
        // empty canvas.
        var diagram = key switch
        {
            "FrequencyJumpSettings" => BuildJumpFrequencyDiagram(),
            "SwingFrequencySettings" => BuildSwingFrequencyDiagram(),
            "TerminalTrimSettings" => BuildTerminalTrimDiagram(),
            "HighSpeedPulseInput" => BuildHighSpeedPulseDiagram(),
            "TorqueReference" => BuildTorqueReferenceDiagram(),
            "AI" => BuildAiDiagram(),
            "AO" => BuildAoDiagram(),
            "DI" => BuildBlankDiagram(),
            "DO" => BuildBlankDiagram(),
            "PulseReferenceDivider" => BuildBlankDiagram(),
            "PositionLoop" => BuildBlankDiagram(),
            "SpindlePositioning" => BuildBlankDiagram(),
            "DigitalPositioning" => BuildBlankDiagram(),
            "SpeedLoop" => BuildBlankDiagram(),
            "CurrentLoop" => BuildBlankDiagram(),
            _ => BuildFrequencyReferenceDiagram()
        };

        // The canvas size comes from each diagram, so it changes from topic to topic, for example
        // 1540 by 820 for frequency reference and 1024 by 560 for a blank one.
        CanvasWidth = diagram.Width;
        CanvasHeight = diagram.Height;
        DiagramItems = new ObservableCollection<FlowDiagramItem>(OrderDiagramItems(diagram.Items));
    }

    /// <summary>
    /// Groups items by kind, paths first, then arrows, then both chart types, then everything else;
    /// OrderBy is stable, so items keep their build order within each group.
    /// </summary>
    private static IEnumerable<FlowDiagramItem> OrderDiagramItems(IEnumerable<FlowDiagramItem> items)
        => items.OrderBy(item => item switch
        {
            FlowPathDiagramItem => 0,
            FlowArrowDiagramItem => 1,
            FlowChartDiagramItem => 2,
            FlowLimitChartDiagramItem => 2,
            _ => 3
        });

    /// <summary>
    /// Coordinates here are absolute canvas positions; each arrow's tip sits on the left or top
    /// edge of the box it points into.
    /// </summary>
    private DiagramBuildResult BuildFrequencyReferenceDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            P(20, 250, "P0-03", "主频率源A输入通道选择", 178),
            P(470, 204, "P0-10", "预置频率", 118),
            Box(470, 330, "通讯频率", "1000 H", 118),
            P(20, 492, "P0-04", "辅助频率源B输入通道选择", 178),
            P(285, 492, "P0-06", "辅助频率源B范围选择", 170),
            P(540, 492, "P0-07", "辅助频率源B范围", 126),
            P(725, 492, "P0-09", "辅助频率源B偏置", 126),
            P(875, 375, "P0-05", "频率源叠加选择", 174),
            Button(1125, 358, "摆频处理", 96, 30),
            Button(1125, 396, "跳频处理", 96, 30),
            P(1265, 20, "P0-13", "最大输出频率", 118),
            P(1245, 130, "P0-14", "上限频率源", 158),
            P(1265, 240, "P0-15", "上限频率", 118),
            P(1265, 350, "P0-16", "上限频率偏置", 118),
            Box(1265, 460, "运行频率上限", "0.00 Hz", 118),
            LimitChart(1271, 545),
            Box(1265, 635, "运行频率下限", "0.00 Hz", 118),
            P(1265, 730, "P0-17", "下限频率", 118),
            Box(1425, 542, "设定频率", "0.00 Hz/s", 92),
            Text(330, 220, "数字设定"),
            Text(350, 337, "通讯给定")
        };

        // A single path item with many move-to subpaths draws all the connectors, for example a
        // line from (198,282) that ends at (454,236), which is where the arrow drawn at (470,236)
        // begins.
        AddLine(items,
            "M198,282 L265,282 L265,236 L454,236 M265,282 L265,362 L454,362 M588,236 L840,236 L840,407 L859,407 M588,362 L840,362 M198,524 L269,524 M455,524 L524,524 M666,524 L709,524 M851,524 L840,524 L840,407 M1049,407 L1109,407 M1221,407 L1249,407 M1249,407 L1249,492 L1255,492 M1377,574 L1409,574 M1324,85 L1324,120 M1324,195 L1324,230 M1324,305 L1324,340 M1324,415 L1324,450 M1324,510 L1324,535 M1324,603 L1324,625 M1324,685 L1324,720 M1113,346 L1233,346 L1233,438 L1113,438 Z");

        // Each arrow call gives the point the arrow touches; AddArrowRight(470, 236) creates its
        // item at (454, 231), just left of the parameter box at x 470.
        AddArrowRight(items, 470, 236);
        AddArrowRight(items, 470, 362);
        AddArrowRight(items, 875, 407);
        AddArrowRight(items, 285, 524);
        AddArrowRight(items, 540, 524);
        AddArrowRight(items, 725, 524);
        AddArrowRight(items, 1125, 407);
        AddArrowRight(items, 1265, 492);
        AddArrowRight(items, 1271, 574);
        AddArrowRight(items, 1425, 574);
        // The downward arrows at x 1324 link the vertically stacked limit items, from maximum
        // frequency at the top down to the lower limit.
        AddArrowDown(items, 1324, 130);
        AddArrowDown(items, 1324, 240);
        AddArrowDown(items, 1324, 350);
        AddArrowDown(items, 1324, 460);
        AddArrowDown(items, 1324, 545);
        AddArrowDown(items, 1324, 635);
        AddArrowDown(items, 1324, 730);

        // The canvas is sized to hold the rightmost item, the box at x 1425 that is 92 wide.
        return new DiagramBuildResult(1540, 820, items);
    }

    /// <summary>
    /// One chart carries the axes, the output curve, the dashed guides and the bracket arrows; text
    /// labels and parameters are placed around it in canvas coordinates.
    /// </summary>
    private DiagramBuildResult BuildJumpFrequencyDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            Chart(400, 50, 620, 460,
                "M55,390 L55,30 M55,390 L580,390 M55,390 L135,300 L185,300 L185,255 L300,90 L365,140 L420,140 L420,185 L530,390",
                string.Empty,
                string.Empty,
                "M55,140 L420,140 M55,185 L420,185 M55,255 L185,255 M55,300 L135,300 M135,300 L135,405 M185,300 L185,405 M365,140 L365,405 M420,140 L420,405",
                "M49,32 L61,32 L55,20 Z M578,384 L578,396 L590,390 Z",
                "M210,258 L210,297 M445,143 L445,182",
                "M204,263 L216,263 L210,253 Z M204,292 L216,292 L210,302 Z M439,148 L451,148 L445,138 Z M439,177 L451,177 L445,187 Z"),
            Text(480, 70, "输出频率Hz"),
            Text(995, 420, "时间t"),
            Text(420, 183, "f4"),
            Text(420, 228, "f3"),
            Text(420, 298, "f2"),
            Text(420, 343, "f1"),
            Text(345, 212, "跳跃频率2"),
            Text(345, 317, "跳跃频率1"),
            Text(528, 462, "t1"),
            Text(578, 462, "t2"),
            Text(758, 462, "t3"),
            Text(813, 462, "t4"),
            Text(622, 300, "跳跃频率幅度"),
            Text(622, 326, "跳跃频率幅度"),
            Text(858, 200, "跳跃频率幅度"),
            Text(858, 226, "跳跃频率幅度"),
            P(150, 185, "PC-14", "跳跃频率2", 150),
            P(150, 290, "PC-13", "跳跃频率1", 150),
            P(1070, 185, "PC-15", "跳跃频率幅度", 160)
        };

        // Short connectors lead from the two jump-frequency parameters and from the right of the
        // chart to the arrows next to them.
        AddLine(items,
            "M302,222 L328,222 M302,327 L328,327 M1022,220 L1054,220");
        AddArrowRight(items, 344, 222);
        AddArrowRight(items, 344, 327);
        AddArrowRight(items, 1070, 220);

        return new DiagramBuildResult(1280, 590, items);
    }

    /// <summary>
    /// Same layout approach as the jump diagram, plus a separate run-command trace below the chart.
    /// </summary>
    private DiagramBuildResult BuildSwingFrequencyDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            Chart(240, 60, 940, 480,
                "M45,360 L45,25 M45,360 L890,360 M45,360 L205,130 L245,245 L330,130 L370,245 L465,130 L610,360 M45,375 L205,375 M245,375 L370,375 M370,375 L465,375 M465,375 L610,375",
                string.Empty,
                string.Empty,
                "M45,130 L465,130 M45,185 L465,185 M45,245 L370,245 M205,130 L205,382 M245,245 L245,382 M370,245 L370,382 M465,130 L465,382 M610,360 L610,382",
                "M39,27 L51,27 L45,15 Z M888,354 L888,366 L900,360 Z M55,369 L55,381 L45,375 Z M195,369 L195,381 L205,375 Z M255,369 L255,381 L245,375 Z M360,369 L360,381 L370,375 Z M380,369 L380,381 L370,375 Z M455,369 L455,381 L465,375 Z M475,369 L475,381 L465,375 Z M600,369 L600,381 L610,375 Z",
                "M90,135 L90,240 M330,135 L330,240",
                "M84,140 L96,140 L90,130 Z M84,235 L96,235 L90,245 Z M324,140 L336,140 L330,130 Z M324,235 L336,235 L330,245 Z"),
            Text(300, 78, "输出频率Hz"),
            Text(1140, 388, "时间t"),
            Text(145, 183, "摆频上限频率"),
            Text(145, 238, "中心频率Fset"),
            Text(145, 298, "摆频下限频率"),
            Text(285, 455, "按加速时间加速"),
            Text(520, 455, "摆频周期"),
            Text(620, 455, "三角波上升时间"),
            Text(730, 455, "按减速时间加速"),
            P(300, 95, "A0-06", "摆频幅度", 140),
            P(560, 95, "A0-07", "纺织突跳频率", 140),
            P(480, 485, "A0-08", "摆频周期", 140),
            P(650, 485, "A0-09", "三角波上升时间", 150)
        };
        // Draws the run-command step waveform at canvas y 605 to 640, below the chart, which ends
        // at y 540.
        AddLine(items,
            "M300,640 L360,640 L360,605 L1060,605 L1060,640 L1120,640");
        items.Add(Text(215, 632, "运行命令"));

        return new DiagramBuildResult(1400, 720, items);
    }

    /// <summary>
    /// A single chain of parameters whose output splits at x 975 into two terminal buttons and
    /// joins again at x 1165 into the read-only result.
    /// </summary>
    private DiagramBuildResult BuildTerminalTrimDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            P(150, 200, "P0-03", "主频率源A输入通道选择", 185),
            P(400, 200, "P0-10", "预置频率", 130),
            P(595, 200, "P2-12", "端子滤波时间", 140),
            P(800, 200, "P2-11", "端子变化率", 140),
            Text(1035, 150, "端子功能选择"),
            Button(1020, 170, "端子UP=6", 110, 26),
            Text(1030, 250, "端子功能选择"),
            Button(1020, 270, "端子DOWN=7", 110, 26),
            ReadOnlyP(1210, 200, "U0-01", "设定频率", 120)
        };
        AddLine(items,
            "M335,233 L384,233 M530,233 L579,233 M735,233 L784,233 M940,233 L975,233 L975,183 L1004,183 M975,233 L975,283 L1004,283 M1130,183 L1165,183 L1165,233 L1194,233 M1130,283 L1165,283 L1165,233");
        AddArrowRight(items, 400, 233);
        AddArrowRight(items, 595, 233);
        AddArrowRight(items, 800, 233);
        AddArrowRight(items, 1020, 183);
        AddArrowRight(items, 1020, 283);
        AddArrowRight(items, 1210, 233);

        return new DiagramBuildResult(1420, 480, items);
    }

    /// <summary>
    /// Has no connector lines or arrows: just a chart, labels and two rows of parameters.
    /// </summary>
    private DiagramBuildResult BuildHighSpeedPulseDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            Chart(150, 40, 620, 430,
                "M170,395 L170,25 M170,215 L560,215 M170,380 L470,85",
                string.Empty,
                string.Empty,
                "M170,85 L470,85 M470,85 L470,215",
                "M164,27 L176,27 L170,14 Z M558,209 L558,221 L571,215 Z",
                "",
                ""),
            Text(335, 58, "对应设定（频率/转矩）"),
            Text(728, 247, "PULSE"),
            Text(278, 118, "100%"),
            Text(308, 245, "0"),
            Text(270, 410, "-100%"),
            Text(600, 262, "3kHz"),
            P(150, 530, "P2-03", "输入端子X4功能选择", 180),
            P(390, 530, "P2-66", "PULSE最小给定", 180),
            P(630, 530, "P2-67", "PULSE最小给定对应频率百分比", 190),
            P(150, 640, "P2-68", "PULSE最大给定", 180),
            P(390, 640, "P2-69", "PULSE最大给定对应频率百分比", 190),
            P(630, 640, "P2-70", "PULSE滤波时间常数", 180)
        };

        return new DiagramBuildResult(900, 760, items);
    }

    /// <summary>
    /// The torque chain runs left to right, with frequency-limit sources feeding down from above
    /// and up from below into the box at x 790.
    /// </summary>
    private DiagramBuildResult BuildTorqueReferenceDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            P(120, 260, "PF-00", "转矩控制", 150),
            P(340, 260, "PF-01", "驱动转矩上限源", 160),
            P(570, 260, "PF-02", "驱动转矩上限", 150),
            Box(790, 260, "频率限幅", "0.00 Hz", 140),
            Box(1010, 260, "目标转矩", "0.00 %", 130),
            P(790, 40, "PF-03", "正向最大频率源", 160),
            P(790, 150, "PF-04", "正向最大频率", 150),
            P(790, 380, "PF-06", "反向最大频率", 150),
            P(790, 490, "PF-05", "反向最大频率源", 160)
        };

        AddLine(items,
            "M270,293 L324,293 M500,293 L554,293 M720,293 L774,293 M930,293 L994,293 M860,108 L860,134 M860,218 L860,244 M860,380 L860,322 M860,490 L860,452");
        AddArrowRight(items, 340, 293);
        AddArrowRight(items, 570, 293);
        AddArrowRight(items, 790, 293);
        AddArrowRight(items, 1010, 293);
        AddArrowDown(items, 860, 150);
        AddArrowDown(items, 860, 260);
        // AddArrowUp(860, 312) creates its item at (855, 318), so it points up toward the box
        // above it.
        AddArrowUp(items, 860, 312);
        AddArrowUp(items, 860, 442);

        return new DiagramBuildResult(1300, 620, items);
    }

    /// <summary>
    /// Two charts side by side, each with its own parameter grid 110 units apart below it.
    /// </summary>
    private DiagramBuildResult BuildAiDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            P(45, 14, "P2-54", "AI曲线选择", 150),
            Text(45, 86, "◆ 模拟量输入1"),
            Text(650, 86, "◆ 模拟量输入2"),
            Chart(45, 110, 500, 300,
                "M160,270 L160,20 M160,150 L440,150 M160,245 L355,55",
                string.Empty,
                string.Empty,
                "M160,55 L355,55 M355,55 L355,150",
                "M154,22 L166,22 L160,10 Z M438,144 L438,156 L450,150 Z",
                "",
                ""),
            Text(225, 123, "对应设定（频率/转矩）"),
            Text(500, 251, "AI"),
            Text(165, 158, "100%"),
            Text(138, 265, "0V（0mA）"),
            Text(162, 347, "-100%"),
            Text(372, 268, "10V（20mA）"),
            P(45, 470, "P2-18", "AI1最小给定", 150),
            P(225, 470, "P2-19", "AI1最小给定对应频率百分比", 190),
            P(445, 470, "P2-56", "AI1滤波时间常数", 150),
            P(45, 580, "P2-20", "AI1最大给定", 150),
            P(225, 580, "P2-21", "AI1最大给定对应频率百分比", 190),
            Chart(650, 110, 500, 300,
                "M185,270 L185,20 M185,150 L460,150 M185,235 L265,95 L320,195 L420,60",
                string.Empty,
                string.Empty,
                "M185,60 L420,60 M420,60 L420,150 M185,95 L265,95 M265,95 L265,150 M185,195 L320,195 M320,150 L320,195",
                "M179,22 L191,22 L185,10 Z M458,144 L458,156 L470,150 Z",
                "",
                ""),
            Text(855, 123, "模拟输入对应设定值"),
            Text(1125, 251, "AI"),
            Text(795, 138, "100%"),
            Text(712, 160, "AI最大输入对应设定"),
            Text(707, 196, "AI曲线拐点1对应设定"),
            Text(770, 262, "0V（0mA）"),
            Text(707, 296, "AI曲线拐点2对应设定"),
            Text(712, 332, "AI最小输入对应设定"),
            Text(795, 368, "-100%"),
            Text(925, 270, "AI曲线拐点1"),
            Text(975, 232, "AI曲线拐点2"),
            Text(1072, 265, "10V（20mA）"),
            P(650, 470, "P2-30", "AI4最小输入", 150),
            P(835, 470, "P2-31", "AI4最小输入对应设定", 175),
            P(1035, 470, "P2-32", "AI4拐点1输入", 150),
            P(650, 580, "P2-33", "AI4拐点1输入对应设定", 175),
            P(835, 580, "P2-34", "AI4拐点2输入", 150),
            P(1035, 580, "P2-35", "AI4拐点2输入对应设定", 175),
            P(650, 690, "P2-36", "AI4最大输入", 150),
            P(835, 690, "P2-37", "AI4最大输入对应设定", 175),
            P(1035, 690, "P2-58", "AI3滤波时间常数", 150)
        };

        return new DiagramBuildResult(1260, 800, items);
    }

    /// <summary>
    /// The two output rows have the same layout, shifted 140 units down (y 173 against y 313).
    /// </summary>
    private DiagramBuildResult BuildAoDiagram()
    {
        var items = new List<FlowDiagramItem>
        {
            P(160, 140, "P3-13", "AO1输出选择", 170),
            P(410, 140, "P3-15", "AO1零偏系数", 150),
            P(640, 140, "P3-16", "AO1增益", 150),
            Box(870, 140, "AO1输出", "0.001 V", 130),
            P(160, 280, "P3-14", "AO2输出选择", 170),
            P(410, 280, "P3-17", "AO2零偏系数", 150),
            P(640, 280, "P3-18", "AO2增益", 150),
            Box(870, 280, "AO2输出", "0.001 V", 130)
        };

        AddLine(items,
            "M330,173 L394,173 M560,173 L624,173 M790,173 L854,173 M330,313 L394,313 M560,313 L624,313 M790,313 L854,313");
        AddArrowRight(items, 410, 173);
        AddArrowRight(items, 640, 173);
        AddArrowRight(items, 870, 173);
        AddArrowRight(items, 410, 313);
        AddArrowRight(items, 640, 313);
        AddArrowRight(items, 870, 313);

        return new DiagramBuildResult(1150, 480, items);
    }

    /// <summary>
    /// Used for topics with no drawing; gives an empty item list and a fixed canvas size.
    /// </summary>
    private static DiagramBuildResult BuildBlankDiagram()
        => new(1024, 560, Array.Empty<FlowDiagramItem>());

    /// <summary>
    /// Passes the current _session into the item, so parameters built before BindSession runs have
    /// no session.
    /// </summary>
    private FlowParameterDiagramItem P(double x, double y, string key, string label, double width)
        => new(x, y, width, key, label, _session, readOnlyOverride: false);

    private FlowParameterDiagramItem ReadOnlyP(double x, double y, string key, string label, double width)
        => new(x, y, width, key, label, _session, readOnlyOverride: true);

    private static FlowValueDiagramItem Box(double x, double y, string label, string value, double width)
        => new(x, y, width, label, value);

    private static FlowButtonDiagramItem Button(double x, double y, string text, double width, double height)
        => new(x, y, width, height, text);

    private static FlowTextDiagramItem Text(double x, double y, string text)
        => new(x, y, text);

    /// <summary>
    /// The four optional geometry arguments default to empty strings, so a chart can leave out
    /// dashed guides, arrows or accent marks.
    /// </summary>
    private static FlowChartDiagramItem Chart(
        double x,
        double y,
        double width,
        double height,
        string pathData,
        string yLabel,
        string xLabel,
        string dashPathData = "",
        string arrowData = "",
        string accentPathData = "",
        string accentArrowData = "")
        => new(x, y, width, height, pathData, yLabel, xLabel, dashPathData, arrowData, accentPathData, accentArrowData);

    private static FlowLimitChartDiagramItem LimitChart(double x, double y)
        => new(x, y);

    /// <summary>
    /// Each call adds one path item; a single data string can hold several subpaths.
    /// </summary>
    private static void AddLine(List<FlowDiagramItem> items, string data)
        => items.Add(new FlowPathDiagramItem(data));

    /// <summary>
    /// Offsets the 10-by-10 right-pointing triangle by (-16, -5), so the given point is vertically
    /// centred on it: (470, 236) gives (454, 231).
    /// </summary>
    private static void AddArrowRight(List<FlowDiagramItem> items, double x, double y)
        => items.Add(new FlowArrowDiagramItem(x - 16, y - 5, "M0,0 L10,5 L0,10 Z"));

    /// <summary>
    /// Offsets the downward triangle by (-5, -16): (1324, 130) gives (1319, 114).
    /// </summary>
    private static void AddArrowDown(List<FlowDiagramItem> items, double x, double y)
        => items.Add(new FlowArrowDiagramItem(x - 5, y - 16, "M0,0 L10,0 L5,10 Z"));

    /// <summary>
    /// Places the upward triangle 6 units below the given point: (860, 442) gives (855, 448).
    /// </summary>
    private static void AddArrowUp(List<FlowDiagramItem> items, double x, double y)
        => items.Add(new FlowArrowDiagramItem(x - 5, y + 6, "M0,10 L10,10 L5,0 Z"));

    /// <summary>
    /// Depth-first, parent first: it yields a group and then all its descendants before moving on
    /// to the next group, which sets which leaf counts as first.
    /// </summary>
    private static IEnumerable<ControlBlockTreeNodeItem> EnumerateNodes(ControlBlockTreeNodeItem node)
    {
        yield return node;
        foreach (var child in node.Children.SelectMany(EnumerateNodes))
        {
            yield return child;
        }
    }
}
