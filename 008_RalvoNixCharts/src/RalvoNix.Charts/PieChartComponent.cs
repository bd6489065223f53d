/*
 * Wraps a pie chart as a Grasshopper component, following the same pattern as the line chart.
 * Before every solve, the label-mode input is synced with the LabelModes table through
 * ChartValueList.Sync. SolveInstance then stores the title, labels, values, colours, size, label
 * mode and style in internal fields and emits one PNG-embedded img tag on both outputs.
 * PieChartAttributes reads those fields to enlarge the component box and paint the chart on the
 * canvas, so the fields are set before the layout is rebuilt.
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
/// Visual pie chart that renders directly in Grasshopper.
///
/// Returns an HTML &lt;img&gt; tag with an embedded PNG so it also displays in MolaUI.
/// </summary>
public class PieChartComponent : GH_Component
{
    /// <summary>
    /// After a solve this holds the input code with 3 folded into 4; with the listed modes that
    /// gives 0, 1, 2 or 4.
    /// </summary>
    internal int _labelMode;
    internal string _title = "";
    internal List<string> _labels = new();
    internal List<double> _values = new();
    internal List<Color> _colors = new();
    internal ChartStyle _style = ChartStyle.Dark;
    internal int _chartWidth = 400;
    internal int _chartHeight = 300;

    public PieChartComponent()
        : base("pie_chart", "PieChart",
            "Pie chart rendered on the GH canvas.",
            "RalvoNix", "Charts") { }

    public override Guid ComponentGuid => new("A1B2C3D4-E5F6-7890-ABCD-EF1234567803");

    protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("PieChart");
    public override void CreateAttributes() => m_attributes = new PieChartAttributes(this);

    // "% amounts" | "Values" | "Category names" | "Category names + values" — driven by the component's value-list dropdown.
    private static readonly (string Name, string Value)[] LabelModes = {
        ("% amounts", "0"), ("Values", "1"), ("Category names", "2"), ("Category names + values", "4"),
    };

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("title", "T", "Chart title", GH_ParamAccess.item, "");
        p.AddTextParameter("labels", "L", "Slice labels", GH_ParamAccess.list);
        p.AddNumberParameter("values", "V", "Slice values", GH_ParamAccess.list);
        p.AddColourParameter("colors", "C", "Per-slice colour (optional)", GH_ParamAccess.list);
        p.AddIntegerParameter("chart_width", "W", "Chart width px", GH_ParamAccess.item, 400);
        p.AddIntegerParameter("chart_height", "H", "Chart height px", GH_ParamAccess.item, 300);
        // The codes match the LabelModes table, which skips 3 and uses 4 for names plus values.
        p.AddIntegerParameter("value_labels", "VL",
            "Slice labels: 0=% amounts, 1=values, 2=category names, 4=category names + values", GH_ParamAccess.item, 0);
        p.AddTextParameter("ui_mode", "UI", "\"dark\" or \"light\"", GH_ParamAccess.item, "dark");
        // Title, labels and colours may be left unconnected; values and the remaining inputs are
        // required.
        p[0].Optional = true;
        p[1].Optional = true;
        p[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("pie_chart", "PC", "HTML <img> tag for the chart", GH_ParamAccess.item);
        p.AddTextParameter("pie_chart_png", "PNG", "HTML <img> tag with embedded PNG for MolaUI", GH_ParamAccess.item);
    }

    /// <summary>
    /// Keeps the "value labels" value-list (param 6) in sync with the shared mode map — see
    /// <see cref="ChartValueList"/>. Runs before every solve.
    /// </summary>
    protected override void BeforeSolveInstance()
        => ChartValueList.Sync(Params.Input[6], LabelModes, defaultIndex: 0);

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string title = "";
        DA.GetData(0, ref title);
        var labels = new List<string>();
        DA.GetDataList(1, labels);
        var values = new List<double>();
        DA.GetDataList(2, values);
        var colours = new List<GH_Colour>();
        DA.GetDataList(3, colours);
        int w = 400; DA.GetData(4, ref w);
        int h = 300; DA.GetData(5, ref h);
        int labelMode = 0; DA.GetData(6, ref labelMode);
        string uiMode = "dark"; DA.GetData(7, ref uiMode);

        _title = title ?? "";
        _labels = labels;
        _values = values;
        // Missing colours become Color.Empty instead of being removed, so colour i stays paired
        // with slice i.
        _colors = colours.Select(c => c?.Value ?? Color.Empty).ToList();
        // Floors of 100 px wide and 80 px high, as in the line chart; 30 becomes 100.
        _chartWidth = Math.Max(100, w);
        _chartHeight = Math.Max(80, h);
        // An input of 3 also selects names plus values, so 3 and 4 give the same labels; any other
        // number passes through unchanged.
        _labelMode = labelMode == 3 ? 4 : labelMode;
        _style = ChartStyle.FromMode(uiMode);

        // Layout reads the chart size stored above, so it is rebuilt only after the fields are
        // set.
        Attributes.ExpireLayout();
        Attributes.PerformLayout();

        // Both outputs carry the same tag with the PNG embedded inline.
        string png = ChartRenderer.HtmlImgTag(ChartRenderer.RenderPieChartPngDataUri(
            _chartWidth, _chartHeight, _title, _labels, _values, _colors, _labelMode, _style), _chartWidth, _chartHeight, _title, "pie chart");
        // Both outputs receive the identical string.
        DA.SetData(0, png);
        DA.SetData(1, png);
    }

}

internal class PieChartAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// The constructor accepts only a PieChartComponent, so this cast always matches.
    /// </summary>
    private PieChartComponent Owner => (PieChartComponent)base.Owner;

    public PieChartAttributes(PieChartComponent owner) : base(owner) { }

    protected override void Layout()
    {
        base.Layout();
        var bounds = Bounds;
        // The box gains a strip of chart height plus 6 px below the standard component.
        bounds.Height += Owner._chartHeight + 6;
        // dx is measured before widening. With a base width of 150 and a chart width of 400, the
        // output grips shift 250 px right to follow the widened box's right edge.
        float dx = Owner._chartWidth - bounds.Width;
        bounds.Width = Math.Max(bounds.Width, Owner._chartWidth);
        if (dx > 0)
            foreach (var p in Owner.Params.Output) { var pb = p.Attributes.Bounds; pb.X += dx; p.Attributes.Bounds = pb; }
        Bounds = bounds;
    }

    protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
    {
        base.Render(canvas, g, channel);
        // Only the Objects channel gets the chart, drawn over the base component.
        if (channel != GH_CanvasChannel.Objects) return;

        // The strip's top is found from the box bottom, with a 2 px left and 3 px top inset and a
        // minimum width of 10.
        float chartY = Bounds.Bottom - Owner._chartHeight - 6f;
        var bounds = new RectangleF(
            Bounds.Left + 2, chartY + 3,
            Math.Max(10, Owner._chartWidth - 4),
            Owner._chartHeight);

        // The caller's smoothing mode is saved and restored around the antialiased pie drawing.
        var prev = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        ChartRenderer.DrawPieChart(g, bounds,
            Owner._title, Owner._labels, Owner._values, Owner._colors, Owner._labelMode, Owner._style);
        g.SmoothingMode = prev;
    }
}
