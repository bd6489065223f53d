/*
 * Grasshopper component that reads chart inputs, tidies and clamps them into fields, and sends a
 * PNG data-URI image tag to both outputs. Its attributes class enlarges the component on the
 * canvas and draws the same bar chart beneath the normal body, using those stored fields.
 * SolveInstance has to set the fields before it asks for a new layout, because Layout sizes the
 * component from _chartWidth and _chartHeight. BeforeSolveInstance keeps the value lists on inputs
 * 9 and 12 in step before each solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using SD = System.Drawing;
using RalvoNix.Gh;
namespace RalvoNix.Charts
{
public class BarChartComponent : GH_Component
{
    /// <summary>
    /// Name/expression pairs given to ChartValueList.Sync for the orientation input at index 12;
    /// each expression is the integer that input expects.
    /// </summary>
    private static readonly (string Name, string Expression)[] Orientations =
    {
        ("Vertical", "0"),
        ("Horizontal", "1"),
    };

    /// <summary>
    /// Set from input 9 and clamped to 0–3 in SolveInstance; the attributes read it when drawing on
    /// the canvas.
    /// </summary>
    internal int _labelMode = 0;
    internal bool _horizontal = false;

    /// <summary>
    /// Name/expression pairs for the value_labels input at index 9, following the 0–3 meaning given
    /// in its description.
    /// </summary>
    static readonly (string Name, string Expression)[] LabelModes =
    {
        ("None", "0"),
        ("Values", "1"),
        ("% amounts", "2"),
        ("Both", "3"),
    };

    /// <summary>
    /// These fields keep the last solved inputs, so Render can redraw without a new solve; until
    /// the first solve the defaults shown here are used.
    /// </summary>
    internal string _title = "";
    internal List<string> _categories = new List<string>();
    internal List<string> _names = new List<string>();
    internal List<List<double>> _seriesData = new List<List<double>>();
    internal string _xLabel = "";
    internal string _yLabel = "";
    internal List<System.Drawing.Color> _colors = new List<System.Drawing.Color>();
    internal bool _gridLines = true;
    internal ChartStyle _style = ChartStyle.Dark;
    internal int _chartWidth = 400;
    internal int _chartHeight = 300;

    public BarChartComponent()
        : base("bar_chart", "BarChart",
               "Grouped bar chart rendered on the GH canvas.",
               "RalvoNix", "Charts") { }

    public override Guid ComponentGuid =>
        new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567802");

    protected override System.Drawing.Bitmap Icon => RalvoNixGhIcon.For("BarChart");

    /// <summary>
    /// Swaps in attributes that make room for the chart and draw it on the canvas.
    /// </summary>
    public override void CreateAttributes()
    {
        m_attributes = new BarChartAttributes(this);
    }

    /// <summary>
    /// Inputs are addressed by position everywhere: the Optional flags, the Sync calls and the
    /// DA.GetData indices in SolveInstance all rely on this order, so inserting a parameter moves
    /// them all.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
        p.AddTextParameter("title",       "T",  "Chart title",
                           GH_ParamAccess.item, "");
        p.AddTextParameter("categories",  "X",  "Category labels (same order as pie slices)", GH_ParamAccess.list);
        p.AddTextParameter("names",       "N",  "Series names",            GH_ParamAccess.list);
        p.AddNumberParameter("data",      "D",  "Data tree — one branch per series",
            GH_ParamAccess.tree);
        p.AddTextParameter("x_axis_label","XL", "Horizontal-axis label",
                           GH_ParamAccess.item, "");
        p.AddTextParameter("y_axis_label","YL", "Vertical-axis label",
                           GH_ParamAccess.item, "");
        p.AddColourParameter("colors",    "C",  "Per-bar / per-category colour (same list as pie)",
                              GH_ParamAccess.list);
        p.AddIntegerParameter("chart_width","W","Chart width px",
                           GH_ParamAccess.item, 400);
        p.AddIntegerParameter("chart_height","H","Chart height px",
                           GH_ParamAccess.item, 300);
        p.AddIntegerParameter("value_labels","VL","Bar labels: 0=none, 1=values, 2=% amounts, 3=both",
                           GH_ParamAccess.item, 0);
        p.AddBooleanParameter("grid_lines","GL", "Show grid lines",
                           GH_ParamAccess.item, true);
        p.AddTextParameter("ui_mode",     "UI", "\"dark\" or \"light\"",
                           GH_ParamAccess.item, "dark");
        p.AddIntegerParameter("orientation","O","0=vertical, 1=horizontal",
                            GH_ParamAccess.item, 0);
        // make title, categories, names and colors optional
        p[0].Optional = true;
        // The data tree at index 3 is left required.
        p[1].Optional = true;
        p[2].Optional = true;
        p[6].Optional = true;  // colors
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
        p.AddTextParameter("bar_chart",    "BC", "HTML <img> tag for the chart");
        p.AddTextParameter("bar_chart_png",       "PNG",
            "HTML <img> tag with embedded PNG for MolaUI");
    }

    /// <summary>
    /// Runs before each solve and syncs the value lists on inputs 9 and 12 with the given pairs and
    /// default 0.
    /// </summary>
    protected override void BeforeSolveInstance()
    {
        ChartValueList.Sync(Params.Input[9], LabelModes, 0);
        ChartValueList.Sync(Params.Input[12], Orientations, 0);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string title = "";       DA.GetData(0, ref title);
        var cats = new List<string>(); DA.GetDataList(1, cats);
        var names = new List<string>(); DA.GetDataList(2, names);
        GH_Structure<GH_Number> data; DA.GetDataTree(3, out data);
        string xl = "";          DA.GetData(4, ref xl);
        string yl = "";          DA.GetData(5, ref yl);
        var colors = new List<GH_Colour>();
        DA.GetDataList(6, colors);
        int chartWidth = 400;    DA.GetData(7, ref chartWidth);
        int chartHeight = 300;   DA.GetData(8, ref chartHeight);
        int labelModeInput = 0;  DA.GetData(9, ref labelModeInput);
        bool gridLines = true;   DA.GetData(10, ref gridLines);
        string mode = "dark";    DA.GetData(11, ref mode);
        int orientation = 0;     DA.GetData(12, ref orientation);

        // Each tree branch becomes one series, in path order, and null items become 0; for example
        // {0}:[1,2] and {1}:[3,null] give [[1,2],[3,0]].
        var seriesData = new List<List<double>>();
        if (data != null)
            foreach (var path in data.Paths)
            {
                var row = data.get_DataList(path);
                seriesData.Add(row.Select(n => n?.Value ?? 0).ToList());
            }

        _title       = title ?? "";
        _categories  = cats;
        _names       = names;
        _seriesData  = seriesData;
        _xLabel      = xl ?? "";
        _yLabel      = yl ?? "";
        // A null colour becomes Color.Empty, so list positions still line up with categories.
        _colors      = colors.Select(c => c?.Value ?? SD.Color.Empty).ToList();
        // Sets a minimum size of 100×80 px; a width of 50 becomes 100.
        _chartWidth  = Math.Max(100, chartWidth);
        _chartHeight = Math.Max(80, chartHeight);
        // Clamps to 0–3, so 7 becomes 3 and -1 becomes 0.
        _labelMode   = Math.Max(0, Math.Min(3, labelModeInput));
        _gridLines   = gridLines;
        // Any nonzero value counts as horizontal, negatives included.
        _horizontal  = orientation != 0;
        _style       = ChartStyle.FromMode(mode);
        // Forces Layout to run again with the new size fields, so the canvas box matches the
        // chart.
        m_attributes.ExpireLayout();
        m_attributes.PerformLayout();

        string pngImg = ChartRenderer.HtmlImgTag(
            ChartRenderer.RenderBarChartPngDataUri(
                _chartWidth, _chartHeight,
                _title, _categories, _names, _seriesData,
                _xLabel, _yLabel, _colors, _labelMode, _gridLines, _style, _horizontal),
            _chartWidth, _chartHeight,
            _title, "bar chart");

        DA.SetData(0, pngImg);
        DA.SetData(1, pngImg);
    }
}

/// <summary>
/// Canvas attributes that add a strip under the standard component and draw the bar chart from the
/// owner's fields.
/// </summary>
class BarChartAttributes : GH_ComponentAttributes
{
    private new BarChartComponent Owner => (BarChartComponent)base.Owner;

    public BarChartAttributes(BarChartComponent owner)
        : base(owner) { }

    /// <summary>
    /// Adds the chart height plus 6 px of padding and widens the box to the chart width. When it
    /// widens, output grips move right by the same amount so they stay on the edge; a base width of
    /// 120 with a chart width of 400 moves them by 280.
    /// </summary>
    protected override void Layout()
    {
        base.Layout();
        var r = Bounds;
        r.Height += Owner._chartHeight + 6;
        float dx = Owner._chartWidth - r.Width;
        r.Width = Math.Max(r.Width, Owner._chartWidth);
        if (dx > 0)
            foreach (var p in Owner.Params.Output) { var pb = p.Attributes.Bounds; pb.X += dx; p.Attributes.Bounds = pb; }
        Bounds = r;
    }

    protected override void Render(GH_Canvas canvas, SD.Graphics g, GH_CanvasChannel channel)
    {
        base.Render(canvas, g, channel);
        // Draws the chart only on the Objects channel, so other passes do not draw it again.
        if (channel != GH_CanvasChannel.Objects) return;

        float x = Bounds.Left + 2;
        // Starts at the top of the strip Layout added. The +3 below leaves 3 px above and below,
        // and the 2 px left inset with width minus 4 keeps the chart inside the border.
        float y = Bounds.Bottom - Owner._chartHeight - 6;

        float w = Math.Max(10, Owner._chartWidth  - 4);
        float h = Owner._chartHeight;

        var destRect = new SD.RectangleF(x, y + 3, w, h);

        // The Graphics object is shared with the canvas, so the smoothing mode is saved here and
        // put back after drawing.
        var prevSmoothing = g.SmoothingMode;
        g.SmoothingMode   = SmoothingMode.HighQuality;

        ChartRenderer.DrawBarChart(g, destRect,
            Owner._title, Owner._categories, Owner._names, Owner._seriesData,
            Owner._xLabel, Owner._yLabel, Owner._colors, Owner._labelMode, Owner._gridLines, Owner._style,
            Owner._horizontal);

        g.SmoothingMode = prevSmoothing;
    }
}
}
