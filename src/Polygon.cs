/*
 * Wraps a WPF Polygon, and through a second constructor the WPF Polyline used by the Polyline
 * subclass, as an editable shape. Vertices are copied out of the WPF shape on construction and
 * written back by Refresh, while a transparent copy underneath turns gold to highlight. The vertex
 * list is serialized several ways: XML property nodes with one point node per vertex, XAML and SVG
 * markup from device points, and an XML text form from world points that LoadXmlText reads back.
 * AddHandles gives each vertex a handle and each edge a midpoint insert handle before the base
 * class adds scale and rotate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IconCtrl
{
/// <summary>
/// Polygon (n points)
/// </summary>
    public class Polygon : PolyElement
    {
        /// <summary>
        /// Transparent outline under the shape, turned gold by Highlight.
        /// </summary>
        System.Windows.Shapes.Polygon _back;

        public Polygon(System.Windows.Shapes.Polygon elem, bool created = false) :
            base(elem)
        {
            System.Windows.Shapes.Polygon it = elem;
            int n = it.Points.Count;
            _points = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                _points.Add(new Point(it.Points[i].X, it.Points[i].Y));
            }
            // A newly created shape takes its stroke from the mapped "Color" brush.
            if (created)
            {
                it.Stroke = MappedBrush("Color");
            }
            InitializeAnchored(_points.Count);
            AddBack();
        }
        /// <summary>
        /// Constructor for polylines: it reads arrow heads from the Tag that Polyline.GenXaml
        /// writes, and skips AddBack, whose cast to a WPF Polygon would not fit this element;
        /// Polyline adds its own back outline.
        /// </summary>
        public Polygon(System.Windows.Shapes.Polyline elem, bool created = false) : base(elem)
        {
            System.Windows.Shapes.Polyline it = elem;
            int n = it.Points.Count;
            _points = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                _points.Add(new Point(it.Points[i].X, it.Points[i].Y));
            }
            if (created)
            {
                it.Stroke = MappedBrush("Color");
            }
            if ((string)it.Tag == "BothArrows" || (string)it.Tag == "StartArrow")
                AddArrow("ArrowAtStart", true);
            if ((string)it.Tag == "BothArrows" || (string)it.Tag == "EndArrow")
                AddArrow("ArrowAtEnd", true);
            InitializeAnchored(_points.Count);
        }

        /// <summary>
        /// The back outline gets the same PointCollection object as the shape and the same
        /// thickness, and index 0 puts it beneath the shape.
        /// </summary>
        protected override void AddBack()
        {
            System.Windows.Shapes.Polygon eln = (System.Windows.Shapes.Polygon)_element;
            _back = new System.Windows.Shapes.Polygon();
            _back.Points = eln.Points;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            Children.Insert(0, _back);
        }

        /// <summary>
        /// Replaces the world points from parallel x and y lists; y needs at least as many entries
        /// as x.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wpoints = new List<Point>();
            for (int i = 0; i < x.Count; i++)
                _wpoints.Add(new Point(x[i], y[i]));
        }

        /// <summary>
        /// The handle argument is not used; the whole outline is lit.
        /// </summary>
        public override void Highlight(bool bOn, Handle handle)
        {
            if (bOn)
            {
                _back.Stroke = Brushes.Gold;
            }
            else
                _back.Stroke = Brushes.Transparent;
        }

        /// <summary>
        /// Only a Polyline gets arrow heads. A head is created once from the first two or last two
        /// vertices and afterwards only hidden or shown, so the same object is reused across
        /// toggles.
        /// </summary>
        public override void AddArrow(string location, bool bAdd)
        {
            if (!(this is Polyline))
                return;
            if (location == "ArrowAtStart")
            {
                if (bAdd)
                {
                    if (_atstart == null)
                    {
                        _atstart = new ArrowHead(_points[0].X, _points[0].Y, _points[1].X, _points[1].Y, GetStroke(), true);
                        Children.Add(_atstart);
                    }
                    _atstart.Visibility = Visibility.Visible;
                }
                else
                {
                    if (_atstart != null)
                        _atstart.Visibility = Visibility.Hidden;
                }
            }
            else if (location == "ArrowAtEnd")
            {
                if (bAdd)
                {
                    if (_atend == null)
                    {
                        int n = _points.Count - 1;
                        _atend = new ArrowHead(_points[n].X, _points[n].Y, _points[n - 1].X, _points[n - 1].Y, GetStroke(), false);
                        Children.Add(_atend);
                    }
                    _atend.Visibility = Visibility.Visible;
                }
                else
                {
                    if (_atend != null)
                        _atend.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Builds the property node: type, stroke and fill as indexes from MatchProperty, arrow
        /// settings for polylines, then one fresh point node per vertex, which replaces _pointnodes
        /// so later edits write into these nodes.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string type = (this is Polyline ? "Polyline" : "Polygon");
            string stroke = GetStroke();
            string fill = GetFill(type);
            var it = base.GetXml(doc);
            AddAttribute(it, "type", type);
            int n0 = MatchProperty(doc, "Stroke", stroke);
            int n1 = MatchProperty(doc, "Fill", fill);
            AddAttribute(it, "stroke", n0.ToString());
            AddAttribute(it, "fill", n1.ToString());
            if (this is Polyline)
            {
                if (_atstart != null && _atstart.Visibility == System.Windows.Visibility.Visible)
                {
                    AddAttribute(it, "atstart", "True");
                    AddAttribute(it, "startarrowsize", (_atstart.GetSize() - 1).ToString());
                }
                else
                {
                    AddAttribute(it, "atstart", "False");
                    AddAttribute(it, "startarrowsize", "-1");
                }
                if (_atend != null && _atend.Visibility == System.Windows.Visibility.Visible)
                {
                    AddAttribute(it, "atend", "True");
                    AddAttribute(it, "endarrowsize", (_atend.GetSize() - 1).ToString());
                }
                else
                {
                    AddAttribute(it, "atend", "False");
                    AddAttribute(it, "endarrowsize", "-1");
                }
            }
            else
                AddAttribute(it, "arrowactive", "Collapsed");
            AddAttribute(it, "angleactive", "Collapsed");
            AddAttribute(it, "valueactive", "Collapsed");

            _pointnodes = new List<XmlNode>();
            for (int i = 0; i < _points.Count; i++)
            {
                XmlElement elemPnt = doc.CreateElement("point");
                AddAttribute(elemPnt, "name", "P" + i.ToString());
                AddAttribute(elemPnt, "x", _points[i].X.ToString());
                AddAttribute(elemPnt, "y", _points[i].Y.ToString());
                // Delete is hidden when only two points exist, matching the limit in DeletePoint.
                string del = "Visible";
                if (_points.Count <= 2)
                    del = "Collapsed";
                AddAttribute(elemPnt, "delete", del);
                it.AppendChild(elemPnt);
                _pointnodes.Add(elemPnt);
            }
            return it;
        }

        /// <summary>
        /// Re-reads coordinates from the node's "Points" text into the existing vertices, then
        /// redraws before the base update.
        /// </summary>
        public override void Update(XmlNode node)
        {
            string data = GetString(node, "Points");
            DataToPoints(data);
            Refresh();
            base.Update(node);
        }

        /// <summary>
        /// Clears the WPF shape's points and re-adds every vertex, so inserts and removals show up,
        /// then syncs the XML nodes.
        /// </summary>
        protected override void Refresh()
        {
            if (this is Polyline)
            {
                System.Windows.Shapes.Polyline el = (System.Windows.Shapes.Polyline)_element;
                el.Points.Clear();
                for (int i = 0; i < _points.Count; i++)
                    el.Points.Add(_points[i]);
            }
            else
            {
                System.Windows.Shapes.Polygon el = (System.Windows.Shapes.Polygon)_element;
                el.Points.Clear();
                for (int i = 0; i < _points.Count; i++)
                    el.Points.Add(_points[i]);
            }
            UpdateValues(0, 0);
        }

        /// <summary>
        /// Parses "x,y x,y" text with invariant culture into the current vertices; the count stays
        /// the same, extra numbers are ignored and fewer than two per vertex throw. Separators must
        /// be single, as GetPoints writes them, because "1, 2" splits into an empty entry that
        /// fails to parse.
        /// </summary>
        void DataToPoints(string data)
        {
            var ss = data.Split(new Char[] { ',', ' ' });
            int n = _points.Count;
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                var p = _points[i];
                p.X = double.Parse(ss[k++], CultureInfo.InvariantCulture.NumberFormat);
                p.Y = double.Parse(ss[k++], CultureInfo.InvariantCulture.NumberFormat);
                _points[i] = p;
            }
        }

        /// <summary>
        /// Appends to any existing world points rather than replacing them. The pair count is half
        /// the split length, so a trailing separator is harmless: "0,0 10,0 " splits into five
        /// entries, giving two points.
        /// </summary>
        void DataToWPoints(string data)
        {
            var ss = data.Split(new Char[] { ',', ' ' });
            int n = ss.Length / 2;
            if (_wpoints == null)
                _wpoints = new List<Point>();
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                Point p = new Point();
                p.X = double.Parse(ss[k++], CultureInfo.InvariantCulture.NumberFormat);
                p.Y = double.Parse(ss[k++], CultureInfo.InvariantCulture.NumberFormat);
                _wpoints.Add(p);
            }
        }

        /// <summary>
        /// Uses device coordinates; both arguments are unused here.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            return "<Polygon" +
                          " Points=\"" + GetPoints() + "\"" +
                          SimpleProperty() +
                          ">" +
                          GradientFill("Polygon") +
                    "</Polygon>";
        }

        /// <summary>
        /// Gradient fills become a url reference to an id chosen from keywords in the fill name,
        /// and a radial keyword wins over a linear one, so a name with both "Vertical" and "Top"
        /// gives topradial. Fills starting with '@' or '#' go through ConvBinding instead.
        /// </summary>
        public override string GenSvg()
        {
            string userSpace = "";
            if (_fill != "----" && _fill != "None" && _fill[0] != '@' && _fill[0] != '#')
            {
                if (_fill.Contains("Vertical")) userSpace = "lineary";
                else if (_fill.Contains("Horizontal")) userSpace = "linearx";
                if (_fill.Contains("Bottom")) userSpace = "bottomradial";
                else if (_fill.Contains("Top")) userSpace = "topradial";
                else if (_fill.Contains("Left")) userSpace = "leftradial";
                else if (_fill.Contains("Right")) userSpace = "rightradial";
            }
            string t = "<polygon ";
            t += "points=\"" + GetPoints() + "\" ";
            // Any set stroke is written as black; with a gradient and no stroke, stroke none is
            // written explicitly.
            if (_stroke != null && _stroke != "----" && _stroke != "None")
            {
                t += "stroke=\"black\" ";
            }
            else if (userSpace != "")
                t += "stroke=\"none\" ";
            if (userSpace != "")
            {
                t += "fill=\"url(#" + userSpace;
                t += ")\" ";
            }
            else if (_fill != null && (_fill[0] == '@' || _fill[0] == '#'))
            {
                t += "fill=\"" + ConvBinding(_fill) + "\" ";
            }
            t += "/>";
            return t;
        }

        /// <summary>
        /// Uses the runtime type name, so a Polyline writes &lt;Polyline&gt;, and world points, the
        /// form LoadXmlText parses back.
        /// </summary>
        public override string GenXmlText()
        {
            string t = "<" + this.GetType().Name +
                           " Points=\"" + GetWPoints() + "\"" +
                           SimpleProperty() +
                           ">" +
                       "</" + this.GetType().Name + ">";
            return t;
        }

        /// <summary>
        /// Loads only the Points attribute, into the world points.
        /// </summary>
        public override void LoadXmlText(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            string data = doc.DocumentElement.Attributes["Points"].Value.TrimEnd();

            DataToWPoints(data);
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot: (1.5, 2) and (3, 4) give "1.5,2 3,4
        /// " with a trailing space.
        /// </summary>
        protected string GetPoints()
        {
            string data = "";
            for (int i = 0; i < _points.Count; i++)
            {
                data += _points[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," +
                        _points[i].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
            }
            return data;
        }

        protected string GetWPoints()
        {
            string data = "";
            for (int i = 0; i < _wpoints.Count; i++)
            {
                data += _wpoints[i].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," +
                        _wpoints[i].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
            }
            return data;
        }

        /// <summary>
        /// The first vertex; needs at least one point.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _points[0].X;
            y = _points[0].Y;
        }

        public override void EndResize(string handle)
        {
            base.EndResize(handle);         // the points scaled or rotated first, then the heads
            if (this is Polyline)
            {
                if (_atstart != null) _atstart.Move(_points[0].X, _points[0].Y, _points[1].X, _points[1].Y);
                if (_atend != null)
                {
                    int i = _points.Count - 1;
                    _atend.Move(_points[i].X, _points[i].Y, _points[i - 1].X, _points[i - 1].Y);
                }
            }
        }

        /// <summary>
        /// Resize may rewrite the handle, but only this method's own copy of it; the caller's
        /// string is unchanged.
        /// </summary>
        public override void HandleMove(string handle, double x, double y)
        {
            Resize(ref handle, x, y);
        }

        /// <summary>
        /// Sentinels of ±1e30 are replaced by the first vertex; with no points the box stays
        /// inverted and its center comes out as 0.
        /// </summary>
        protected override void GetDimension()
        {
            _minx = _miny = 1e30;
            _maxx = _maxy = -1e30;
            for (int i = 0; i < _points.Count; i++)
            {
                if (_points[i].X < _minx) _minx = _points[i].X;
                if (_points[i].Y < _miny) _miny = _points[i].Y;
                if (_points[i].X > _maxx) _maxx = _points[i].X;
                if (_points[i].Y > _maxy) _maxy = _points[i].Y;
            }
        }
        /// <summary>
        /// Vertex handles are named by index and carry the vertex's tag; between consecutive
        /// vertices an insert handle "iN" sits at the edge midpoint, N being the index the new
        /// vertex would take.
        /// </summary>
        public override void AddHandles()
        {
            double px = 0, py = 0;
            for (int i = 0; i < _points.Count; i++)
            {
                if (i > 0)
                {
                    // A vertex within 1e-5 of the previous handled one gets neither an insert
                    // handle nor its own handle, and px, py keep the earlier position.
                    if (Math.Abs(_points[i].X - px) < 1e-5 &&
                        Math.Abs(_points[i].Y - py) < 1e-5)
                        continue;
                    AddHandle("i" + i.ToString(),
                      (px + _points[i].X) / 2, (py + _points[i].Y) / 2, null, 2);
                }
                AddHandle(i.ToString(), px = _points[i].X, py = _points[i].Y, _anchored[i], 1);
            }
            // A closed polygon also gets an insert handle on the closing edge: a triangle gets i3
            // between P2 and P0, and inserting at index 3 appends.
            if (!(this is Polyline))
            {
                AddHandle("i" + _points.Count.ToString(),
                        (px + _points[0].X) / 2, (py + _points[0].Y) / 2, null, 2);
            }

            base.AddHandles();
        }
    }
}
