/*
 * Snaps a selected port onto the outline of the icon's drawing. It gathers geometry from the
 * panel's Element children and from Elements inside Layer children, skipping ports, then
 * intersects that outline with a horizontal and a vertical line through the pointer. The nearest
 * crossing sets the port's position and access side. The outline is built on the first Selected
 * call and rebuilt only after Reset.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IconCtrl
{
    public class PortLocator
    {
        private Canvas _panel;
        private System.Windows.Shapes.Path m_path;
        private Port m_port;
        private Pen m_pen;
        private TransformGroup m_transformgroup;
        private bool _generated;

        public PortLocator(Canvas root)
        {
            _panel = root;
            // A thin 0.1 pen widens both geometries, so their intersection yields small regions at
            // the crossings.
            m_pen = new Pen(Brushes.Black, 0.1);
        }

        public void Reset()
        {
            _generated = false;
        }

        public void Selected(Port port)
        {
            if (!_generated)
            {
                GenGeometry();
                _generated = true;
            }
            m_port = port;
        }

        /// <summary>
        /// mindelta is shared by both searches, so the vertical search only succeeds with a
        /// crossing nearer than the horizontal one, and a vertical hit is then preferred. With the
        /// pointer at (5, 5), an edge at x 8 and another at y 20, the horizontal search takes about
        /// 8 (delta 3), the vertical search finds nothing nearer, and the port moves to about (8,
        /// 5).
        /// </summary>
        public void MovePort(Point p)
        {
            double mindelta = 1000;
            double x = p.X;
            bool sideX;
            bool bFoundX = GetIntersection(-1000, p.Y, 1000, p.Y,
            ref x, out sideX, false, ref mindelta);

            double y = p.Y;
            bool sideY;
            bool bFoundY = GetIntersection(p.X, 1000, p.X, -1000,
            ref y, out sideY, true, ref mindelta);

            if (bFoundY ||
                bFoundX)
            {
                if (bFoundY)
                {
                    m_port.Move(p.X, y);
                    // 3 when the crossing is the topmost one found, 4 otherwise; the horizontal
                    // case gives 1 for the leftmost and 2 otherwise.
                    m_port.AccessSide = sideY ? 3 : 4;
                }
                else if (bFoundX)
                {
                    m_port.Move(x, p.Y);
                    m_port.AccessSide = sideX ? 1 : 2;
                }
            }
        }

        /// <summary>
        /// Each intersected figure gives one coordinate, its left edge on a horizontal line or its
        /// top on a vertical one. The coordinate nearest p replaces p only if it beats mindelta.
        /// side is true when that coordinate lies nearer the smallest one found than the largest.
        /// </summary>
        private bool GetIntersection(double x1, double y1, double x2, double y2, ref double p, out bool side, bool ypos, ref double mindelta)
        {
            side = false;
            LineGeometry line = new LineGeometry();
            line.StartPoint = new Point(x1, y1);
            line.EndPoint = new Point(x2, y2);

            PathGeometry ppg = m_path.Data.GetWidenedPathGeometry(m_pen);
            ppg.Transform = m_transformgroup;

            PathGeometry lpg = line.GetWidenedPathGeometry(m_pen);
            CombinedGeometry c = new CombinedGeometry(GeometryCombineMode.Intersect, ppg, lpg);
            PathGeometry p1 = c.GetFlattenedPathGeometry();
            if (p1.Figures.Count == 0)
                return false;

            double minp = double.NaN;
            double distance = 1000;
            double maxp = -1000;

            for (int i = 0; i < p1.Figures.Count; i++)
            {
                Rect r = new PathGeometry(new PathFigure[] { p1.Figures[i] }).Bounds;
                double d;
                if (ypos)
                    d = r.Top;
                else
                    d = r.Left;
                if (d > maxp) maxp = d;
                if (d < distance) distance = d;
                if (Math.Abs(d - p) < mindelta)
                {
                    minp = d;
                    mindelta = Math.Abs(d - p);
                }
            }
            if (double.IsNaN(minp))
                return false;
            p = minp;
            side = Math.Abs(minp - distance) < Math.Abs(minp - maxp);
            return true;
        }

        /// <summary>
        /// The group takes the panel's RenderTransform so its coordinates match those of the panel.
        /// </summary>
        public void GenGeometry()
        {
            GeometryGroup gg = new GeometryGroup();
            gg.Transform = _panel.RenderTransform;
            GenCanvasGeometry(_panel, gg);
            m_path = new System.Windows.Shapes.Path();
            m_path.Stroke = Brushes.Red;
            m_path.StrokeThickness = 1;
            m_path.Data = gg;
        }

        public void ShowPath()
        {
            // Shows the gathered outline in red on the panel.
            _panel.Children.Add(m_path);
        }

        private void GenCanvasGeometry(Canvas root, GeometryGroup gg)
        {
            foreach (UIElement el in root.Children)
            {
                if (el is Port)
                    continue;
                else if (el is Layer)
                {
                    foreach (UIElement cel in ((Layer)el).Children)
                    {
                        if (cel is Element)
                        {
                            ((Element)cel).GenGeometry(gg);
                        }
                    }
                }
                else if (el is Element)
                {
                    ((Element)el).GenGeometry(gg);
                }
            }
        }
    }
}
