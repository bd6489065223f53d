/*
 * Wraps a multi-series line chart as a Grasshopper component. SolveInstance reads the inputs,
 * turns each data-tree branch into a series, stores everything in internal fields and emits one
 * PNG-embedded img tag on both outputs. LineChartAttributes reads the same fields: Layout adds a
 * strip of chart width and height to the component box, and Render draws the chart into that strip
 * on the canvas. The fields must be assigned before ExpireLayout and PerformLayout run, because
 * Layout sizes the box from _chartWidth and _chartHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace RalvoNix.Charts;

/// <summary>
/// Visual multi-series line chart that renders directly in Grasshopper.
///
/// Returns an HTML &lt;img&gt; tag with an embedded PNG so the chart
/// also displays in MolaUI.
/// </summary>
public class LineChartComponent : GH_Component
{
    /// <summary>
    /// Internal so LineChartAttributes can read them on every layout and render; they keep the last
    /// solved values, and these defaults apply until the first solve.
    /// </summary>
    internal bool _valueLabels;
    internal string _title = "";
    internal List<string> _names = new();
    internal List<List<double>> _seriesData = new();
    internal List<double> _keys = new();
    internal string _xLabel = "";
    internal string _yLabel = "";
    internal List<Color> _colors = new();
    internal bool _gridLines = true;
    internal ChartStyle _style = ChartStyle.Dark;
    internal int _chartWidth = 400;
    internal int _chartHeight = 300;

    public LineChartComponent()
        : base("line_chart", "LineChart",
            "Multi-series line chart rendered on the GH canvas.",
            "RalvoNix", "Charts") { }

    public override Guid ComponentGuid => new("A1B2C3D4-E5F6-7890-ABCD-EF1234567801");

    protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("LineChart");
    public override void CreateAttributes() => m_attributes = new LineChartAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("title", "T", "Chart title", GH_ParamAccess.item, "");
        p.AddTextParameter("names", "N", "Series names", GH_ParamAccess.list);
        p.AddNumberParameter("data", "D", "Data tree — one branch per series", GH_ParamAccess.tree);
        p.AddNumberParameter("keys", "K", "Shared X values", GH_ParamAccess.list);
        p.AddTextParameter("x_axis_label", "XL", "X-axis label", GH_ParamAccess.item, "");
        p.AddTextParameter("y_axis_label", "YL", "Y-axis label", GH_ParamAccess.item, "");
        p.AddColourParameter("colors", "C", "Per-series colour (optional)", GH_ParamAccess.list);
        p.AddIntegerParameter("chart_width", "W", "Chart width px", GH_ParamAccess.item, 400);
        p.AddIntegerParameter("chart_height", "H", "Chart height px", GH_ParamAccess.item, 300);
        p.AddBooleanParameter("value_labels", "VL", "Show point value labels", GH_ParamAccess.item, false);
        p.AddBooleanParameter("grid_lines", "GL", "Show grid lines", GH_ParamAccess.item, true);
        p.AddTextParameter("ui_mode", "UI", "\"dark\" or \"light\"", GH_ParamAccess.item, "dark");
        // Only title, names, keys and colours may be left unconnected; the rest stay required even
        // where a default is given.
        p[0].Optional = true;
        p[1].Optional = true;
        p[3].Optional = true;
        p[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("line_chart", "LC", "HTML <img> tag for the chart", GH_ParamAccess.item);
        p.AddTextParameter("line_chart_png", "PNG", "HTML <img> tag with embedded PNG for MolaUI", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string title = "";
        DA.GetData(0, ref title);
        var names = new List<string>();
        DA.GetDataList(1, names);
        GH_Structure<GH_Number> dataTree;
        DA.GetDataTree(2, out dataTree);
        var keys = new List<double>();
        DA.GetDataList(3, keys);
        string xLabel = "";
        DA.GetData(4, ref xLabel);
        string yLabel = "";
        DA.GetData(5, ref yLabel);
        var colours = new List<GH_Colour>();
        DA.GetDataList(6, colours);
        int w = 400; DA.GetData(7, ref w);
        int h = 300; DA.GetData(8, ref h);
        bool valueLabels = false; DA.GetData(9, ref valueLabels);
        bool gridLines = true; DA.GetData(10, ref gridLines);
        string uiMode = "dark"; DA.GetData(11, ref uiMode);

        var seriesData = new List<List<double>>();
        if (dataTree != null)
        {
            // One series per branch, in Paths order; the series count follows the branch count,
            // not the number of names.
            foreach (var path in dataTree.Paths)
            {
                var branch = dataTree.get_DataList(path);
                // Null items become 0.0, so a branch of [1, null, 3] plots as [1, 0, 3].
                seriesData.Add(branch.Select(n => n?.Value ?? 0.0).ToList());
            }
        }

        _title = title ?? "";
        // The per-solve lists are stored as they are, replacing the previous solve's lists.
        _names = names;
        _seriesData = seriesData;
        _keys = keys;
        _xLabel = xLabel ?? "";
        _yLabel = yLabel ?? "";
        // Missing colours become Color.Empty rather than being dropped, so colour i stays aligned
        // with series i.
        _colors = colours.Select(c => c?.Value ?? Color.Empty).ToList();
        // Sizes are floored, so a width of 50 becomes 100 and a height of 20 becomes 80; negative
        // inputs are floored the same way.
        _chartWidth = Math.Max(100, w);
        _chartHeight = Math.Max(80, h);
        _valueLabels = valueLabels;
        _gridLines = gridLines;
        _style = ChartStyle.FromMode(uiMode);

        // The box size depends on the chart size just stored, so layout is rebuilt here rather
        // than left at the old dimensions.
        Attributes.ExpireLayout();
        Attributes.PerformLayout();

        // Both outputs carry the same tag with the PNG embedded inline.
        string png = ChartRenderer.HtmlImgTag(ChartRenderer.RenderLineChartPngDataUri(
            _chartWidth, _chartHeight, _title, _names, _seriesData, _keys, _xLabel, _yLabel, _colors, _valueLabels, _gridLines, _style), _chartWidth, _chartHeight, _title, "line chart");
        DA.SetData(0, png);
        DA.SetData(1, png);
    }
}

internal class LineChartAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// The constructor only accepts a LineChartComponent, so this cast of the base owner always
    /// matches.
    /// </summary>
    private LineChartComponent Owner => (LineChartComponent)base.Owner;

    public LineChartAttributes(LineChartComponent owner) : base(owner) { }

    protected override void Layout()
    {
        // The base layout sizes the standard box; a strip of chart height plus 6 px is then
        // appended below it.
        base.Layout();
        var bounds = Bounds;
        bounds.Height += Owner._chartHeight + 6;
        // dx is taken before widening. With a base width of 120 and a chart width of 400, dx is
        // 280: the box becomes 400 wide and each output grip moves 280 right to stay on the new
        // right edge. If the chart is narrower, dx ≤ 0 and nothing moves.
        float dx = Owner._chartWidth - bounds.Width;
        bounds.Width = Math.Max(bounds.Width, Owner._chartWidth);
        if (dx > 0)
            foreach (var p in Owner.Params.Output) { var pb = p.Attributes.Bounds; pb.X += dx; p.Attributes.Bounds = pb; }
        Bounds = bounds;
    }

    protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
    {
        base.Render(canvas, g, channel);
        // The chart is drawn only on the Objects channel, on top of the standard component drawn
        // by the base call.
        if (channel != GH_CanvasChannel.Objects) return;

        // The strip's top is measured back from the bottom of the box; the chart rectangle is
        // inset 2 px left and 3 px down, and its width is reduced by 4 with a floor of 10.
        float chartY = Bounds.Bottom - Owner._chartHeight - 6f;
        var bounds = new RectangleF(
            Bounds.Left + 2, chartY + 3,
            Math.Max(10, Owner._chartWidth - 4),
            Owner._chartHeight);

        // Antialiasing is switched on just for the chart, and the previous mode is restored so
        // later canvas drawing keeps its own setting.
        var prev = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        ChartRenderer.DrawLineChart(g, bounds,
            Owner._title, Owner._names, Owner._seriesData, Owner._keys,
            Owner._xLabel, Owner._yLabel, Owner._colors, Owner._valueLabels, Owner._gridLines, Owner._style);
        g.SmoothingMode = prev;
    }
}
