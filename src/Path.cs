/*
 * Models an elliptical arc shape on a drawing canvas. The arc is kept as a start point, an end
 * point, an apex and a centre plus two radii, and every geometry build draws it as one
 * counterclockwise WPF ArcTo with zero rotation. DataToPoints parses geometry text into those
 * points and sorts the arc into two kinds: a standard arc, which is a half arc or circular arc on
 * a horizontal or vertical chord, and a non-standard arc, whose centre CalcCenterPoint must solve.
 * Handle drags pass through HandleMove, Resize and EndResize, which change the points and radii
 * and rebuild the frozen geometry shared by the visible path and the highlight path behind it.
 * WcToDvc and DvcToWc keep the world and device copies of the points in step, and the arc is
 * written out as XML, XAML or SVG text built from those points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Serialization;

namespace IconCtrl
{
    public class Path : Element
    {
        /// <summary>
        /// Holds the geometry text as last parsed. GetData and GetWData test whether it ends in "z"
        /// so that a closed arc stays closed.
        /// </summary>
        private string _data;       // path string
        /// <summary>
        /// Index 0 is the arc's start, 1 its end, 2 the apex used by the standard-arc handles, and
        /// 3 the centre. The geometry builds read only 0 and 1.
        /// </summary>
        internal Point[] _points;   // control point array
        /// <summary>
        /// Uses the same four slots as _points. SetCoordinate, LoadXmlText and DvcToWc fill it, and
        /// WcToDvc maps it back into _points.
        /// </summary>
        internal Point[] _wpoints;  // in world coordinates
        private bool _vertical;     // true if start point and end pt is on vertical line
        private bool _nonstandard;  // true if it did not start with vertical or horizontal line
        internal double _rx;         // X radius
        internal double _ry;         // Y radius
        internal double _wrx;        // X radius in world coordinates
        internal double _wry;        // Y radius in world coordinates
        /// <summary>
        /// GetAngle stores the swept angle here in degrees. The value 180 also marks a standard
        /// half arc: GetData writes it into the rotation slot of the data text and DataToPoints
        /// reads it back.
        /// </summary>
        internal double _angle;      // rotation angle
        internal int _startangle;   // start angle
        internal int _endangle;     // end angle
        private int _large;         // 0: <=180 degree, 1: >180 degree
        private int _direction;     // 0: clockwise, 1: counter clockwise
        private bool _closed;       // true if path is closed
        private bool _largearc;     // true if arc is greater than 180 degree
        /// <summary>
        /// Set once the centre handle of a standard arc is dragged. From then on DataToPoints
        /// places the centre from the swept angle, and AddHandles no longer offers the apex handle
        /// "2".
        /// </summary>
        private bool _circular;     // true if arc is OK to be circular
        private System.Windows.Shapes.Path _back;   // the path for highlight
        private System.Windows.Shapes.Path _path;   // the backup path if the original polyline
        private System.Windows.Shapes.Ellipse _shadow;    // shadow ellipse for non-standard arc
        /// <summary>
        /// Radii at the moment the handles were shown. EndResize scales the ends by the ratio of
        /// the new radii to these.
        /// </summary>
        private double _rxSaved;
        private double _rySaved;
        /// <summary>
        /// Outline bounds of the geometry. GetField re-reads it from the current geometry before
        /// using it.
        /// </summary>
        private Rect _rect;

        /// <summary>
        /// Wraps an existing WPF Path. ExtractAnchors casts its Data to StreamGeometry, so the path
        /// must carry one. InitializeAnchored(5) supplies the slots _anchored[0] to _anchored[4]
        /// that AddHandles indexes.
        /// </summary>
        public Path(System.Windows.Shapes.Path path)
            : base(path)
        {
            PathGeometry pg = path.Data.GetOutlinedPathGeometry();
            _rect = pg.Bounds;

            InitializeAnchored(5);
            ExtractAnchors();
            if (_data.EndsWith("z"))
                _closed = true;
            // AddBack copies the element's geometry, so it has to run after the base constructor
            // has stored the element.
            AddBack();
        }
        /// <summary>
        /// Builds a standalone arc from a polyline. Point 0 becomes the apex, and points 2 and 3
        /// become the ends. The arc goes into _path rather than the element, and Resize(Polyline)
        /// redraws it.
        /// </summary>
        public Path(System.Windows.Shapes.Polyline poly)
        {
            _path = new System.Windows.Shapes.Path();
            _points = new Point[4];

            for (int ii = 0; ii < 4; ii++)
                _points[ii] = new Point();

            _points[2].X = poly.Points[0].X;
            _points[2].Y = poly.Points[0].Y;
            _points[0].X = poly.Points[2].X;
            _points[0].Y = poly.Points[2].Y;
            _points[1].X = poly.Points[3].X;
            _points[1].Y = poly.Points[3].Y;
            // The radii are the apex's X and Y offsets from the start: apex (10,0) and start
            // (0,20) give rx 10 and ry 20.
            _rx = Math.Abs(_points[0].X - _points[2].X);
            _ry = Math.Abs(_points[0].Y - _points[2].Y);
            _angle = 180.0;

            StreamGeometry pg = new StreamGeometry();
            pg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = pg.Open())
            {
                // The figure is filled but always left open here, whatever _closed holds.
                ctx.BeginFigure(new Point(_points[0].X, _points[0].Y), true, false);
                ctx.ArcTo(new Point(_points[1].X, _points[1].Y), new Size(_rx, _ry),
                    0.0, _largearc, SweepDirection.Counterclockwise, true, false);
            }
            pg.Freeze();
            _path.Data = pg;
            _path.Stroke = Brushes.Black;
            Children.Add(_path);
        }
        /// <summary>
        /// Builds the element from a polyline with at least four corners, reading corners 0, 2 and
        /// 3. nomap chooses a plain black stroke instead of MappedBrush("Color").
        /// </summary>
        public Path(System.Windows.Shapes.Polyline poly, bool closed, bool nomap = false)
        {
            _closed = closed;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            _points = new Point[4];

            for (int ii = 0; ii < 4; ii++)
                _points[ii] = new Point();

            // the jig's corners: the chord is the edge at the far corner (2 and 3), drawn
            // counterclockwise from the end that bulges the arc over the corner it began at (0)
            int first = (poly.Points[0].X > poly.Points[2].X) == (poly.Points[0].Y > poly.Points[2].Y) ? 2 : 3;
            _points[2].X = poly.Points[0].X;
            _points[2].Y = poly.Points[0].Y;
            _points[0].X = poly.Points[first].X;
            _points[0].Y = poly.Points[first].Y;
            _points[1].X = poly.Points[5 - first].X;
            _points[1].Y = poly.Points[5 - first].Y;
            // rx is half the chord's X length and ry is the apex's Y distance from the start. Ends
            // (0,10) and (20,10) with apex (0,0) give rx 10 and ry 10.
            _rx = Math.Abs(_points[0].X - _points[1].X) / 2.0;
            _ry = Math.Abs(_points[0].Y - _points[2].Y);
            _angle = 180.0;

            StreamGeometry pg = new StreamGeometry();
            pg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = pg.Open())
            {
                ctx.BeginFigure(new Point(_points[0].X, _points[0].Y), true, closed);
                ctx.ArcTo(new Point(_points[1].X, _points[1].Y), new Size(_rx, _ry),
                    0.0, _largearc, SweepDirection.Counterclockwise, true, false);
            }
            pg.Freeze();
            path.Data = pg;
            if (nomap)
                path.Stroke = Brushes.Black;
            else
            {
                path.Stroke = MappedBrush("Color");
            }

            // SetElement must come first, because ExtractAnchors and AddBack both read the
            // element's geometry.
            SetElement(path);
            InitializeAnchored(5);
            ExtractAnchors();       // _data, the apex and the centre, as a loaded standard arc has them
            AddBack();
            PathGeometry g = path.Data.GetOutlinedPathGeometry();
            _rect = g.Bounds;
        }
        /// <summary>
        /// Turns the start and end points into integer angles around the centre _points[3],
        /// measured counterclockwise from +X with Y flipped for the y-down screen. It then sets
        /// _angle to the sweep from start to end. Y offsets are divided by ry/rx so that an ellipse
        /// is measured as its circle. Example: centre (50,50), start (60,50) and end (50,40) give
        /// 0, 90 and a sweep of 90.
        /// </summary>
        private void GetAngle()
        {
            double ratio = 1.0;

            if (_rx != _ry)
            {
                ratio = _ry / _rx;
            }
            double xx = _points[0].X - _points[3].X;
            double yy = _points[3].Y - _points[0].Y;
            double angle = 0.0;

            // Near-horizontal offsets use Atan(yy/xx), adding 180 on the left of the centre.
            // Steeper offsets use 90 - Atan(xx/yy), adding 180 below the centre, which keeps the
            // division away from a near-zero yy.
            if (Math.Abs(yy) < 1.0)
            {
                angle = Math.Atan(yy / xx) / Math.PI * 180.0;
                if (xx < 0.0)
                    angle = 180.0 + angle;
            }
            else
            {
                yy /= ratio;
                angle = 90.0 - Math.Atan(xx / yy) / Math.PI * 180.0;
                if (yy < 0.0)
                    angle = 180.0 + angle;
            }
            // Rounds by adding 0.5 and truncating toward zero.
            _startangle = (int)(angle + 0.5);
            xx = _points[1].X - _points[3].X;
            yy = _points[3].Y - _points[1].Y;
            if (Math.Abs(yy) < 1.0)
            {
                angle = Math.Atan(yy / xx) / Math.PI * 180.0;
                if (xx < 0.0)
                    angle = 180.0 + angle;
            }
            else
            {
                yy /= ratio;
                angle = 90.0 - Math.Atan(xx / yy) / Math.PI * 180.0;
                if (yy < 0.0)
                    angle = 180.0 + angle;
            }
            _endangle = (int)(angle + 0.5);
            _angle = _endangle - _startangle;
            // Wraps a negative sweep: start 300 and end 30 give 30 - 300 + 360 = 90.
            if (_angle < 0.0) _angle += 360.0;
        }

        /// <summary>
        /// Creates a transparent copy of the geometry at the same thickness and inserts it at child
        /// index 0, so it sits under the drawn arc. Highlight only swaps its stroke, and Refresh,
        /// Move and Resize keep its Data equal to the element's.
        /// </summary>
        protected override void AddBack()
        {
            System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;

            _back = new System.Windows.Shapes.Path();
            _back.Data = path.Data;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            Children.Insert(0, _back);
        }

        /// <summary>
        /// For a non-standard arc, the dashed shadow ellipse appears and disappears with the
        /// handles, and the parent check keeps it from being added twice. The radii saved at show
        /// time are the baseline that EndResize scales from.
        /// </summary>
        public override void ShowHandles(bool bShow)
        {
            base.ShowHandles(bShow);
            if (_nonstandard && _shadow != null)
            {
                if (bShow)
                {
                    if (_shadow.Parent == null)
                        Children.Add(_shadow);
                    _rxSaved = _rx;
                    _rySaved = _ry;
                }
                else
                {
                    if (Children.IndexOf(_shadow) >= 0)
                        Children.Remove(_shadow);
                }
            }
        }

        /// <summary>
        /// The dashed red ellipse is created once and reused. Each call fits it to the full
        /// ellipse's box around the centre: centre (50,50), rx 20 and ry 10 give left 30, top 40,
        /// width 40 and height 20.
        /// </summary>
        private void AddShadow()
        {
            if (_shadow == null)
            {
                _shadow = new System.Windows.Shapes.Ellipse();
                _shadow.Stroke = Brushes.Red;
                DoubleCollection dc = new DoubleCollection();
                dc.Add(3.0);
                dc.Add(3.0);
                _shadow.StrokeDashArray = dc;
            }
            Canvas.SetLeft(_shadow, _points[3].X - _rx);
            Canvas.SetTop(_shadow, _points[3].Y - _ry);
            _shadow.Width = _rx * 2.0;
            _shadow.Height = _ry * 2.0;
        }

        /// <summary>
        /// Takes world positions for the start, end and apex from the first three entries of x and
        /// y. The centre slot stays at the origin, and the world radii are the apex's X and Y
        /// offsets from the start.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wpoints = new Point[4];

            for (int ii = 0; ii < 3; ii++)
            {
                _wpoints[ii] = new System.Windows.Point(x[ii], y[ii]);
            }
            _wpoints[3] = new Point();
            _wrx = Math.Abs(_wpoints[0].X - _wpoints[2].X);
            _wry = Math.Abs(_wpoints[0].Y - _wpoints[2].Y);
        }
        public override void Highlight(bool bOn, Handle handle)
        {
            if (bOn)
                _back.Stroke = Brushes.Gold;
            else
                _back.Stroke = Brushes.Transparent;
        }
        /// <summary>
        /// Reparses the element's current geometry into a fresh _points array, so the points
        /// describe what is actually drawn. Invariant-culture text uses '.' for decimals and ',' as
        /// separator, which matches the parsing in DataToPoints. UpdateValues then pushes the
        /// results into the property nodes if they exist.
        /// </summary>
        private void ExtractAnchors()
        {
            StreamGeometry pg = (StreamGeometry)((System.Windows.Shapes.Path)_element).Data;
            _data = pg.ToString(CultureInfo.InvariantCulture.NumberFormat);

            _points = new Point[4];
            for (int ii = 0; ii < 4; ii++)
                _points[ii] = new Point();
            DataToPoints(_data, ref _points, false);

            UpdateValues(0.0, 0.0);
        }
        /// <summary>
        /// Parses arc text in the path mini-language order "M x,y A rx,ry rotation large sweep x,y"
        /// into points and the matching device or world radii, then classifies the arc. A chord
        /// that is horizontal or vertical within 0.01, on an arc that is a half arc or circular, is
        /// standard: the apex and centre are set directly. Any other arc is non-standard, and for
        /// device points CalcCenterPoint solves its centre.
        /// </summary>
        private void DataToPoints(string data, ref Point[] points, bool world)
        {
            // Splitting on the command letters and commas leaves empty entries, such as the one
            // before "M", which NextToken skips. Callers with space-separated text first turn the
            // spaces into commas.
            string[] str = data.Split(new char[] { ',', 'M', 'A', 'z' });
            int ith = 0;

            points[0].X = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            points[0].Y = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            double rx, ry;
            if (world)
            {
                _wrx = rx = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
                _wry = ry = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            }
            else
            {
                _rx = rx = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
                _ry = ry = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            }
            double angle = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            // The rotation slot fills _angle only while _angle is still 0. A 180 marker read from
            // text therefore sets a half arc, while reparsing geometry built with rotation 0
            // leaves the current _angle unchanged.
            if (angle != 0.0 && _angle == 0.0) _angle = angle;
            // The large-arc and sweep flags are parsed with int.Parse, so they must be plain
            // integers.
            _large = int.Parse(NextToken(ref str, ref ith));
            _largearc = (_large == 1);
            _direction = int.Parse(NextToken(ref str, ref ith));
            points[1].X = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            points[1].Y = double.Parse(NextToken(ref str, ref ith), CultureInfo.InvariantCulture.NumberFormat);
            // Check if this is a orthonormal (totally vertical or totally horizontal) arc
            if (Math.Abs(points[0].Y - points[1].Y) < 0.01)
            {
                if (_angle == 180.0 || _circular)
                {
                    _vertical = false;
                    _nonstandard = false;
                    points[2].X = (points[0].X + points[1].X) / 2.0;
                    points[3].X = points[2].X;
                    if (_circular)
                    {
                        // For a circle of radius ry, the centre lies ry times the cosine of half
                        // the sweep away from the chord, on the far side for a large arc. A sweep
                        // of 90 with ry 10 gives about 7.07, and the apex lies ry beyond the
                        // centre.
                        double cx = ry * Math.Cos(_angle * 0.5 * Math.PI / 180.0);
                        if (_large == 1) cx = -cx;
                        if (points[1].X > points[0].X)
                        {
                            points[3].Y = points[0].Y - cx;
                            points[2].Y = points[3].Y + ry;
                        }
                        else
                        {
                            points[3].Y = points[0].Y + cx;
                            points[2].Y = points[3].Y - ry;
                        }
                    }
                    else
                    {
                        // For a half arc, the centre is the chord midpoint and the apex is ry off
                        // the chord, at larger Y when the arc runs left to right. Start (0,50),
                        // end (20,50) and ry 10 give apex (10,60) and centre (10,50).
                        points[2].Y = (points[0].X < points[1].X) ? points[0].Y + ry : points[0].Y - ry;
                        points[3].Y = points[0].Y;
                    }
                    GetAngle();
                    return;
                }
            }
            // The vertical counterpart works with X and rx. The apex lies rx to the right when the
            // start is below the end.
            if (Math.Abs(points[0].X - points[1].X) < 0.01)
            {
                if (_angle == 180.0 || _circular)
                {
                    _vertical = true;
                    _nonstandard = false;
                    points[2].Y = (points[0].Y + points[1].Y) / 2.0;
                    points[3].Y = points[2].Y;
                    if (_circular)
                    {
                        double cy = rx * Math.Cos(_angle * 0.5 * Math.PI / 180.0);
                        if (_large == 1) cy = -cy;
                        if (points[1].Y < points[0].Y)
                        {
                            points[3].X = points[0].X - cy;
                            points[2].X = points[3].X + rx;
                        }
                        else
                        {
                            points[3].X = points[0].X + cy;
                            points[2].X = points[3].X - rx;
                        }
                    }
                    else
                    {
                        points[2].X = (points[0].Y > points[1].Y) ? points[0].X + rx : points[0].X - rx;
                        points[3].X = points[0].X;
                    }
                    GetAngle();
                    return;
                }
            }
            // Standard-layout handles are cleared only on the first switch to non-standard,
            // because AddHandles lays out a different set for that kind.
            if (!_nonstandard) ClearHandles();
            _nonstandard = true;
            if (world)
                return;         // the centre is found on the mapped ends (WcToDvc)
            // The centre is solved first, because the shadow and the angles are both measured from
            // it.
            CalcCenterPoint();
            AddShadow();
            GetAngle();
        }

        /// <summary>
        /// Advances ith past empty entries and returns the next entry. Running past the array end
        /// throws IndexOutOfRangeException.
        /// </summary>
        private string NextToken(ref string[] token, ref int ith)
        {
            while (string.IsNullOrEmpty(token[ith]))
                ith++;
            return token[ith++];
        }

        /// <summary>
        /// Solves the centre of a non-standard arc from its ends and radii. Y offsets are divided
        /// by ry/rx so the ellipse becomes a circle of radius rx. angle2 is the chord's direction
        /// from start to end, angle is the turn from the chord to the radius at the start, and the
        /// centre lies rx along their sum, with Y scaled back by the ratio.
        /// </summary>
        private void CalcCenterPoint()
        {
            double rx = _rx;
            double ratio = 1.0;

            if (_rx != _ry)
            {
                ratio = _ry / _rx;
            }

            double angle2 = 0;      // angle mid point from center of circumference
            if (Math.Abs(_points[0].X - _points[1].X) < 0.00001)
            {
                if (_points[0].Y < _points[1].Y)
                    angle2 = 90.0;
                else
                    angle2 = -90.0;
            }
            else
            {
                angle2 = Math.Atan((_points[1].Y - _points[0].Y) / ratio / (_points[1].X - _points[0].X))
                    * 180.0 / Math.PI;
                if (_points[0].X > _points[1].X)
                    angle2 += 180.0;
            }

            // With a known sweep, the turn is sweep/2 - 90, so a sweep of 90 gives -45. Otherwise
            // the turn comes from the half chord. Start (0,0), end (10,0) and rx = ry = 10 give
            // Acos(0.5) = 60, so the turn is -60 and the centre lands at (5,-8.66). A scaled chord
            // longer than 2·rx gives Math.Acos an argument above 1, and it returns NaN.
            double angle;
            if (_angle != 0.0)
                angle = 90.0 - (360.0 - _angle) / 2.0;
            else
                angle = -Math.Acos(Math.Sqrt((_points[1].X - _points[0].X) * (_points[1].X - _points[0].X) +
                 (_points[1].Y - _points[0].Y) / ratio * ((_points[1].Y - _points[0].Y) / ratio)) / 2.0 / rx) 
                 * 180.0 / Math.PI;
            double angle3 = angle + angle2;

            double diffx = 0.0, diffy = 0.0;
            // Near ±90 degrees, the X offset is set to exactly 0 and the Y offset to ±rx·ratio
            // instead of being taken from Cos and Sin.
            if (Math.Abs(Math.Abs(angle3) - 90.0) < 0.01)
            {
                diffx = 0.0;
                diffy = (angle3 < 0.0) ? -rx * ratio : rx * ratio;
            }
            else
            {
                diffx = rx * Math.Cos(angle3 * Math.PI / 180.0);
                diffy = rx * Math.Sin(angle3 * Math.PI / 180.0) * ratio;
            }

            _points[3].X = _points[0].X + diffx;
            _points[3].Y = _points[0].Y + diffy;
        }

        /// <summary>
        /// Reports the stored centre and always returns true.
        /// </summary>
        public override bool GetCenterPoint(out double x, out double y)
        {
            x = _points[3].X;
            y = _points[3].Y;
            return true;
        }
        /// <summary>
        /// Turns or mirrors the arc about (cx,cy) by moving its two ends. RotLeft sends (10,0)
        /// about the origin to (0,-10), a quarter turn counterclockwise on a y-down screen, and
        /// RotRight does the reverse. Commands other than these four change no point or radius,
        /// though the refresh calls still run.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            for (int ii = 0; ii < 2; ii++)
            {
                double xx = _points[ii].X;
                double yy = _points[ii].Y;

                switch (command)
                {
                    case "RotLeft":
                        {
                            double nx = xx - cx;
                            double ny = yy - cy;
                            xx = cx + ny;
                            yy = cy - nx;
                        }
                        break;
                    case "RotRight":
                        {
                            double nx = xx - cx;
                            double ny = yy - cy;
                            xx = cx - ny;
                            yy = cy + nx;
                        }
                        break;
                    case "FlipX":
                        xx = cx - (xx - cx);
                        break;
                    case "FlipY":
                        yy = cy - (yy - cy);
                        break;
                    default:
                        break;
                }
                _points[ii].X = xx;
                _points[ii].Y = yy;
            }

            // A quarter turn swaps the axis each radius lies on. A mirror reverses the arc's
            // turning direction, and because the geometry is always drawn counterclockwise,
            // swapping the ends restores the mirrored shape.
            switch (command)
            {
                case "RotLeft":
                case "RotRight":
                    double rr = _rx;
                    _rx = _ry;
                    _ry = rr;
                    break;
                case "FlipX":
                case "FlipY":
                    double xx, yy;
                    xx = _points[0].X;
                    yy = _points[0].Y;
                    _points[0].X = _points[1].X;
                    _points[0].Y = _points[1].Y;
                    _points[1].X = xx;
                    _points[1].Y = yy;
                    break;
                default:
                    break;
            }
            Refresh();
            RefreshHandles();
            UpdateValues(0.0, 0.0);
        }

        /// <summary>
        /// Rebuilds the points from the current geometry first, so the handles follow whatever was
        /// last drawn. A standard arc gets handles at the ends, at the apex (except for circular
        /// arcs) and at the centre "Base". A non-standard arc gets "Base" plus the radius handles
        /// "0" (rx right of centre), "1" (ry above it) and "4" (the top-right box corner), which
        /// Resize routes to ResizeNonStandard.
        /// </summary>
        public override void AddHandles()
        {
            ExtractAnchors();
            if (!_nonstandard)
            {
                for (int ii = 0; ii < 3; ii++)
                {
                    if (_circular && ii == 2)
                        continue;
                    AddHandle(ii.ToString(), _points[ii].X, _points[ii].Y,
                        _anchored[ii], 0);
                }
            }
            AddHandle("Base", _points[3].X, _points[3].Y, _anchored[3], 0);

            if (_nonstandard)
            {
                AddHandle("0", _points[3].X + _rx, _points[3].Y, _anchored[0], 0);
                AddHandle("1", _points[3].X, _points[3].Y - _ry, _anchored[1], 0);
                AddHandle("4", _points[3].X + _rx, _points[3].Y - _ry, _anchored[4], 0);
            }
            else
            {
                // On a standard arc, "4" sits level with the apex. For a vertical chord it takes
                // the upper end's Y, and for a horizontal chord the right end's X.
                if (_vertical)
                {
                    if (_points[0].Y < _points[1].Y)
                        AddHandle("4", _points[2].X, _points[0].Y, _anchored[4], 0);
                    else
                        AddHandle("4", _points[2].X, _points[1].Y, _anchored[4], 0);
                }
                else
                {
                    if (_points[0].X > _points[1].X)
                        AddHandle("4", _points[0].X, _points[2].Y, _anchored[4], 0);
                    else
                        AddHandle("4", _points[1].X, _points[2].Y, _anchored[4], 0);
                }
            }
        }

        /// <summary>
        /// Writes an "Arc" node with stroke and fill stored as indexes returned by MatchProperty,
        /// the integer start and end angles, and a position node holding CX, CY, RX and RY as
        /// value1 to value4. UpdateValues rewrites these same attributes, and ChangeValue's Value1
        /// to Value4 follow the same order. The numbers are formatted with the current culture.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string strokestring = GetStroke();
            string fillstring = GetFill("Path");

            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Arc");
            AddElement(node, "Stroke", "None");
            int index = MatchProperty(doc, "Stroke", strokestring);
            AddAttribute(node, "stroke", index.ToString());
            index = MatchProperty(doc, "Fill", fillstring);
            AddAttribute(node, "fill", index.ToString());

            AddAttribute(node, "arrowactive", "Collapsed");
            AddAttribute(node, "pointactive", "Collapsed");

            AddPositionNode();

            AddAttribute(node, "startangle", _startangle.ToString());
            AddAttribute(node, "endangle", _endangle.ToString());

            AddAttribute(_positionnode, "var1", "CX");
            AddAttribute(_positionnode, "value1", _points[3].X.ToString());
            AddAttribute(_positionnode, "var2", "CY");
            AddAttribute(_positionnode, "value2", _points[3].Y.ToString());
            AddAttribute(_positionnode, "var3", "RX");
            AddAttribute(_positionnode, "value3", _rx.ToString());
            AddAttribute(_positionnode, "var4", "RY");
            AddAttribute(_positionnode, "value4", _ry.ToString());

            return node;
        }

        /// <summary>
        /// Reads the "Data" text, turns spaces into commas for DataToPoints, and redraws before the
        /// base class processes the node.
        /// </summary>
        public override void Update(XmlNode node)
        {
            // Get Stroke Information
            _data = GetString(node, "Data");
            _data = _data.Replace(' ', ',');

            DataToPoints(_data, ref _points, false);

            // Update element 
            Refresh();
            base.Update(node);
        }
        /// <summary>
        /// Rebuilds the geometry from the ends, radii, large-arc flag and closed flag. Freezing it
        /// lets the one instance serve both the element and _back.
        /// </summary>
        private void Refresh()
        {
            System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
            StreamGeometry pg = new StreamGeometry();
            pg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = pg.Open())
            {
                ctx.BeginFigure(new Point(_points[0].X, _points[0].Y), true, _closed);
                ctx.ArcTo(new Point(_points[1].X, _points[1].Y), new Size(_rx, _ry),
                    0.0, _largearc, SweepDirection.Counterclockwise, true, false);
            }
            pg.Freeze();

            path.Data = pg;
            _back.Data = pg;
            UpdateValues(0.0, 0.0);
        }
        /// <summary>
        /// Writes the angles, the centre shifted by (dx,dy), and the radii into the property nodes.
        /// It does nothing until both nodes exist.
        /// </summary>
        public override void UpdateValues(double dx, double dy)
        {
            if (_positionnode == null || _datanode == null)
                return;
            _datanode.Attributes["startangle"].Value = _startangle.ToString();
            _datanode.Attributes["endangle"].Value = _endangle.ToString();

            _positionnode.Attributes["value1"].Value = (_points[3].X + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_points[3].Y + dy).ToString();
            _positionnode.Attributes["value3"].Value = (_rx).ToString();
            _positionnode.Attributes["value4"].Value = (_ry).ToString();
        }
        /// <summary>
        /// Applies an edited property by name and returns "" on success or a message on failure.
        /// The value is parsed with the current culture. Non-positive radii are rejected, and the
        /// displayed values are restored.
        /// </summary>
        public override string ChangeValue(string name, string value)
        {
            double dd = 0.0; 
            if (!double.TryParse(value, out dd))
                return value + " is not a number.";
            if (name == "Value3" || name == "Value4")
            {
                if (dd <= 0.0) 
                { 
                    string err = (name == "Value3") ? "RX" : "RY";
                    UpdateValues(0.0, 0.0);
                    return err + " must be positive."; 
                }
            }
            // Moving the centre shifts both ends by the same difference: CX going from 50 to 60
            // adds 10 to each end's X.
            if (name == "Value1")       // CX
            {
                // dd is new CX
                double diff = dd - _points[3].X;
                _points[0].X += diff;
                _points[1].X += diff;
            }
            else if (name == "Value2")  // CY
            {
                // dd is new CY
                double diff = dd - _points[3].Y;
                _points[0].Y += diff;
                _points[1].Y += diff;
            }
            else if (name == "Value3")  // RX
            {
                // dd is new RX
                double diff = dd - _rx;
                // RX widens only a horizontal chord. Ends (40,50) and (60,50) with RX going from
                // 10 to 15 become (35,50) and (65,50). Other arcs change only the radius.
                if (Math.Abs(_points[0].Y - _points[1].Y) < 0.00001)
                {
                    if (_points[0].X < _points[1].X)
                    {
                        _points[0].X -= diff;
                        _points[1].X += diff;
                    }
                    else
                    {
                        _points[0].X += diff;
                        _points[1].X -= diff;
                    }
                }
                _rx = dd;
            }
            else if (name == "Value4")  // RY
            {
                // dd is new RY
                double diff = dd - _ry;
                // RY stretches only a vertical chord, moving the ends apart symmetrically by the
                // same rule.
                if (Math.Abs(_points[0].X - _points[1].X) < 0.00001)
                {
                    if (_points[0].Y < _points[1].Y)
                    {
                        _points[0].Y -= diff;
                        _points[1].Y += diff;
                    }
                    else
                    {
                        _points[0].Y += diff;
                        _points[1].Y -= diff;
                    }
                }
                _ry = dd;
            }
            else if (name == "StartAngle" || name == "EndAngle")
            {
                while (dd < 0.0) dd += 360.0;
                while (dd >= 360.0) dd -= 360.0;
                // Before rounding, the loops map -30 to 330 and 725 to 5. Values of 359.5 or more
                // round to 360.
                int iangle = (int)(dd + 0.5);
 
                if (name == "StartAngle")
                    _startangle = iangle;
                else
                    _endangle = iangle;

                _angle = _endangle - _startangle;
                if (_angle < 0.0) _angle += 360.0;
                _largearc = _angle > 180.0;
                if (name == "StartAngle")
                {
                    // Places the edited end on the ellipse at that angle, subtracting in Y as
                    // GetAngle does for the y-down screen. A start angle of 90 puts the start at
                    // (cx, cy - ry).
                    double theta = _startangle / 180.0 * Math.PI;
                    _points[0].X = _points[3].X + _rx * Math.Cos(theta);
                    _points[0].Y = _points[3].Y - _ry * Math.Sin(theta);
                }
                else
                {
                    double theta = _endangle / 180.0 * Math.PI;
                    _points[1].X = _points[3].X + _rx * Math.Cos(theta);
                    _points[1].Y = _points[3].Y - _ry * Math.Sin(theta);
                }
            }
            Refresh();
            RefreshHandles();
            return "";
        }
        /// <summary>
        /// Builds XAML text for the arc. When ResolveAnchor is set and some handle carries an
        /// Anchor, the Path is wrapped in a Canvas whose RenderTransform scales about the centre
        /// and then translates, both driven by XPath bindings through the Calc converter. Otherwise
        /// only the Path is emitted.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            string xaml = "";
            bool bAnchored = false;

            // Parameters for anchor handling
            string canvasX = "0", canvasY = "0";                // translation parameter
            string sYStr = null;                                // scaling parameter, same for X/Y
            string multistring = "";        // paramter stirng for multibinding
            bool multibinding = false;

            if (ResolveAnchor)
            {
                foreach (Handle handle in _handles)
                {
                    if (handle.Anchor != null)
                    {
                        bAnchored = true;
                        Anchor anchor = handle.Anchor;
                        string ID = handle.ID; // Anchor ID on Path
                        // The centre anchor drives the translation. Direction 1 binds Y with the
                        // centre's Y subtracted, and Direction 2 binds X with the centre's X
                        // added. Converter text c with centre Y 30 gives "(c)+-30". Spaces in the
                        // converter text become '_'.
                        if (ID == "Base")   // Cneter of Path
                        {
                            // Check Anchor
                            if (anchor.Direction == 1)
                            {   // First get property parameters
                                string param = anchor.GetParam("yparam");
                                string conv = anchor.GetParam("yconv").Replace(' ', '_'); // Reject space
                                if (_points[3].Y != 0.0)
                                    conv = "(" + conv + ")+" + (-_points[3].Y).ToString(CultureInfo.InvariantCulture.NumberFormat);
                                canvasY = "{Binding XPath=" + param
                                    + ",Converter={StaticResource Calc},ConverterParameter=" + conv + "}";
                            }
                            else if (anchor.Direction == 2)
                            {   // Vertically Anchored, Check 
                                string param = anchor.GetParam("xparam");
                                string conv = anchor.GetParam("xconv").Replace(' ', '_');
                                if (_points[3].X != 0.0)
                                    conv = "(" + conv + ")+" + _points[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat);
                                canvasX = "{Binding XPath=" + param
                                    + ",Converter={StaticResource Calc},ConverterParameter=" + conv + "}";
                            }
                        }
                        else if (ID == "4" && anchor.Direction == 2)
                        {
                            string param = anchor.GetParam("xparam");
                            string conv = anchor.GetParam("xconv").Replace(' ', '_');
                            double xx, yy;
                            handle.GetOffset(out xx, out yy);
                            if (xx != 0.0)
                                conv = xx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "+" + conv;
                            if (param.Contains(','))
                            {
                                multibinding = true;
                                multistring = param;
                                sYStr = "(" + conv + ")/" + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat);
                            }
                            else
                                sYStr = "{Binding XPath=" + param
                                    + ",Converter={StaticResource Calc},ConverterParameter=(" + conv + ")/"
                                    + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "}";
                        }
                    }
                }
                if (bAnchored)
                {
                    xaml += "<Canvas>"; // RenderTransform를 activate하기 위한 별도의 Canvas
                    xaml += "<Canvas.RenderTransform>";
                    xaml += "<TransformGroup>";
                    if (sYStr != null) // In this case, wait until all parameter is available.
                    {
                        if (multibinding)
                        {
                            xaml += "<ScaleTransform CenterX=\"" + _points[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat)
                                + "\" CenterY=\"" + _points[3].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\">";
                            xaml += "<ScaleTransform.ScaleX>"; // Anchor에 따라서 비례를 유지
                            xaml += MultiBinding(multistring, sYStr);
                            xaml += "</ScaleTransform.ScaleX>";
                            xaml += "<ScaleTransform.ScaleY>"; // Anchor에 따라서 비례를 유지
                            xaml += MultiBinding(multistring, sYStr);
                            xaml += "</ScaleTransform.ScaleY>";
                            xaml += "</ScaleTransform>";
                        }
                        else
                            xaml += "<ScaleTransform ScaleX=\"" + sYStr + "\" ScaleY=\"" + sYStr + "\" CenterX=\""
                                + _points[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" CenterY=\""
                                + _points[3].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
                    }
                    // An axis that no anchor bound keeps the translation "0". Because the group
                    // lists the scale first, the scale is applied before the translation.
                    xaml += "<TranslateTransform X=\"" + canvasX + "\" Y=\"" + canvasY + "\"/>";
                    xaml += "</TransformGroup>";
                    xaml += "</Canvas.RenderTransform>";
                }
            }

            xaml += "<Path";
            xaml += " Data=\"" + GetData() + "\"";
            xaml += SimpleProperty();
            xaml += ">";
            xaml += GradientFill("Path");
            xaml += "</Path>";

            // Closes the wrapping canvas only when one was opened above.
            if (bAnchored)
                xaml += "</Canvas>";

            return xaml;
        }

        /// <summary>
        /// Emits an SVG path from the device data. A fill name containing Bottom, Top, Left or
        /// Right, tested in that order, selects the matching radial gradient id and drops the
        /// stroke. Otherwise the stroke is black.
        /// </summary>
        public override string GenSvg()
        {
            string svg = "";
            string radialtype = null;
            if (_fill.Contains("Bottom"))
                radialtype = "bottomradial";
            else if (_fill.Contains("Top"))
                radialtype = "topradial";
            else if (_fill.Contains("Left"))
                radialtype = "leftradial";
            else if (_fill.Contains("Right"))
                radialtype = "rightradial";

            svg += "<path ";
            svg += "d=\"" + GetData() + "\" ";
            if (radialtype != null)
            {
                svg += "stroke=\"none\" ";
                svg += "fill=\"url(#" + radialtype + ")\" ";
            }
            else
                svg += "stroke=\"black\" ";
            svg += "/>";

            return svg;
        }

        public override string GenXmlText()
        {
            // Uses world data, so LoadXmlText reads it back in world coordinates.
            string xml = "<Path" + " Data=\"" + GetWData() + "\"" + SimpleProperty() + ">";
            xml += "</Path>";
            return xml;
        }

        /// <summary>
        /// Reads the world Data back into a fresh _wpoints array and the world radii. WcToDvc later
        /// produces the device points and, for non-standard arcs, solves the centre.
        /// </summary>
        public override void LoadXmlText(string xml) // Loading xml text when copy/paste/undo/redo
        {
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);
            string data = doc.DocumentElement.Attributes["Data"].Value;
            data = data.Replace(' ', ',');
            _wpoints = new Point[4];
            for (int ii = 0; ii < 4; ii++)
                _wpoints[ii] = new Point();
            DataToPoints(data, ref _wpoints, true);
        }
        /// <summary>
        /// Writes the device arc as path text. The rotation slot carries 0 followed by the
        /// large-arc and direction flags, or "180 0 0" for a half arc, which DataToPoints reads
        /// back as _angle 180. Start (0,50), end (20,50), radii 10 and a half arc give "M 0,50 A
        /// 10,10 180 0 0 20,50". A closed arc ends in " z".
        /// </summary>
        private string GetData() // Returns device coordinate
        {
            string data = "M "
                + _points[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," 
                + _points[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            data += " A "
                + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + ","
                + _ry.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if (_angle != 180.0)
                data += " 0 " + _large+ " " + _direction + " ";
            else
                data += " 180 0 0 ";
            data += _points[1].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," 
                + _points[1].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if (_data.EndsWith("z") || _closed)
                data += " z";

            return data;
        }
        /// <summary>
        /// Uses the same layout from the world points and radii, except that the rotation slot
        /// holds _angle itself when it is not 180.
        /// </summary>
        private string GetWData() // Returns world coordinate
        {
            string data = "M "
                + _wpoints[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + ","
                + _wpoints[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            data += " A "
                + _wrx.ToString(CultureInfo.InvariantCulture.NumberFormat) + ","
                + _wry.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if (_angle != 180.0)
                data += " " + _angle.ToString(CultureInfo.InvariantCulture.NumberFormat)
                    + " " + _large + " " + _direction + " ";
            else
                data += " 180 0 0 ";
            data += _wpoints[1].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," 
                + _wpoints[1].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if (_data.EndsWith("z") || _closed)
                data += " z";

            return data;
        }

        /// <summary>
        /// The base point is the arc's start.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _points[0].X;
            y = _points[0].Y;
        }
        /// <summary>
        /// Grows the min/max box to include the arc's outline bounds, read from the element's
        /// current geometry.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx,
            ref double miny, ref double maxy)
        {
            _rect = ((System.Windows.Shapes.Path)_element).Data.GetOutlinedPathGeometry().Bounds;     // the arc where Move/Resize put it
            if (_rect.Left < minx)
                minx = _rect.Left;
            if (_rect.Right > maxx)
                maxx = _rect.Right;
            if (_rect.Top < miny)
                miny = _rect.Top;
            if (_rect.Bottom > maxy)
                maxy = _rect.Bottom;
        }
        /// <summary>
        /// Builds the geometry at the offset before shifting the stored points, since both start
        /// from the old positions plus dx and dy. AddHandles then reparses that geometry, so the
        /// handles land on the moved arc.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
            StreamGeometry pg = new StreamGeometry();
            pg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = pg.Open())
            {
                ctx.BeginFigure(new Point(_points[0].X + dx, _points[0].Y + dy), true, _closed);
                ctx.ArcTo(new Point(_points[1].X + dx, _points[1].Y + dy), new Size(_rx, _ry),
                    0.0, _largearc, SweepDirection.Counterclockwise, true, false);
            }
            pg.Freeze();
            path.Data = pg;
            _back.Data = pg;
            for (int ii = 0; ii < 4; ii++) 
            {
                _points[ii].X += dx;
                _points[ii].Y += dy;
            }
            AddHandles();
            base.Move(dx, dy);
        }
        /// <summary>
        /// Resizes live for a dragged handle. A non-standard arc only resizes its shadow. For a
        /// standard arc, the pointer goes through RevConvCoord, the handle's rule changes the
        /// radii, ends or sweep, and the geometry is rebuilt. Points 2 and 3 are not recalculated
        /// here.
        /// </summary>
        public override void Resize(ref string handle, double x, double y)
        {
            if (_nonstandard)
                ResizeNonStandard(ref handle, x, y);
            else
            {
                RevConvCoord(ref x, ref y);
                System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
                StreamGeometry pg;
                if (handle == "Base")
                {
                    // Dragging the centre turns the arc into a circular segment through both ends.
                    // width is the half chord and height the pointer's distance from the chord.
                    // The radius is their hypotenuse, and the sweep is 2·Atan(half chord/height).
                    // Half chord 10 with height 10 gives radius 14.14 and sweep 90, and height 0
                    // gives radius 10 and sweep 180. The large-arc flag is set when the pointer is
                    // nearer the apex line than the chord is.
                    _circular = true;
                    RemoveHandle("2");
                    RemoveHandle("4");
                    double radius, width, height;
                    if (_vertical)
                    {
                        _largearc = (Math.Abs(x - _points[2].X) < Math.Abs(_points[2].X - _points[0].X));
                        width = Math.Abs(_points[2].Y - _points[0].Y);
                        height = Math.Abs(x - _points[0].X);
                    }
                    else
                    {
                        _largearc = (Math.Abs(y - _points[2].Y) < Math.Abs(_points[2].Y - _points[0].Y));
                        width = Math.Abs(_points[2].X - _points[0].X);
                        height = Math.Abs(y - _points[0].Y);
                    }
                    radius = Math.Atan(height / width);
                    _rx = width / Math.Cos(radius);
                    _ry = _rx;
                    _angle = (90.0 - radius / Math.PI * 180.0) * 2;
                }
                else
                {
                    int ID = int.Parse(handle);
                    // The apex handle sets the bulge depth. For a vertical chord, rx becomes the
                    // pointer's X distance from the chord; otherwise ry becomes its Y distance.
                    // Once the arc is circular this handle is ignored.
                    if (ID == 2)
                    {
                        if (!_circular)
                        {
                            if (_vertical)
                                _rx = Math.Abs(x - _points[0].X);
                            else
                                _ry = Math.Abs(y - _points[0].Y);
                        }
                    }
                    else if (ID == 4)
                    {
                        // Handle "4" rescales the arc while keeping rx:ry, taking the pointer's
                        // distance from the apex line as the new half chord. Vertical example:
                        // apex Y 50, rx 5, ry 10 and pointer y 30 give ry 20, rx 10 and ends at 30
                        // and 70.
                        if (_vertical)
                        {
                            double aa = Math.Abs(y - _points[2].Y);
                            _rx = _rx * aa / _ry;
                            _ry = aa;
                            if (_points[0].Y < _points[1].Y)
                            {
                                _points[0].Y = y;
                                _points[1].Y = y + _ry * 2.0;
                            }
                            else
                            {
                                _points[1].Y = y;
                                _points[0].Y = y + _ry * 2.0;
                            }
                        }
                        else
                        {
                            double aa = Math.Abs(x - _points[2].X);
                            _ry = _ry * aa / _rx;
                            _rx = aa;
                            if (_points[0].X > _points[1].X)
                            {
                                _points[0].X = x;
                                _points[1].X = x - _rx * 2.0;
                            }
                            else
                            {
                                _points[1].X = x;
                                _points[0].X = x - _rx * 2.0;
                            }
                        }
                    }
                    else
                    {
                        // An end handle (ID 0 or 1) moves that end along the chord line and sets
                        // the half-chord radius. A circular arc then recomputes its radius and
                        // sweep from the half chord and the centre's distance to the chord, as the
                        // centre drag does.
                        if (_vertical)
                        {
                            _points[ID].Y = y;
                            _ry = Math.Abs(_points[1].Y - _points[0].Y) / 2;
                            if (_circular)
                            {
                                double width = Math.Abs(_points[3].X - _points[0].X);
                                double radius = Math.Atan(width / _ry);
                                _rx = Math.Sqrt(_ry * _ry + width * width);
                                _ry = _rx;
                                _angle = (90.0 - radius / Math.PI * 180.0) * 2;
                            }
                        }
                        else
                        {
                            _points[ID].X = x;
                            _rx = Math.Abs(_points[1].X - _points[0].X) / 2;
                            if (_circular)
                            {
                                double height = Math.Abs(_points[3].Y - _points[0].Y);
                                double radius = Math.Atan(height / _rx);
                                _ry = Math.Sqrt(_rx * _rx + height * height);
                                _rx = _ry;
                                _angle = (90.0 - radius / Math.PI * 180.0) * 2;
                            }
                        }
                    }
                }
                // Rebuilds the frozen geometry shared by the element and the highlight path.
                pg = new StreamGeometry();
                pg.FillRule = FillRule.EvenOdd;
                using (StreamGeometryContext ctx = pg.Open())
                {
                    ctx.BeginFigure(new Point(_points[0].X, _points[0].Y), true, _closed);
                    ctx.ArcTo(new Point(_points[1].X, _points[1].Y), new Size(_rx, _ry),
                        0.0, _largearc, SweepDirection.Counterclockwise, true, false);
                }
                pg.Freeze();
                path.Data = pg;
                _back.Data = pg;
                UpdateValues(0.0, 0.0);
            }
        }
        /// <summary>
        /// While dragging, only the dashed shadow moves. "0" sets rx, "1" sets ry and "4" sets
        /// both, from the pointer's distance to the centre, and "Base" is ignored. EndResize
        /// redraws the arc itself.
        /// </summary>
        private void ResizeNonStandard(ref string handle, double x, double y)
        {
            if (handle == "Base") return;

            RevConvCoord(ref x, ref y);
            if (handle == "0")
            {
                _rx = Math.Abs(x - _points[3].X);
            }
            else if (handle == "1")
            {
                _ry = Math.Abs(_points[3].Y - y);
            }
            else if (handle == "4")
            {
                _rx = Math.Abs(x - _points[3].X);
                _ry = Math.Abs(_points[3].Y - y);
            }
            Canvas.SetLeft(_shadow, _points[3].X - _rx);
            Canvas.SetTop(_shadow, _points[3].Y - _ry);
            _shadow.Width = _rx * 2;
            _shadow.Height = _ry * 2;
        }
        public override void EndResize(string handle)
        {
            // Scales each end's offset from the centre by the new radius over the radius saved
            // when the handles appeared, which keeps its angle on the ellipse. Centre (0,0), end
            // (10,0), saved rx 10 and new rx 15 give (15,0). A standard arc returns at once, since
            // Resize already redrew it.
            if (!_nonstandard) return;
            _points[0].X = _points[3].X + (_points[0].X - _points[3].X) * _rx / _rxSaved;
            _points[0].Y = _points[3].Y + (_points[0].Y - _points[3].Y) * _ry / _rySaved;
            _points[1].X = _points[3].X + (_points[1].X - _points[3].X) * _rx / _rxSaved;
            _points[1].Y = _points[3].Y + (_points[1].Y - _points[3].Y) * _ry / _rySaved;
            Refresh();
        }
        /// <summary>
        /// Re-reads the polyline as the matching constructor does and redraws _path, keeping the
        /// current closed and large-arc flags.
        /// </summary>
        public void Resize(System.Windows.Shapes.Polyline poly)
        {
            _points[2].X = poly.Points[0].X;
            _points[2].Y = poly.Points[0].Y;
            _points[0].X = poly.Points[2].X;
            _points[0].Y = poly.Points[2].Y;
            _points[1].X = poly.Points[3].X;
            _points[1].Y = poly.Points[3].Y;
            _rx = Math.Abs(_points[0].X - _points[2].X);
            _ry = Math.Abs(_points[0].Y - _points[2].Y);

            StreamGeometry pg = new StreamGeometry();
            pg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = pg.Open())
            {
                ctx.BeginFigure(new Point(_points[0].X, _points[0].Y), true, _closed);
                ctx.ArcTo(new Point(_points[1].X, _points[1].Y), new Size(_rx, _ry),
                    0.0, _largearc, SweepDirection.Counterclockwise, true, false);
            }
            pg.Freeze();
            _path.Data = pg;
        }
        public override void HandleMove(string handle, double x, double y)
        {
            // Dragging "Base" only offsets the first child of the TransformGroup in
            // RenderTransform, which must be a TranslateTransform. The offset is measured from
            // (start X, apex Y) for a vertical chord or (apex X, start Y) otherwise, the centre of
            // a non-circular half arc.
            if (handle == "Base")
            {
                TranslateTransform tt = (TranslateTransform)((TransformGroup)RenderTransform).Children[0];
                if (_vertical)
                {
                    tt.X = x - _points[0].X;
                    tt.Y = y - _points[2].Y;
                }
                else
                {
                    tt.X = x - _points[2].X;
                    tt.Y = y - _points[0].Y;
                }
            }
            else
                Resize(ref handle, x, y);
        }
        public override void HandleMoveEnd(string handle)
        {
            // Commits the preview offset through Move, then zeroes the transform. Zeroing first
            // would lose the offset, and skipping the reset would shift the arc twice.
            if (handle == "Base")
            {
                TranslateTransform tt = (TranslateTransform)((TransformGroup)RenderTransform).Children[0];
                Move(tt.X, tt.Y);
                tt.X = 0.0;
                tt.Y = 0.0;
            }
        }
        /// <summary>
        /// Maps each world point and both radii to device space. For a non-standard arc it then
        /// solves the centre, shadow and angles that DataToPoints skips for world input, and
        /// finally redraws. _points needs at least as many slots as _wpoints.
        /// </summary>
        public override void WcToDvc(ViewCoeff coeff)
        {
            for (int ii = 0, ith = _wpoints.Length; ii < ith; ii++)
            {
                double dx, dy;
                coeff.WcToDvc(_wpoints[ii].X, _wpoints[ii].Y, out dx, out dy);
                _points[ii].X = dx;
                _points[ii].Y = dy;
            }
            coeff.WcToDvcDelta(_wrx, out _rx);
            coeff.WcToDvcDelta(_wry, out _ry);
            if (_nonstandard)
            {
                CalcCenterPoint();
                AddShadow();
                GetAngle();
            }

            Refresh();
            RefreshHandles();
        }
        /// <summary>
        /// Maps the device points and radii back to world space. Nothing is redrawn and no other
        /// state changes.
        /// </summary>
        public override void DvcToWc(ViewCoeff coeff)
        {
            for (int ii = 0, ith = _wpoints.Length; ii < ith; ii++)
            {
                double wx, wy;
                coeff.DvcToWc(_points[ii].X, _points[ii].Y, out wx, out wy);
                _wpoints[ii].X = wx;
                _wpoints[ii].Y = wy;
            }
            coeff.DvcToWcDelta(_rx, out _wrx);
            coeff.DvcToWcDelta(_ry, out _wry);
        }
    }
}
