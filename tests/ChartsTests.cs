/*
 * Exercises the line, bar and pie chart components end to end. Each test pins inputs through Host,
 * solves the component in a fresh document and checks that the named chart output and the PNG
 * output carry the same <img> tag. The PNG inside that tag is decoded to check its pixel size.
 * PixelsUnderComponent renders the component's canvas attributes to confirm the chart is also
 * drawn below the component box. The last two tests wire a GH_ValueList into the label input and
 * check that solving rebuilds that list.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using RalvoNix.Charts;
using Xunit;
using static RalvoNix.Tests.Host;

namespace RalvoNix.Tests
{
    public class ChartsTests
    {
        /// <summary>Decodes the PNG in an &lt;img&gt; tag's data URI.</summary>
        private static Bitmap ImgPng(object tag)
        {
            // The pattern is anchored at the start, so the tag must begin with the img element.
            // The group takes the base64 payload up to the closing quote of src.
            var m = Regex.Match((string)tag, "^<img src=\"data:image/png;base64,([^\"]+)\"");
            Assert.True(m.Success, "not an <img> tag with a PNG data URI");
            // The MemoryStream is left open on purpose, because a GDI+ Bitmap built from a stream
            // needs that stream for the bitmap's whole lifetime.
            return new Bitmap(new MemoryStream(Convert.FromBase64String(m.Groups[1].Value)));
        }

        /// <summary>
        /// Checks that the solve raised no errors and produced exactly one chart tag. It then
        /// checks that the PNG output holds the identical tag, and that the decoded image is w by h
        /// pixels.
        /// </summary>
        private static void AssertChart(GH_Component c, string output, int w, int h)
        {
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            var tag = Out(c, output).Single();
            Assert.Equal(tag, Out(c, "PNG").Single());
            using (var png = ImgPng(tag))
                Assert.Equal(new Size(w, h), png.Size);
        }

        /// <summary>Renders the component's canvas and counts coloured pixels below the component box.</summary>
        private static int PixelsUnderComponent(GH_Component c, int chartHeight)
        {
            // PerformLayout must run first so that Bounds covers the component box plus the chart
            // drawn beneath it.
            var a = c.Attributes;
            a.PerformLayout();
            // The bitmap reaches 600 px right of the component and 10 px below it. Its 32-bit ARGB
            // format starts fully transparent, so any alpha above zero means something was drawn.
            using (var bmp = new Bitmap((int)a.Bounds.Right + 600, (int)a.Bounds.Bottom + 10, PixelFormat.Format32bppArgb))
            {
                // Every canvas channel is rendered in enum order, as a canvas would, so wires,
                // objects and overlays all land in the same image.
                using (var g = Graphics.FromImage(bmp))
                    foreach (GH_CanvasChannel ch in Enum.GetValues(typeof(GH_CanvasChannel)))
                        a.RenderToCanvas(new GH_Canvas { Graphics = g }, ch);
                // Counting starts chartHeight above the bottom of the bounds, which is where the
                // chart strip begins. Only every fourth pixel is sampled in each direction, so a
                // count of 1000 stands for about 16000 drawn pixels.
                int top = (int)(a.Bounds.Bottom - chartHeight), n = 0;
                for (int y = top; y < bmp.Height; y += 4)
                    for (int x = 0; x < bmp.Width; x += 4)
                        if (bmp.GetPixel(x, y).A != 0) n++;
                return n;
            }
        }

        [Fact]
        public void LineChart_RendersTwoSeriesToPngAndCanvas()
        {
            var c = new LineChartComponent();
            Set(c, "T", "Resistance");
            Set(c, "N", "A", "B");
            // Two branches in D give two series, which the check on _seriesData counts.
            SetTree(c, "D", new[] { 1.0, 4, 9 }, new[] { 2.0, 3, 5 });
            Set(c, "K", 1.0, 2, 3);
            Set(c, "W", 320);
            Set(c, "H", 200);
            Set(c, "UI", "light");
            Solve(c);
            AssertChart(c, "LC", 320, 200);
            Assert.Equal(2, c._seriesData.Count);
            Assert.Same(ChartStyle.Light, c._style);
            Assert.True(PixelsUnderComponent(c, 200) > 1000);
        }

        [Fact]
        public void BarChart_HorizontalWithLabels()
        {
            var c = new BarChartComponent();
            Set(c, "X", "Hull", "Keel");
            SetTree(c, "D", new[] { 10.0, 20 });
            Set(c, "W", 300);
            Set(c, "H", 240);
            // The label input gets 7, and the check below expects label mode 3.
            Set(c, "VL", 7);
            // O = 1 is expected to switch the bars to horizontal.
            Set(c, "O", 1);
            Solve(c);
            AssertChart(c, "BC", 300, 240);
            Assert.Equal(3, c._labelMode);
            Assert.True(c._horizontal);
            Assert.True(PixelsUnderComponent(c, 240) > 1000);
        }

        [Fact]
        public void PieChart_RendersSlices_AndSmallSizesAreClamped()
        {
            var c = new PieChartComponent();
            Set(c, "L", "Hull", "Rig");
            Set(c, "V", 3.0, 1.0);
            // Width and height of 50 are below the chart's minimum; AssertChart expects them
            // raised to 100 by 80.
            Set(c, "W", 50);
            Set(c, "H", 50);
            // For a pie, label input 3 is expected to end up as label mode 4.
            Set(c, "VL", 3);
            Solve(c);
            AssertChart(c, "PC", 100, 80);
            Assert.Equal(4, c._labelMode);
        }

        [Fact]
        public void PieChart_WithNoPositiveValues_StillDrawsAChart()
        {
            var c = new PieChartComponent();
            // W and H are not set here, so the 400 by 300 checked below is the default size. The
            // chart must still render when no value is positive.
            Set(c, "V", 0.0, -2.0);
            Solve(c);
            AssertChart(c, "PC", 400, 300);
        }

        [Fact]
        public void ValueListWiredToBarLabels_IsRefilledInDropDownKeepingTheChoice()
        {
            var list = new GH_ValueList();
            // The list starts with foreign item names and the value 2 selected, in CheckList mode.
            // This lets the test see that solving replaces the items, switches the mode, and keeps
            // the choice by its expression.
            list.ListItems.Add(new GH_ValueListItem("pct", "2"));
            list.ListItems.Add(new GH_ValueListItem("none", "0"));
            list.SelectItem(0);
            list.ListMode = GH_ValueListMode.CheckList;
            var bar = new BarChartComponent();
            SetTree(bar, "D", new[] { 1.0 });
            In(bar, "VL").AddSource(list);
            Solve(list, bar);
            Assert.Equal(new[] { "None", "Values", "% amounts", "Both" }, list.ListItems.Select(i => i.Name));
            Assert.Equal(GH_ValueListMode.DropDown, list.ListMode);
            // The selection survives the rebuild by matching expression 2, so it now shows the bar
            // name "% amounts".
            Assert.Equal("% amounts", list.FirstSelectedItem.Name);
            Assert.Equal(2, bar._labelMode);
        }

        [Fact]
        public void ValueListWiredToPieLabels_UsesPieModes()
        {
            var list = new GH_ValueList();
            list.ListItems.Add(new GH_ValueListItem("names and values", "4"));
            list.SelectItem(0);
            var pie = new PieChartComponent();
            Set(pie, "V", 1.0);
            In(pie, "VL").AddSource(list);
            Solve(list, pie);
            // Pie modes are 0, 1, 2 and 4, with no 3. The selected expression 4 maps to the pie's
            // own name checked next.
            Assert.Equal(new[] { "0", "1", "2", "4" }, list.ListItems.Select(i => i.Expression));
            Assert.Equal("Category names + values", list.FirstSelectedItem.Name);
        }
    }
}
