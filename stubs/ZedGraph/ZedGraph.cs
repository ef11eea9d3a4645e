// Stand-in for the ZedGraph charting library, which the package registry here does not serve.
// It holds only the members SelsaRa calls and draws for real: a ZedGraphControl paints its
// GraphPane's title and each curve as a line scaled to the curve's points.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZedGraph
{
    public class GapLabel
    {
        public string Text;
        public bool IsVisible = true;

        public GapLabel(string text)
        {
            Text = text;
        }
    }

    public class LineItem
    {
        public GapLabel Label;
        public Color Color = Color.Blue;
        public List<PointF> Points = new List<PointF>();

        public LineItem(string label)
        {
            Label = new GapLabel(label);
        }

        public void AddPoint(double x, double y)
        {
            lock (Points) Points.Add(new PointF((float)x, (float)y));
        }

        public void Clear()
        {
            lock (Points) Points.Clear();
        }
    }

    public class GraphPane
    {
        public GapLabel Title = new GapLabel("");
        public List<LineItem> CurveList = new List<LineItem>();
    }

    public class ZedGraphControl : Control
    {
        public GraphPane GraphPane = new GraphPane();

        public ZedGraphControl()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// This stub scales each curve to its own minimum and maximum on every paint and draws only
        /// a frame, legend and end labels, all curves' labels at the same spots; ZedGraph instead
        /// draws every curve against shared scaled axes with ticks.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int top = 4;
            if (GraphPane.Title.IsVisible && !string.IsNullOrEmpty(GraphPane.Title.Text))
            {
                g.DrawString(GraphPane.Title.Text, Font, Brushes.Black, 4, top);
                top += Font.Height + 4;
            }
            Rectangle plot = new Rectangle(50, top + Font.Height * GraphPane.CurveList.Count, Width - 60, Height - top - Font.Height * (GraphPane.CurveList.Count + 2) - 8);
            if (plot.Width < 10 || plot.Height < 10) return;
            g.DrawRectangle(Pens.Gray, plot);
            int legend = 0;
            foreach (LineItem curve in GraphPane.CurveList)
            {
                PointF[] pts;
                lock (curve.Points) pts = curve.Points.ToArray();
                using (Pen pen = new Pen(curve.Color))
                {
                    g.DrawString(curve.Label.Text, Font, new SolidBrush(curve.Color), 50, top + Font.Height * legend++);
                    if (pts.Length < 2) continue;
                    float xMin = pts.Min(p => p.X), xMax = pts.Max(p => p.X), yMin = pts.Min(p => p.Y), yMax = pts.Max(p => p.Y);
                    float xSpan = xMax > xMin ? xMax - xMin : 1, ySpan = yMax > yMin ? yMax - yMin : 1;
                    g.DrawString(yMax.ToString("G4"), Font, Brushes.Black, 2, plot.Top);
                    g.DrawString(yMin.ToString("G4"), Font, Brushes.Black, 2, plot.Bottom - Font.Height);
                    g.DrawString(xMax.ToString("0.0") + "s", Font, Brushes.Black, plot.Right - 40, plot.Bottom + 2);
                    PointF[] scaled = pts.Select(p => new PointF(plot.Left + (p.X - xMin) / xSpan * plot.Width,
                                                                 plot.Bottom - (p.Y - yMin) / ySpan * plot.Height)).ToArray();
                    g.DrawLines(pen, scaled);
                }
            }
        }
    }
}
