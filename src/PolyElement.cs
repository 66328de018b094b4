/*
 * Shared editing logic for shapes built from a list of vertices. A device-space point list drives
 * the drawn WPF shape, and a world-space list is converted to and from it through a ViewCoeff. An
 * XML node per vertex mirrors the coordinates in the element's data node. Handle drags reach
 * Resize, which inserts a vertex from a midpoint handle, moves one vertex, or previews scale and
 * rotation with a render transform that EndResize then bakes into the points. AddHandles must run
 * before a scale or rotate drag, since it sets the bounding-box center those transforms pivot on,
 * and subclasses supply Refresh and GetDimension.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IconCtrl
{
/// <summary>
/// Polyline, Polygon, PolyCurve
/// </summary>
    public class PolyElement : Element
    {
        /// <summary>
        /// Vertices in device coordinates, as drawn; index i lines up with _anchored[i],
        /// _pointnodes[i] and, through conversion, _wpoints[i].
        /// </summary>
        internal List<Point> _points;
        // the tag marks, which HistoryPolygon keeps with the points
        internal List<string> Anchored
        {
            get { return _anchored; }
            set { _anchored = value; }
        }
        /// <summary>
        /// World-coordinate copy of the vertices; WcToDvc and DvcToWc do nothing while it is null.
        /// </summary>
        internal List<Point> _wpoints;
        /// <summary>
        /// One XML point node per vertex, written by index, so the list needs at least as many
        /// entries as _points whenever a data node exists.
        /// </summary>
        protected List<XmlNode> _pointnodes;
        /// <summary>
        /// Bounding box filled by GetDimension; AddHandles derives the pivot and handle positions
        /// from it.
        /// </summary>
        protected double _minx;
        protected double _miny;
        protected double _maxx;
        protected double _maxy;
        /// <summary>
        /// _cx/_cy is the bounding-box center, the pivot for scale and rotate; _px/_py is where the
        /// scale handle sits and _qx/_qy where the rotate handle sits, all set in AddHandles.
        /// </summary>
        double _cx;
        double _cy;
        double _px;
        double _py;
        double _qx;
        double _qy;
        /// <summary>
        /// True between StartResize and EndResize of a rotate drag; it stops ShowRotateHandle from
        /// adding or removing the guide mid-drag.
        /// </summary>
        bool _dragStarted;

        public PolyElement() { }

        public PolyElement(UIElement element) : base(element) { }

        /// <summary>
        /// Only widens the bounds passed in and never resets them, so the caller seeds them; with
        /// no points they come back unchanged.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx,
            ref double miny, ref double maxy)
        {
            for (int i = 0; i < _points.Count; i++)
            {
                if (_points[i].X < minx) minx = _points[i].X; if (_points[i].X > maxx) maxx = _points[i].X;
                if (_points[i].Y < miny) miny = _points[i].Y; if (_points[i].Y > maxy) maxy = _points[i].Y;
            }
        }

        public override void Move(double dx, double dy)
        {
            // Point is a struct, so each vertex is copied, shifted and written back; changing the
            // copy alone would leave the list untouched.
            for (int i = 0; i < _points.Count; i++)
            {
                var p = _points[i];
                p.X += dx;
                p.Y += dy;
                _points[i] = p;
            }
            // Redraw first, then re-aim the arrow heads: the start head takes P0 and P1, the end
            // head the last vertex and the one before it, so a polyline needs at least two points
            // here.
            Refresh();
            base.Move(dx, dy);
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

        public override void Resize(ref string handle, double x, double y)
        {
            RevConvCoord(ref x, ref y);
            // Handle names: "scale" and "rotate" only adjust the preview transform, "iN" is a
            // midpoint handle that inserts vertex N, and a bare number moves that vertex.
            if (handle == "scale")
            {
                Scale(x, y);
                return;
            }
            else if (handle == "rotate")
            {
                Rotate(x, y);
                return;
            }
            else if (handle[0] == 'i')
            {
                // For "i3" this inserts a deletable vertex at index 3 under the pointer, so the
                // old P3 becomes P4.
                int ith = int.Parse($"{handle.Substring(1)}");
                InsertPoint(ith, x, y, deletable: true);
                // A PolyCurve also gets a non-deletable point right after the new one, at the
                // midpoint of the new vertex's two neighbours, and its handles are rebuilt because
                // every index after the insertion shifted.
                if (this is PolyCurve)
                {
                    x = (_points[ith - 1].X + _points[ith + 1].X) / 2;
                    y = (_points[ith - 1].Y + _points[ith + 1].Y) / 2;
                    InsertPoint(ith + 1, x, y, deletable: false);
                    Delete();           // the old handles leave their anchors; the new ones take the tags
                    ClearHandles();
                    AddHandles();
                    RestoreTags();
                }
                // Strip the prefix so the code below treats the new vertex as an ordinary vertex
                // handle; since handle is ref, the caller's variable gets the bare index too.
                handle = handle.Substring(1);
            }
            int i = int.Parse($"{handle}");
            var p = _points[i];
            p.X = x; p.Y = y;
            _points[i] = p;
            if (this is PolyCurve)
            {
                // A Cloud's last point is moved together with P0, keeping both at the same spot.
                if (this is Cloud && i == _points.Count - 1)
                {
                    var pp = _points[0];
                    pp.X = x; pp.Y = y;
                    _points[0] = pp;
                }
                Refresh();
            }
            else
            {
                // Polylines and polygons are patched in place at index i instead of rebuilding the
                // whole point collection.
                if (this is Polyline)
                    ((System.Windows.Shapes.Polyline)_element).Points[i] = _points[i];
                else
                    ((System.Windows.Shapes.Polygon)_element).Points[i] = _points[i];
                base.EndResize(handle);
            }
            UpdateValues(0, 0);
        }

        /// <summary>
        /// Installs a fresh transform pivoting on the bounding-box center for the drag's live
        /// preview; Scale and Rotate cast _element.RenderTransform to that type, so this must run
        /// before them. Vertex handles need no setup.
        /// </summary>
        public override void StartResize(string handle)
        {
            if (handle == "rotate")
            {
                _dragStarted = true;
                RotateTransform trans = new RotateTransform();
                trans.CenterX = _cx;
                trans.CenterY = _cy;
                _element.RenderTransform = trans;
            }
            else if (handle == "scale")
            {
                ScaleTransform trans = new ScaleTransform();
                trans.CenterX = _cx;
                trans.CenterY = _cy;
                _element.RenderTransform = trans;
            }
        }

        /// <summary>
        /// Bakes the preview transform into the vertices and resets the render transform to
        /// identity, so the shape stays where it was drawn but with real coordinates.
        /// </summary>
        public override void EndResize(string handle)
        {
            if (handle == "scale" || handle == "rotate")
            {
                if (handle == "rotate")
                {
                    _dragStarted = false;
                    ShowRotateHandle(false);
                    RotateTransform trans = (RotateTransform)_element.RenderTransform;
                    // Rotation uses the standard matrix in radians around the center: at 90° a
                    // vertex 10 right of the center lands 10 below it, which is clockwise on a
                    // y-down canvas.
                    double angle = trans.Angle * Math.PI / 180;
                    _element.RenderTransform = Transform.Identity;
                    for (int i = 0; i < _points.Count; i++)
                    {
                        var p = _points[i];
                        double dx = p.X - _cx, dy = p.Y - _cy;
                        p.X = dx * Math.Cos(angle) - dy * Math.Sin(angle) + _cx;
                        p.Y = dx * Math.Sin(angle) + dy * Math.Cos(angle) + _cy;
                        _points[i] = p;
                    }
                }
                else
                {
                    var trans = (ScaleTransform)_element.RenderTransform;
                    double gx = trans.ScaleX;
                    double gy = trans.ScaleY;
                    _element.RenderTransform = Transform.Identity;
                    for (int i = 0; i < _points.Count; i++)
                    {
                        var p = _points[i];
                        // Scale factors apply from the center: with _cx = 50 and ScaleX = 2, a
                        // vertex at x 60 moves to 70.
                        p.X = (p.X - _cx) * gx + _cx;
                        p.Y = (p.Y - _cy) * gy + _cy;
                        _points[i] = p;
                    }
                }
                // Push the new coordinates into the WPF shape; a PolyCurve rebuilds its geometry
                // instead.
                if (this is PolyCurve)
                    Refresh();
                else if (this is Polyline)
                {
                    System.Windows.Shapes.Polyline it = (System.Windows.Shapes.Polyline)_element;
                    for (int i = 0; i < _points.Count; i++)
                        it.Points[i] = _points[i];
                }
                else
                {
                    System.Windows.Shapes.Polygon it = (System.Windows.Shapes.Polygon)_element;
                    for (int i = 0; i < _points.Count; i++)
                        it.Points[i] = _points[i];
                }
            }
            UpdateValues(0, 0);
        }

        System.Windows.Shapes.Ellipse _centerPoint;
        System.Windows.Shapes.Line _dragLine;
        /// <summary>
        /// Shows or hides a red 4×4 dot at the pivot and a dashed line from it to the rotate
        /// handle; both are created once and reused. It is ignored during a rotate drag, so the
        /// guide stays up until EndResize hides it.
        /// </summary>
        public void ShowRotateHandle(bool show)
        {
            if (_dragStarted) return;
            if (show)
            {
                if (_centerPoint == null)
                {
                    _centerPoint = new System.Windows.Shapes.Ellipse();
                    _centerPoint.Width = 4;
                    _centerPoint.Height = 4;
                    _centerPoint.Fill = Brushes.Red;
                }
                // Offset by half the dot's size so it is centered on the pivot.
                Canvas.SetLeft(_centerPoint, _cx - 2);
                Canvas.SetTop(_centerPoint, _cy - 2);
                if (_dragLine == null)
                {
                    _dragLine = new System.Windows.Shapes.Line();
                    _dragLine.Stroke = Brushes.Red;
                    DoubleCollection dc = new DoubleCollection();
                    dc.Add(6);
                    dc.Add(3);
                    _dragLine.StrokeDashArray = dc;
                }
                _dragLine.X1 = _cx;
                _dragLine.Y1 = _cy;
                _dragLine.X2 = _qx;
                _dragLine.Y2 = _qy;
                Children.Add(_centerPoint);
                Children.Add(_dragLine);
            }
            else
            {
                Children.Remove(_dragLine);
                Children.Remove(_centerPoint);
            }
        }

        /// <summary>
        /// Inserts a vertex at index ith with no tag, into the WPF shape for polylines and polygons
        /// (a PolyCurve redraws through Refresh instead), plus a matching XML node when a data node
        /// exists.
        /// </summary>
        void InsertPoint(int ith, double x, double y, bool deletable)
        {
            Point p = new Point(x, y);
            _points.Insert(ith, p);
            _anchored.Insert(ith, null);
            if (this is Polyline)
                ((System.Windows.Shapes.Polyline)_element).Points.Insert(ith, p);
            else if (this is Polygon)
                ((System.Windows.Shapes.Polygon)_element).Points.Insert(ith, p);
            if (_datanode != null)
            {
                // The node is appended with placeholder values; RefreshPointNodes then renames and
                // rewrites every node by index, so each node past ith takes the values of the
                // vertex that shifted onto its index.
                XmlElement elemPt = _datanode.OwnerDocument.CreateElement("point");
                AddAttribute(elemPt, "name", "Point");
                AddAttribute(elemPt, "x", "0");
                AddAttribute(elemPt, "y", "0");
                if (this is PolyCurve) // uses 3 points per handle
                    AddAttribute(elemPt, "delete", (deletable ? "Visible" : "Collapsed"));
                else if (_pointnodes.Count <= 2)
                {
                    // With two nodes before this insert there will be three vertices, the first
                    // count at which DeletePoint allows removal, so the existing nodes get their
                    // delete option back.
                    for (int i = 0; i < _pointnodes.Count; i++)
                        _pointnodes[i].Attributes["delete"].Value = "Visible";
                }
                _datanode.AppendChild(elemPt);
                _pointnodes.Add(elemPt);
                RefreshPointNodes();
            }
        }

        /// <summary>
        /// Ignored while the pointer is at or behind the center on an axis with extent, which keeps
        /// the factor positive and away from zero. With _cx = 50 and the scale handle at _px = 60,
        /// dragging to x = 80 gives ScaleX = (80 - 50) / (60 - 50) = 3.
        /// </summary>
        void Scale(double x, double y)
        {
            if ((_px != _cx && x <= _cx + 0.01) || (_py != _cy && y <= _cy + 0.01))
                return;
            var trans = (ScaleTransform)_element.RenderTransform;
            double sx = _px == _cx ? 1 : (x - _cx) / (_px - _cx);     // no extent on an axis: no scale on it
            double sy = _py == _cy ? 1 : (y - _cy) / (_py - _cy);
            trans.ScaleX = sx;
            trans.ScaleY = sy;
        }

        /// <summary>
        /// Angle, in degrees, of the line from the center to the pointer, measured from the +x
        /// axis, which is where AddHandles puts the rotate handle, so the drag starts near 0.
        /// </summary>
        void Rotate(double x, double y)
        {
            _dragLine.X2 = x;
            _dragLine.Y2 = y;
            double angle;
            // A vertical line would divide by zero, so it is set directly: -90 above the center,
            // 90 below, since y grows downward.
            if (x == _cx)
                angle = y < _cy ? -90 : +90;
            else
            {
                // Atan only spans -90° to 90°, so pointers left of the center add 180°: a pointer
                // at (cx - 10, cy + 10) gives -45 + 180 = 135°.
                angle = Math.Atan((y - _cy) / (x - _cx)) * 180 / Math.PI;
                if (x < _cx)
                    angle += 180;
            }
            var trans = (RotateTransform)_element.RenderTransform;
            trans.Angle = angle;
        }

        /// <summary>
        /// Empty hooks: Refresh is called after _points changes, GetDimension before AddHandles
        /// reads _minx through _maxy.
        /// </summary>
        protected virtual void Refresh() { }

        protected virtual void GetDimension() { }

        /// <summary>
        /// Writes each vertex plus the given offset into its XML node as text in the current
        /// culture's format; it does nothing when the element has no data node.
        /// </summary>
        public override void UpdateValues(double dx, double dy)
        {
            if (_datanode == null) return;
            for (int i = 0; i < _points.Count; i++)
            {
                XmlNode node = _pointnodes[i];
                node.Attributes["x"].Value = (_points[i].X + dx).ToString();
                node.Attributes["y"].Value = (_points[i].Y + dy).ToString();
            }
        }

        /// <summary>
        /// Applies an edit from a field named like "PointX.2" or "PointY.2"; any prefix other than
        /// PointX changes Y. Returns an error text for non-numeric input, else an empty string.
        /// </summary>
        public override string ChangeValue(string name, string value)
        {
            string[] pair = name.Split('.');
            double d = 0;
            if (!double.TryParse(value, out d))
                return value + " is not a number.";
            int ith = int.Parse(pair[1]);

            var pt = _points[ith];
            if (pair[0] == "PointX") pt.X = d;
            else pt.Y = d;
            _points[ith] = pt;
            Move(0, 0);         // also the arrow heads
            RefreshHandles();
            return "";
        }

        /// <summary>
        /// Removes the vertex whose node is given; nothing happens once only two remain, so a shape
        /// keeps at least two points.
        /// </summary>
        public override void DeletePoint(XmlNode node0)
        {
            if (_pointnodes.Count <= 2) return;
            int k = 0;
            foreach (XmlNode node in _pointnodes)
            {
                if (node == node0)
                {
                    _pointnodes.Remove(node);
                    node.ParentNode.RemoveChild(node);
                    break;
                }
                k++;
            }
            // Nodes after the removed one are renamed to their new index, so P4 becomes P3.
            for (int i = k; i < _pointnodes.Count; i++)
                _pointnodes[i].Attributes["name"].Value = "P" + i.ToString();
            // Down to two points, every node's delete option is hidden, adding the attribute where
            // it is missing.
            if (_pointnodes.Count <= 2)
            {
                for (int i = 0; i < _pointnodes.Count; i++)
                {
                    if (_pointnodes[i].Attributes["delete"] == null)
                        AddAttribute(_pointnodes[i], "delete", "Collapsed");
                    else
                        _pointnodes[i].Attributes["delete"].Value = "Collapsed";
                }
            }
            // Node k held vertex k, so the same index removes the point.
            RemovePoint(k);
        }

        /// <summary>
        /// Drops the vertex and its tag together so their indices stay aligned, then rebuilds the
        /// handles around the shorter list and puts the tags back on them.
        /// </summary>
        protected virtual void RemovePoint(int ith)
        {
            _points.RemoveAt(ith);
            _anchored.RemoveAt(ith);
            Delete();           // the old handles leave their anchors; the new ones take the tags
            ClearHandles();
            Move(0, 0);         // also the arrow heads
            RefreshHandles();
            RestoreTags();
            return;
        }

        /// <summary>
        /// Appends a vertex with no tag and a matching XML node; it needs a data node and leaves
        /// the WPF shape and the handles as they are.
        /// </summary>
        public void AddPoint(Point p)
        {
            _points.Add(p);
            _anchored.Add(null);
            XmlElement elemPt = _datanode.OwnerDocument.CreateElement("point");
            AddAttribute(elemPt, "name", "Point");
            AddAttribute(elemPt, "x", "0");
            AddAttribute(elemPt, "y", "0");
            if (this is PolyCurve) // uses 3 points per handle
                AddAttribute(elemPt, "delete", "Visible");
            _datanode.AppendChild(elemPt);
            _pointnodes.Add(elemPt);
            RefreshPointNodes();
        }

        /// <summary>
        /// Removes the first vertex equal to p with its tag, looking up the index before the list
        /// changes. The last XML node is the one dropped because RefreshPointNodes rewrites the
        /// rest by index. Handles are cleared but not re-added.
        /// </summary>
        public void DeletePoint(Point p)
        {
            _anchored.RemoveAt(_points.IndexOf(p));
            _points.Remove(p);
            XmlNode elemPt = _pointnodes[_pointnodes.Count - 1];
            _pointnodes.Remove(elemPt);
            _datanode.RemoveChild(elemPt);
            RefreshPointNodes();
            Delete();           // the old handles leave their anchors
            ClearHandles();
        }

        /// <summary>
        /// Records a history entry before the change, then removes vertex id through the XML path
        /// when point nodes exist, or straight from the lists otherwise.
        /// </summary>
        public void DeletePoint(string id)
        {
            if (Control != null)
                Control.AddToHistory(HistoryCode.Move, HistorySubcode.Resize, this, null, false);
            int ith = int.Parse(id);
            if (_pointnodes != null)
            {
                XmlNode elemPt = _pointnodes[ith];
                DeletePoint(elemPt);
                return;
            }
            RemovePoint(ith);
        }

        /// <summary>
        /// Rewrites the name P0, P1, …, the coordinates and the delete visibility of every node
        /// from _points.
        /// </summary>
        public void RefreshPointNodes()
        {
            for (int i = 0; i < _points.Count; i++)
            {
                XmlNode elemPnt = _pointnodes[i];
                elemPnt.Attributes["name"].Value = "P" + i.ToString();
                elemPnt.Attributes["x"].Value = _points[i].X.ToString();
                elemPnt.Attributes["y"].Value = _points[i].Y.ToString();
                // In a PolyCurve only even indices can be deleted, and none while it has three
                // points or fewer: with five points, P0, P2 and P4 show delete while P1 and P3 do
                // not.
                if (this is PolyCurve)
                {
                    string del = "Visible";
                    if (_points.Count <= 3 || i % 2 == 1)
                        del = "Collapsed";
                    elemPnt.Attributes["delete"].Value = del;
                }
                else
                    AddAttribute(elemPnt, "delete", _points.Count <= 2 ? "Collapsed" : "Visible");
            }
        }

        /// <summary>
        /// Average of the vertices, not the bounding-box center: (0,0), (10,0), (10,10) give (6.67,
        /// 3.33) where the box center is (5, 5). With no points it yields (0, 0) and still returns
        /// true.
        /// </summary>
        public override bool GetCenterPoint(out double x, out double y)
        {
            x = 0; y = 0;
            if (_points.Count > 0)
            {
                for (int i = 0; i < _points.Count; i++)
                {
                    x = x + _points[i].X;
                    y = y + _points[i].Y;
                }
                x = x / _points.Count;
                y = y / _points.Count;
            }
            return true;
        }

        /// <summary>
        /// Quarter turns and mirrors about (cx, cy): RotLeft maps a vertex 10 right of the center
        /// to 10 above it, RotRight to 10 below; FlipX mirrors across x = cx, FlipY across y = cy.
        /// Unknown commands leave the points unchanged but still redraw.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            for (int i = 0; i < _points.Count; i++)
            {
                double x = _points[i].X, y = _points[i].Y;
                switch (command)
                {
                    case "RotLeft":
                    case "RotRight":
                        double dx = x - cx;
                        double dy = y - cy;
                        if (command == "RotLeft")
                        {
                            x = cx + dy;
                            y = cy - dx;
                        }
                        else
                        {
                            x = cx - dy;
                            y = cy + dx;
                        }
                        break;
                    case "FlipX":
                        x = cx - (x - cx);
                        break;
                    case "FlipY":
                        y = cy - (y - cy);
                        break;
                }
                var p = _points[i];
                p.X = x; p.Y = y;
                _points[i] = p;
            }
            Move(0, 0);         // the shape, its handles and a polyline's arrow heads
            UpdateValues(0, 0);
        }

        /// <summary>
        /// Measures through GetDimension and sets the pivot; a Cloud stops there with no scale or
        /// rotate handle.
        /// </summary>
        public override void AddHandles()
        {
            GetDimension();
            _cx = (_minx + _maxx) / 2;
            _cy = (_miny + _maxy) / 2;
            if (this is Cloud)
                return;

            // Handles sit outside the box: with minx 0 and maxx 100 (cx 50) the scale handle is at
            // x 110 and the rotate handle at x 125, level with the center.
            _px = _maxx + (_maxx - _cx) * 0.2;
            _py = _maxy + (_maxy - _cy) * 0.2;
            _qx = _maxx + (_maxx - _cx) * 0.5;
            _qy = _cy;

            AddHandle("scale", _px, _py, null, 4);
            AddHandle("rotate", _qx, _qy, null, 8);
        }

        /// <summary>
        /// Converts each world vertex into the device list by index, which needs _points to hold at
        /// least as many entries, then redraws.
        /// </summary>
        public override void WcToDvc(ViewCoeff coeff)
        {
            if (_wpoints == null)
                return;
            int n = _wpoints.Count;
            for (int i = 0; i < n; i++)
            {
                double x, y;
                coeff.WcToDvc(_wpoints[i].X, _wpoints[i].Y, out x, out y);
                var p = _points[i];
                p.X = x;
                p.Y = y;
                _points[i] = p;
            }
            Refresh();
            RefreshHandles();
        }

        /// <summary>
        /// Reverse conversion, device to world, without redrawing.
        /// </summary>
        public override void DvcToWc(ViewCoeff coeff)
        {
            if (_wpoints == null)
                return;
            int n = _wpoints.Count;
            for (int i = 0; i < n; i++)
            {
                double x, y;
                coeff.DvcToWc(_points[i].X, _points[i].Y, out x, out y);
                var p = _wpoints[i];
                p.X = x;
                p.Y = y;
                _wpoints[i] = p;
            }
        }
    }
}
