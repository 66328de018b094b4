/*
 * Wraps a WPF rectangle shape as an editable icon element. It keeps the top-left corner and size
 * in device fields (_x, _y, _width, _height) and a second copy in world fields, and ViewCoeff
 * converts between the two. Each geometry change ends in Refresh or an equivalent block, which
 * repositions the shape and a transparent backing rectangle and rewrites the position node's value
 * attributes. Dragged handles call HandleMove on each mouse move and HandleMoveEnd once at the
 * end; the center handle is previewed through a render translation and committed only at the end.
 * The same state is written out as editor XML, XAML with optional anchor bindings, SVG, and a
 * world-coordinate XML text form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    public class Rectangle: Element
    {
        /// <summary>
        /// Device-space top-left corner and size. Refresh, Resize, SetPosition and SetDimension
        /// copy these onto the shape.
        /// </summary>
        internal double _x;
        internal double _y;
        internal double _width;
        internal double _height;
        // base point of location
        internal double _bx;
        /// <summary>
        /// _bx and _by form an offset that GetField adds to the box and Resize subtracts from
        /// pointer coordinates. They stay at zero unless the second constructor or SetBase sets
        /// them.
        /// </summary>
        internal double _by;
        // whole coordinate
        private  double _wx;
        /// <summary>
        /// The world-space corner and size are set by SetCoordinate, LoadXmlText and DvcToWc, and
        /// read by GenXmlText and WcToDvc. Moving or resizing leaves them stale until DvcToWc runs.
        /// </summary>
        private  double _wy;
        private  double _widthw;
        private  double _heightw;
        /// <summary>
        /// Transparent rectangle drawn behind the shape and enlarged by _thickness on each axis;
        /// its stroke turns gold to show the highlight.
        /// </summary>
        private System.Windows.Shapes.Rectangle _back;
        /// <summary>
        /// When set, AddHandles creates only the SE handle and Resize keeps height divided by width
        /// equal to _ratio.
        /// </summary>
        private bool _proportional = false;
        /// <summary>
        /// Height divided by width, captured when Proportional is turned on or when SetDimension
        /// runs in proportional mode.
        /// </summary>
        double _ratio;

        // base point is left up corner
        public Rectangle(System.Windows.Shapes.Rectangle rect, 
                         bool textboundary = false) : base(rect)
        {
            // Position comes from the Canvas attached properties, so the shape must already have
            // Canvas.Left/Top and an explicit Width/Height; unset values read back as NaN.
            _x = Canvas.GetLeft(rect);
            _y = Canvas.GetTop(rect);
            _width = rect.Width;
            _height = rect.Height;
            // Seven anchor slots, one per handle AddHandles can create: SE, NW, NE, SW, Center,
            // Top, Side in index order.
            InitializeAnchored(7);
            if (textboundary)
            {
                // Proportional must be set after _width and _height are read because it captures
                // their ratio. The wider _thickness is assigned before AddBack so the backing
                // rectangle is built with it.
                Proportional = true;
                _thickness = 4.0;
            }
            AddBack();
        }
        // defined basepoint
        public Rectangle(System.Windows.Shapes.Rectangle rect, double x, double y,
                         bool textboundary = false) : base(rect)
        {
            // Stores the base point. Unlike the first constructor, a text boundary here keeps the
            // default _thickness.
            _bx = x;
            _by = y;
            _x = Canvas.GetLeft(rect);
            _y = Canvas.GetTop(rect);
            _width = rect.Width;
            _height = rect.Height;
            InitializeAnchored(7);
            if (textboundary)
            {
                Proportional = true;
            }
            AddBack();
        }
        /// <summary>
        /// Setter only. Turning it on recomputes _ratio from the current size, so a zero width
        /// gives an infinite or NaN ratio.
        /// </summary>
        public bool Proportional
        {
            set
            {
                _proportional = value;
                if (_proportional)
                {
                    _ratio = _height / _width;
                }
            }
        }
        // convert from jig
        public Rectangle(System.Windows.Shapes.Polyline poly, bool nomap = false)
        {
            // Builds a new shape from the first three polyline points: point 1 supplies the
            // opposite x and point 2 the opposite y, so a jig drawn in any direction normalizes to
            // a top-left corner and positive size. Example: points (10,20), (4,20), (4,5) give
            // width -6 and height -15, so _x becomes 4, _y becomes 5, and the size is 6 by 15.
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
            _x = poly.Points[0].X;
            _y = poly.Points[0].Y;
            _width = poly.Points[1].X - _x;
            _height = poly.Points[2].Y - _y;
            if (_width < 0)
            {
                _x = poly.Points[1].X;
                _width = -_width;
            }
            if (_height < 0)
            {
                _y = poly.Points[2].Y;
                _height = -_height;
            }
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            rect.Width = _width;
            rect.Height = _height;
            // With nomap the stroke is a fixed black; otherwise it comes from
            // MappedBrush("Color").
            if (nomap)
            {
                rect.Stroke = Brushes.Black;
            }
            else
            {
                rect.Stroke = MappedBrush("Color");
            }
            // The shape is attached with SetElement here because this constructor does not hand it
            // to the base constructor.
            SetElement(rect);
            InitializeAnchored(7);
            AddBack();
        }
        /// <summary>
        /// Shifts the backing rectangle by half the thickness and enlarges it by the full
        /// thickness, so its stroke band surrounds the shape's outline. Example: _x=10, _width=50
        /// and thickness 4 give left 8 and width 54. Inserting at index 0 puts it first among the
        /// children, so it is drawn underneath them.
        /// </summary>
        protected override void AddBack()
        {
            _back = new System.Windows.Shapes.Rectangle();
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            this.Children.Insert(0, _back);
        }
        /// <summary>
        /// Reads only the first two entries of each list. The smaller x and the larger y become the
        /// stored corner, and the absolute differences become the size. Example: x {5,2} and y
        /// {1,7} give corner (2,7), width 3 and height 6.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wx = x[0] < x[1] ? x[0] : x[1];
            _wy = y[0] > y[1] ? y[0] : y[1];
            _widthw = Math.Abs(x[0] - x[1]);
            _heightw = Math.Abs(y[0] - y[1]);
        }
        /// <summary>
        /// The handle argument is not used. Highlighting recolors only the backing stroke, leaving
        /// the shape's own stroke untouched.
        /// </summary>
        public override void Highlight(bool bOn, Handle handle)
        {
            if (bOn)
            {
                _back.Stroke = Brushes.Gold;
            }
            else
            {
                _back.Stroke = Brushes.Transparent;
            }
        }
        public void SetBase(double bx, double by)
        {
            _bx = bx;
            _by = by;
        }
        // center point is used for rotation center
        public override bool GetCenterPoint(out double x, out double y)
        {
            // Always succeeds; the center is the midpoint of the device-space box.
            x = _x + _width / 2;
            y = _y + _height / 2;
            return true;
        }
        /// <summary>
        /// Works on the box's two corners taken relative to (cx, cy). An unknown command changes
        /// nothing but still refreshes.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            double minx = _x;
            double miny = _y;
            double maxx = _x + _width;
            double maxy = _y + _height;
            double x11, y11, x21, y21;
            switch (command)
            {
                case "RotLeft":
                case "RotRight":
                    // A quarter turn maps an offset (dx, dy) to (dy, -dx) for RotLeft and to (-dy,
                    // dx) for RotRight. The new top-left is the smaller of the rotated corners,
                    // and width and height swap. Example: a box at (0,0) of size 4 by 2 rotated
                    // left about (0,0) gives corners (0,0) and (2,-4), so _x=0, _y=-4 and the size
                    // is 2 by 4.
                    x11 = minx - cx;
                    y11 = miny - cy;
                    x21 = maxx - cx;
                    y21 = maxy - cy;
                    if (command == "RotLeft")
                    {
                        minx = cx + y11;
                        miny = cy - x11;
                        maxx = cx + y21;
                        maxy = cy - x21;
                    }
                    else
                    {
                        minx = cx - y11;
                        miny = cy + x11;
                        maxx = cx - y21;
                        maxy = cy + x21;
                    }
                    _x = minx < maxx ? minx : maxx;
                    _y = miny < maxy ? miny : maxy;
                    double tmp = _width;
                    _width = _height;
                    _height = tmp;
                    break;

                case "FlipX":
                    // Mirroring about cx keeps the width and only changes which corner is the left
                    // one. Example: _x=2 and _width=3 flipped about cx=0 give -2 and -5, so _x=-5.
                    minx = cx - (minx - cx);
                    maxx = cx - (maxx - cx);
                    _x = minx < maxx ? minx : maxx;
                    break;

                case "FlipY":
                    miny = cy - (miny - cy);
                    maxy = cy - (maxy - cy);
                    _y = miny < maxy ? miny : maxy;
                    break;
            }
            // Refresh redraws the shape and backing box; handles are rebuilt separately because
            // their positions derive from the new corners.
            Refresh();
            RefreshHandles();
            UpdateValues(0, 0);
        }
        public override void AddHandles()
        {
            // The order of the AddHandle calls matches the _anchored index, so SE always uses slot
            // 0. Proportional shapes get only this handle: they resize from one corner and have no
            // center handle to drag.
            AddHandle("SE", _x + _width, _y + _height, _anchored[0], 0);
            if (!_proportional)
            {
                AddHandle("NW", _x, _y, _anchored[1], 0);
                AddHandle("NE", _x + _width, _y, _anchored[2], 0);
                AddHandle("SW", _x, _y + _height, _anchored[3], 0);
                AddHandle("Center", _x + _width / 2, _y + _height / 2, _anchored[4], 0);

                AddHandle("Top", _x + _width / 2, _y, _anchored[5], 0);
                AddHandle("Side", _x + _width, _y + _height / 2, _anchored[6], 0);
            }
        }
        /// <summary>
        /// Stroke and fill are stored as indexes returned by MatchProperty rather than as text. The
        /// value1 to value4 attributes written on the position node are the ones UpdateValues later
        /// overwrites.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string str1 = GetStroke();
            string fill = GetFill("Rectangle");

            XmlNode xmlNode = base.GetXml(doc);

            AddAttribute(xmlNode, "type", "Rectangle");
            int m = MatchProperty(doc, "Stroke", str1);
            int n = MatchProperty(doc, "Fill", fill);
            AddAttribute(xmlNode, "stroke", m.ToString());
            AddAttribute(xmlNode, "fill", n.ToString());
            AddAttribute(xmlNode, "arrowactive", "Collapsed");
            AddAttribute(xmlNode, "angleactive", "Collapsed");
            AddAttribute(xmlNode, "pointactive", "Collapsed");
            AddPositionNode();
            AddAttribute(_positionnode, "var1", "Left");
            AddAttribute(_positionnode, "value1", _x.ToString());
            AddAttribute(_positionnode, "var2", "Top");
            AddAttribute(_positionnode, "value2", _y.ToString());
            AddAttribute(_positionnode, "var3", "Width");
            AddAttribute(_positionnode, "value3", _width.ToString());
            AddAttribute(_positionnode, "var4", "Height");
            AddAttribute(_positionnode, "value4", _height.ToString());
            return xmlNode;
        }
        // to modify editing value after duplicate
        public override void Update(XmlNode node)
        {
            // Reads size, then position, from the node's Width, Height, Canvas.Left and Canvas.Top
            // entries, redraws, and only then lets the base class apply its part of the node.
            _width = GetDouble(node, "Width");
            _height = GetDouble(node, "Height");
            _x = GetDouble(node, "Canvas.Left");
            _y = GetDouble(node, "Canvas.Top");
            Refresh();
            base.Update(node);
        }
        /// <summary>
        /// Copies the fields onto the shape and backing box, then rewrites the position node. The
        /// cast requires _element to be a WPF Rectangle. Handles are not moved here.
        /// </summary>
        void Refresh()
        {
            System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)_element;
            rect.Width = _width;
            rect.Height = _height;
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            UpdateValues(0, 0);
        }
        // for Model animation
        public override void UpdateValues(double dx, double dy)
        {
            // Until a position node exists there is nothing to update, so earlier calls have no
            // effect.
            if (_positionnode == null)
            {
                return;
            }
            // dx and dy shift only the reported position, not the stored fields; the size is
            // written unchanged.
            _positionnode.Attributes["value1"].Value = (_x + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_y + dy).ToString();
            _positionnode.Attributes["value3"].Value = _width.ToString();
            _positionnode.Attributes["value4"].Value = _height.ToString();
        }
        // for editing Model
        public override string ChangeValue(string name, string value)
        {
            // Value1 to Value4 correspond to left, top, width and height, as laid out in GetXml.
            // An empty return means the edit was applied; any other string is the message to show.
            double d = 0;
            if (!double.TryParse(value, out d))
                return value + " is not a number.";
            if (name == "Value3" || name == "Value4")
            {
                // A zero or negative width or height is refused. UpdateValues rewrites the node
                // from the unchanged fields so it again shows the current size.
                if (d <= 0)
                {
                    string t = name == "Value3" ? "Width" : "Height";
                    UpdateValues(0, 0);
                    return t + " must be positive.";
                }
            }
            // An unrecognized name matches no branch but still triggers a redraw and returns
            // success.
            if (name == "Value1")
            {
                _x = d;
            }
            else if (name == "Value2")
            {
                _y = d;
            }
            else if (name == "Value3")
            {
                _width = d;
            }
            else if (name == "Value4")
            {
                _height = d;
            }
            Refresh();
            RefreshHandles();
            return "";
        }
        /// <summary>
        /// Returns a XAML Rectangle element. With ResolveAnchor set, handles tied to anchors
        /// replace fixed numbers with bindings through a StaticResource named Calc, which the
        /// consuming XAML must define.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            string xaml;

            string width = "";
            string height = "";
            string top = "";
            string left = "";

            string range = "";
            string anchor = "";

            // resolve the binding between handle and anchor
            bool hasMultiWidth = false;
            // When the Side anchor's parameter names several paths, width and left are emitted as
            // MultiBinding property elements instead of attributes; the two flags are always set
            // together.
            bool hasMultiLeft = false;

            if (ResolveAnchor)
            {
                string yanchor1 = "";
                string xanchor1 = "";
                string yanchor2 = "";
                string xanchor2 = "";
                string xrange = "";
                string yrange = "";
                foreach (Handle h in _handles)
                {
                    if (h.Anchor != null)
                    {
                        Anchor a = h.Anchor;
                        string id = h.ID;
                        // An NE handle anchored in direction 1 binds the top edge to the anchor's
                        // yparam. yconv is passed as the converter parameter when present, with
                        // its spaces turned into underscores.
                        if (id == "NE" && a.Direction == 1)
                        {
                            yanchor1 = a.GetParam("yparam");
                            xanchor1 = a.GetParam("yconv").Replace(' ', '_');
                            if (!string.IsNullOrEmpty(xanchor1))
                            {
                                top = "{Binding XPath=" + yanchor1 + ",Converter={StaticResource Calc},ConverterParameter="
                                      + xanchor1 + "}";
                            }
                            else
                            {
                                top = "{Binding XPath=" + yanchor1 + "}";
                            }
                        }
                        else if (id == "SE" && a.Direction == 1)
                        {
                            // The SE anchor only records its path and expression here. The height
                            // binding is assembled after the loop, once the NE values are known.
                            yanchor2 = a.GetParam("yparam");
                            xanchor2 = a.GetParam("yconv").Replace(' ', '_');
                        }
                        // width could be derived from center, left and right
                        // range is calculated only for Side (width) handle
                        else if (id == "Side" && a.Direction == 2)
                        {
                            // Width becomes twice the anchor expression and left becomes its
                            // negation, so the rectangle stays centered on x = 0 as the value
                            // changes. A nonzero handle offset is prepended as "dx+". Example:
                            // offset 3 and expression a give width (3+a)*2 and left (3+a)*-1.
                            yrange = a.GetParam("xparam");
                            xrange = a.GetParam("xconv").Replace(' ', '_');
                            double dx, dy;
                            h.GetOffset(out dx, out dy);
                            if (dx != 0)
                            {
                                xrange = dx.ToString(CultureInfo.InvariantCulture.NumberFormat)
                                         + "+" + xrange;
                            }
                            // A comma in xparam means several source paths, so the binding is
                            // deferred to MultiBinding below.
                            if (yrange.Contains(","))
                            {
                                hasMultiWidth = true;
                                hasMultiLeft = true;
                                range = yrange;
                                anchor = xrange;
                            }
                            else
                            {
                                width = "{Binding XPath=" + yrange
                                        + ",Converter={StaticResource Calc},ConverterParameter=(" + xrange + ")*2}";
                                left = "{Binding XPath=" + yrange
                                        + ",Converter={StaticResource Calc},ConverterParameter=(" + xrange + ")*-1}";
                            }
                        }
                    }
                }
                // Height is bound only when the NE anchor has an expression. If SE has an
                // expression on the same path, height is (SE)-(NE). If SE has no expression, the
                // current bottom is held fixed and height is bottom minus the NE expression; e.g.
                // _y=10 and _height=20 give 30-(expr). SE on a different path leaves height as a
                // number.
                if (xanchor1 != "")
                {
                    if (xanchor2 != "")
                    {
                        if (yanchor1 == yanchor2)
                        {
                            height = "{Binding XPath=" + yanchor1 + ",Converter={StaticResource Calc},ConverterParameter=("
                                     + xanchor2 + ")-("
                                     + xanchor1 + ")}";
                        }
                    }
                    else
                    {
                        height = "{Binding XPath=" + yanchor1 + ",Converter={StaticResource Calc},ConverterParameter="
                                 + (_y + _height).ToString(CultureInfo.InvariantCulture.NumberFormat)
                                 + "-(" + xanchor1 + ")}";
                    }
                }
            }
            // Anything not bound falls back to the current device value, formatted with the
            // invariant culture so the XAML always uses a dot as decimal separator.
            if (width == "")
            {
                width = _width.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (height == "")
            {
                height = _height.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (top == "")
            {
                top = _y.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            if (left == "")
            {
                left = _x.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            xaml = "<Rectangle";
            // Width and Canvas.Left attributes are left out when the same properties are supplied
            // as property elements below.
            if (!hasMultiWidth)
            {
                xaml += " Width=\"" + width + "\"";
            }
            xaml += " Height=\"" + height + "\"";
            xaml += " Canvas.Top=\"" + top + "\"";
            if (!hasMultiLeft)
            {
                xaml += " Canvas.Left=\"" + left + "\"";
            }
            xaml += SimpleProperty();
            xaml += ">";
            if (hasMultiWidth)
            {
                xaml += "<Rectangle.Width>";
                xaml += MultiBinding(range, "(" + anchor + ")*2");
                xaml += "</Rectangle.Width>";
            }
            if (hasMultiLeft)
            {
                xaml += "<Canvas.Left>";
                xaml += MultiBinding(range, "(" + anchor + ")*-1");
                xaml += "</Canvas.Left>";
            }
            // The fill markup from GradientFill is placed inside the element.
            xaml += GradientFill("Rectangle");
            xaml += "</Rectangle>";
            return xaml;
        }
        /// <summary>
        /// Emits one SVG rect in device coordinates. Gradient fills point to the ids lineary (names
        /// containing Horizontal) and linearx (Vertical), which this method does not define. Fills
        /// starting with '@' or '#' become plain black, and any other fill adds no fill attribute.
        /// </summary>
        public override string GenSvg()
        {
            string str = "";

            int grad = 0;
            str += "<rect ";
            str += "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "width=\"" + _width.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "height=\"" + _height.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            // "----" and "None" mark an empty fill. Values starting with '@' or '#' are excluded
            // before the name is searched for a direction word.
            if (!string.IsNullOrEmpty(_fill) && _fill != "----" && _fill != "None" && _fill[0] != '@' && _fill[0] != '#')
            {
                if (_fill.Contains("Vertical"))
                {
                    grad = 2;
                }
                else if (_fill.Contains("Horizontal"))
                {
                    grad = 1;
                }
            }
            // With no stroke set, a gradient rect gets an explicit stroke none, while a
            // non-gradient rect gets no stroke attribute.
            if (_stroke != null && _stroke != "----" && _stroke != "None")
            {
                str += "stroke=\"" + ConvBinding(_stroke) + "\" ";
            }
            else
            {
                if (grad > 0)
                {
                    str += "stroke=\"none\" ";
                }
            }
            if (grad == 1)
            {
                str += "fill=\"url(#lineary)\" ";
            }
            else if (grad == 2)
            {
                str += "fill=\"url(#linearx)\" ";
            }
            else if (!string.IsNullOrEmpty(_fill))
            {
                if (_fill[0] == '@' || _fill[0] == '#')
                {
                    str += "fill=\"black\" ";
                }
            }
            str += "/>";
            return str;
        }
        /// <summary>
        /// Writes the world-coordinate copy, so it reflects the current shape only after DvcToWc or
        /// SetCoordinate.
        /// </summary>
        public override string GenXmlText()
        {
            string str = "<Rectangle"
                         + " Width=\"" + _widthw.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\""
                         + " Height=\"" + _heightw.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\""
                         + " X=\"" + _wx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\""
                         + " Y=\"" + _wy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\""
                         + SimpleProperty()
                         + ">";
            str += "</Rectangle>";
            return str;
        }
        /// <summary>
        /// Restores only the world fields; nothing is redrawn until WcToDvc converts them to device
        /// space. Malformed XML throws from LoadXml.
        /// </summary>
        public override void LoadXmlText(string xml)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);
            XmlNode node = xmlDocument.DocumentElement;
            _wx = GetDouble(node, "X");
            _wy = GetDouble(node, "Y");
            _widthw = GetDouble(node, "Width");
            _heightw = GetDouble(node, "Height");
        }
        /// <summary>
        /// Returns the device top-left corner without the _bx/_by offset.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _x;
            y = _y;
        }
        // to change shape for shape transform
        public void SetDimension(double width, double height)
        {
            // Keeps the top-left fixed. In proportional mode the new size also becomes the ratio
            // that later resizes preserve. The position node is not rewritten here.
            _width = width;
            _height = height;
            if (_proportional)
            {
                _ratio = _height / _width;
            }
            System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)_element;
            rect.Width = width;
            rect.Height = height;
            _back.Width = width + _thickness;
            _back.Height = height + _thickness;
            RefreshHandles();
        }
        public void GetDimension(out double width, out double height)
        {
            width = _width;
            height = _height;
        }
        /// <summary>
        /// Moves only the shape and backing box; handles and position node values keep their
        /// previous values.
        /// </summary>
        public void SetPosition(double x, double y)
        {
            _x = x;
            _y = y;
            System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)_element;
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
        }
        /// <summary>
        /// Widens the running bounds with the box shifted by the base point. Example: _bx=100, _x=5
        /// and _width=10 raise maxx to at least 115. Values passed in are only ever widened, never
        /// narrowed.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_bx + _x < minx)
            {
                minx = _bx + _x;
            }
            if (_bx + _x + _width > maxx)
            {
                maxx = _bx + _x + _width;
            }
            if (_by + _y < miny)
            {
                miny = _by + _y;
            }
            if (_by + _y + _height > maxy)
            {
                maxy = _by + _y + _height;
            }
        }
        /// <summary>
        /// base.Move runs before Refresh, which redraws and rewrites the position node from the
        /// shifted fields.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x += dx;
            _y += dy;
            base.Move(dx, dy);
            Refresh();
        }
        // general resizing procedure for rectangle all around(with _bx, _by)
        // modification on both sides
        public override void Resize(ref string handle, double x, double y)
        {
            // redirect handle depending to flip/rotate
            if (handle == "Center")
            {
                // Center drags are handled by the translation in HandleMove, not by resizing.
                return;
            }
            // Pointer coordinates pass through RevConvCoord first. Every edge below is compared
            // with the pointer minus the base point.
            RevConvCoord(ref x, ref y);
            double newh = 0;
            double neww = 0;
            System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)_element;
            if (handle == "Top")
            {
                // Top moves both edges symmetrically: the top goes to the pointer and the bottom
                // moves the same distance the other way, so the vertical center stays put.
                // Example: _y=0, _height=10 and a pointer at 2 give _y=2 and height 6, with the
                // bottom at 8.
                double bot = _y + _height;
                double newyoffset = y - _by - _y;
                _y = y - _by;
                newh = bot - _y - newyoffset;
                neww = _width;
            }
            else if (handle == "Side")
            {
                // Side does the same horizontally: the right edge follows the pointer and the left
                // moves out by the same amount. Example: _x=0, _width=10 and a pointer at 12 give
                // width 14 and _x=-2.
                double right = _x + _width;
                double newxoffset = x - _bx - right;
                neww = _width + 2 * newxoffset;
                _x = x - _bx - neww;
                newh = _height;
            }
            else if (handle[0] == 'N')
            {
                // North corners move the top edge to the pointer and keep the bottom.
                double bot = _y + _height;
                _y = y - _by;
                newh = bot - _y;
            }
            else if (handle[0] == 'S')
            {
                // South corners keep the top and put the bottom at the pointer.
                newh = _height + y - (_by + _y + _height);
            }
            // The second letter picks the horizontal edge. Top and Side have no W or E there, so
            // they skip this step.
            if (handle[1] == 'W')
            {
                double right = _x + _width;
                _x = x - _bx;
                neww = right - _x;
            }
            else if (handle[1] == 'E')
            {
                neww = _width + x - (_bx + _x + _width);
            }
            // Proportional mode keeps height divided by width at _ratio by enlarging whichever
            // dimension falls short. Example: ratio 0.5, width 10 and height 3 give 5 > 3, so
            // height becomes 5.
            if (_proportional)
            {
                if (neww * _ratio > newh)
                {
                    newh = neww * _ratio;
                }
                else
                {
                    neww = newh / _ratio;
                }
            }
            // A computed size of zero or less is not applied; the previous width or height stays.
            if (neww > 0)
            {
                _width = neww;
            }
            if (newh > 0)
            {
                _height = newh;
            }
            // The position node is updated here, but handles are not moved.
            Canvas.SetLeft(rect, _x);
            Canvas.SetTop(rect, _y);
            rect.Width = _width;
            rect.Height = _height;
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            UpdateValues(0, 0);
        }
        // called by MouseMove
        // Do not update XML for any change. Do it after after MouseUp
        public override void HandleMove(string handle, double x, double y)
        {
            // A center drag is only a preview: the first child of the render TransformGroup, which
            // must be a TranslateTransform, is offset from the box center to the pointer without
            // touching the fields. Every other handle resizes directly on each move.
            if (handle == "Center")
            {
                TranslateTransform t = (TranslateTransform)((TransformGroup)RenderTransform).Children[0];
                t.X = x - (_x + _width * 0.5);
                t.Y = y - (_y + _height * 0.5);
            }
            else
            {
                Resize(ref handle, x, y);    
            }
        }
        public override void HandleMoveEnd(string handle)
        {
            // The committed move equals the preview offset. Resetting the translation afterwards
            // keeps the shape from being shifted twice. Other handles need nothing here because
            // Resize already applied them.
            if (handle == "Center")
            {
                // reverse sequence to GetTransform
                TranslateTransform t = (TranslateTransform)((TransformGroup)RenderTransform).Children[0];
                Move(t.X, t.Y);
                t.X = 0; t.Y = 0;
            }
        }
        // include redraw
        public override void WcToDvc(ViewCoeff coeff)
        {
            // The device fields are replaced entirely from the world copy, discarding device edits
            // that were not converted back, and then the shape and handles are redrawn.
            coeff.WcToDvc(_wx, _wy, out _x, out _y);
            coeff.WcToDvcDelta(_widthw, out _width);
            coeff.WcToDvcDelta(_heightw, out _height);
            Refresh();
            RefreshHandles();
        }
        public override void DvcToWc(ViewCoeff coeff)
        {
            // Stores the current device geometry as world values without redrawing; it is the
            // inverse of WcToDvc.
            coeff.DvcToWc(_x, _y, out _wx, out _wy);
            coeff.DvcToWcDelta(_width, out _widthw);
            coeff.DvcToWcDelta(_height, out _heightw);
        }
    }
}
