/*
 * Defines positioned, read-only elements that make up a flow diagram: each item fixes its X and Y
 * when constructed, and each subclass adds the text, path data, size or chart fields needed to
 * draw it. DiagramBuildResult bundles a list of these items with an overall width and height.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.ViewModel.ControlBlockDiagram;

public abstract class FlowDiagramItem : ObservableObject
{
    protected FlowDiagramItem(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }
}

public sealed class FlowTextDiagramItem(double x, double y, string text) : FlowDiagramItem(x, y)
{
    public string Text { get; } = text;
}

/// <summary>
/// A path item always carries the origin 0,0 as its position; any placement lives in the Data
/// string itself.
/// </summary>
public sealed class FlowPathDiagramItem(string data) : FlowDiagramItem(0, 0)
{
    public string Data { get; } = data;
}

public sealed class FlowArrowDiagramItem(double x, double y, string data) : FlowDiagramItem(x, y)
{
    public string Data { get; } = data;
}

public sealed class FlowButtonDiagramItem(double x, double y, double width, double height, string text) : FlowDiagramItem(x, y)
{
    public double Width { get; } = width;

    public double Height { get; } = height;

    public string Text { get; } = text;
}

public sealed class FlowValueDiagramItem(double x, double y, double width, string label, string value) : FlowDiagramItem(x, y)
{
    public double Width { get; } = width;

    public string Label { get; } = label;

    public string Value { get; } = value;
}

/// <summary>
/// The optional strings default to empty rather than null, so a chart built with only its main path
/// still exposes non-null dash, arrow and accent data.
/// </summary>
public sealed class FlowChartDiagramItem(double x, double y, double width, double height, string pathData, string yLabel, string xLabel, string dashPathData = "", string arrowData = "", string accentPathData = "", string accentArrowData = "") : FlowDiagramItem(x, y)
{
    public double Width { get; } = width;

    public double Height { get; } = height;

    public string PathData { get; } = pathData;

    public string YLabel { get; } = yLabel;

    public string XLabel { get; } = xLabel;

    public string DashPathData { get; } = dashPathData;

    public string ArrowData { get; } = arrowData;

    public string AccentPathData { get; } = accentPathData;

    public string AccentArrowData { get; } = accentArrowData;
}

/// <summary>
/// Carries only a position and has no data fields of its own.
/// </summary>
public sealed class FlowLimitChartDiagramItem(double x, double y) : FlowDiagramItem(x, y);

internal sealed record DiagramBuildResult(double Width, double Height, IReadOnlyList<FlowDiagramItem> Items);
