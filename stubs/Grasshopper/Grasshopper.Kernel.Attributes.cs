// Stand-in for Grasshopper's object attributes and canvas: layout of Bounds and drawing with System.Drawing
// onto whatever Graphics the canvas carries (the host example renders onto a bitmap). An object's input grip is the
// middle of its left edge; a canvas shows a document.
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }

    /// <summary>The surface objects are drawn on.</summary>
    public class GH_Canvas
    {
        public Graphics Graphics { get; set; }
        public Kernel.GH_Document Document { get; set; }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool _layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes GetTopLevel => this;
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        /// <summary>Where wires come in: the middle of the left edge.</summary>
        public PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            Layout();
            _layoutExpired = false;
        }

        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(50, 20));

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (_layoutExpired) PerformLayout();
            Render(canvas, canvas.Graphics, channel);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
    }

    /// <summary>A parameter's attributes; a component's input or output reports the component as its top level.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_DocumentObject _parent;

        public GH_LinkedParamAttributes(IGH_Param owner, IGH_DocumentObject parent) : base(owner) { _parent = parent; }

        public override IGH_Attributes GetTopLevel => _parent?.Attributes ?? this;
    }

    /// <summary>A component box: inputs on the left, outputs on the right, the nickname in the middle.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        private const float RowHeight = 20f;

        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        private GH_Component Component => Owner as GH_Component;

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Component?.Params.Input.Count ?? 0, Component?.Params.Output.Count ?? 0));
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 120f, rows * RowHeight + 6f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects || Component == null) return;
            int rows = Math.Max(1, Math.Max(Component.Params.Input.Count, Component.Params.Output.Count));
            var box = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, rows * RowHeight + 6f);
            using (var fill = new SolidBrush(Color.FromArgb(200, 200, 200)))
            using (var edge = new Pen(Color.Black))
            using (var font = new Font(FontFamily.GenericSansSerif, 7f))
            using (var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.FillRectangle(fill, box);
                graphics.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
                foreach (var (param, i) in Component.Params.Input.Select((p, i) => (p, i)))
                    graphics.DrawString(param.NickName, font, Brushes.Black, box.X + 2, box.Y + 3 + i * RowHeight);
                foreach (var (param, i) in Component.Params.Output.Select((p, i) => (p, i)))
                    graphics.DrawString(param.NickName, font, Brushes.Black, box.Right - 30, box.Y + 3 + i * RowHeight);
                graphics.DrawString(Owner.NickName, font, Brushes.Black, box, centre);
            }
        }
    }
}
