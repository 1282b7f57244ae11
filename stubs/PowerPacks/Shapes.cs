// Stand-in for the line shapes of Microsoft.VisualBasic.PowerPacks (Visual Basic Power Packs;
// not served by any registry). Only what the forms use: a ShapeContainer control that paints
// its LineShapes on a transparent background.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.VisualBasic.PowerPacks
{
    public abstract class Shape : Component
    {
        Color borderColor = SystemColors.WindowText;
        int borderWidth = 1;
        internal ShapeContainer Parent;

        public string Name { get; set; }
        public Color BorderColor { get => borderColor; set { borderColor = value; Parent?.Invalidate(); } }
        public int BorderWidth { get => borderWidth; set { borderWidth = value; Parent?.Invalidate(); } }
        internal abstract void Draw(Graphics g);
    }

    public class LineShape : Shape
    {
        public int X1 { get; set; }
        public int Y1 { get; set; }
        public int X2 { get; set; }
        public int Y2 { get; set; }

        internal override void Draw(Graphics g)
        {
            using (var pen = new Pen(BorderColor, BorderWidth))
                g.DrawLine(pen, X1, Y1, X2, Y2);
        }
    }

    /// <summary>
    /// Only AddRange sets Parent and repaints; a shape added by inherited List members such as Add
    /// gets no Parent, so its changes never repaint, whereas PowerPacks sets the container on every
    /// add.
    /// </summary>
    public class ShapeCollection : List<Shape>
    {
        readonly ShapeContainer owner;
        internal ShapeCollection(ShapeContainer owner) { this.owner = owner; }

        public void AddRange(Shape[] shapes)
        {
            foreach (var s in shapes) s.Parent = owner;
            base.AddRange(shapes);
            owner.Invalidate();
        }
    }

    public class ShapeContainer : UserControl
    {
        public ShapeContainer()
        {
            Shapes = new ShapeCollection(this);
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public ShapeCollection Shapes { get; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (var s in Shapes) s.Draw(e.Graphics);
        }
    }
}
