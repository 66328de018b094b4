/*
 * Wraps a WPF Line shape as an editable drawing element with two sets of endpoints: device
 * coordinates (_x1.._y2), which drive what is drawn, and world coordinates (_wx1.._wy2), which are
 * used by the plain XML text form. Editing paths such as Move, Resize, Modify and ChangeValue
 * change the device coordinates. Refresh then copies them onto the shape and onto a transparent
 * back line used for highlighting, the arrow heads are repositioned, and UpdateValues writes the
 * values into the position XML node if one exists. WcToDvc and DvcToWc convert between the two
 * coordinate sets. Arrow heads are hidden rather than removed, so every serializer checks that an
 * arrow is both non-null and Visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    public class Line: Element
    {
        /// <summary>
        /// Device coordinates of the two endpoints. GenXaml, GenSvg, GetXml and GetField read them,
        /// and they are internal, so code elsewhere in the assembly can also read them.
        /// </summary>
        internal double _x1, _y1, _x2, _y2;  // current DC
        /// <summary>
        /// World coordinates. Only SetCoordinate, LoadXmlText and DvcToWc write them, and only
        /// GenXmlText and WcToDvc read them, so they can differ from the shape on screen until one
        /// of those conversions runs.
        /// </summary>
        private double _wx1, _wy1, _wx2, _wy2;
        private System.Windows.Shapes.Line _back;

        /// <summary>
        /// Copies the endpoints from the wrapped shape before AddBack runs, because AddBack reads
        /// them. When created is true, the stroke is replaced with the mapped "Color" brush. The
        /// Tag strings written by GenXaml ("BothArrows", "StartArrow", "EndArrow") recreate the
        /// matching arrow heads. InitializeAnchored(2) matches the two anchor slots that AddHandles
        /// reads.
        /// </summary>
        public Line(UIElement elem, bool created = false): base(elem)
        {
            System.Windows.Shapes.Line e = (System.Windows.Shapes.Line)elem;
            _x1 = e.X1;
            _x2 = e.X2;
            _y1 = e.Y1;
            _y2 = e.Y2;
            if (created)
            {
                e.Stroke = MappedBrush("Color");
            }
            if (((string)(e.Tag) == "BothArrows") || ((string)(e.Tag) == "StartArrow"))
            {
                AddArrow("ArrowAtStart", true);
            }
            if (((string)(e.Tag) == "BothArrows") || ((string)(e.Tag) == "EndArrow"))
            {
                AddArrow("ArrowAtEnd", true);
            }
            AddBack();
            InitializeAnchored(2);
        }

        /// <summary>
        /// Builds an invisible twin of the line with the same endpoints and thickness. Inserting it
        /// at index 0 puts it behind the other children. Its Transparent stroke, unlike a null
        /// brush, still takes part in WPF hit testing, and Highlight changes only this stroke.
        /// </summary>
        protected override void AddBack()
        {           
            _back = new System.Windows.Shapes.Line();
            _back.X1 = _x1;
            _back.X2 = _x2;
            _back.Y1 = _y1;
            _back.Y2 = _y2;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            this.Children.Insert(0, _back);
        }


        /// <summary>
        /// Creates an arrow head the first time it is requested and afterwards only toggles its
        /// Visibility. The start arrow gets (x1,y1) as its first point and (x2,y2) as the second,
        /// and the end arrow gets them reversed, the same order Move uses. An unknown location does
        /// nothing, and removing an arrow that was never created does nothing.
        /// </summary>
        public override void AddArrow(string location, bool bAdd)
        {
            if (location == "ArrowAtStart")
            {
                if (bAdd)
                {
                    if (_atstart == null)
                    {
                        _atstart = new ArrowHead(_x1, _y1, _x2, _y2, GetStroke(), true);
                        Children.Add(_atstart);
                    }
                    _atstart.Visibility = System.Windows.Visibility.Visible;
                }
                else if (_atstart != null)
                {
                    _atstart.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else if (location == "ArrowAtEnd")
            {
                if (bAdd)
                {
                    if (_atend == null)
                    {
                        _atend = new ArrowHead(_x2, _y2, _x1, _y1, GetStroke(), false);
                        Children.Add(_atend);
                    }
                    _atend.Visibility = System.Windows.Visibility.Visible;
                }
                else if (_atend != null)
                {
                    _atend.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Builds an arrow head from an existing Canvas. A Tag of "ArrowAtStart" gives the start
        /// arrow and any other Tag gives the end arrow. When update is true, a new ArrowHead is
        /// created and added even if one already exists.
        /// </summary>
        public void AddArrow(Canvas cv, bool update)
        {
            if ((string)cv.Tag == "ArrowAtStart")
            {
                if ((_atstart == null) || update)
                {
                    _atstart = new ArrowHead(cv, true);
                    this.Children.Add(_atstart);
                    return;
                }
            }
            else if ((_atend == null) || update)
            {
                _atend = new ArrowHead(cv, false);
                this.Children.Add(_atend);
                return;
            }
        }

        /// <summary>
        /// Reads only the first two entries of each list, so each list must have at least two. The
        /// device coordinates and the shape are left untouched.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wx1 = x[0];
            _wy1 = y[0];
            _wx2 = x[1];
            _wy2 = y[1];
        }

        /// <summary>
        /// The handle argument is not used. Highlighting only recolours the back line, so the
        /// visible stroke keeps its own brush.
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

        /// <summary>
        /// Midpoint of the endpoints, for example (0,0) and (10,4) give (5,2). Always reports
        /// success.
        /// </summary>
        public override bool GetCenterPoint(out double x, out double y)
        {
            x = (_x1 + _x2) / 2.0;
            y = (_y1 + _y2) / 2.0;
            return true;
        }

        /// <summary>
        /// Rotates both endpoints by 90 degrees about (cx,cy) or mirrors them through it. RotLeft
        /// maps the offset (dx,dy) to (dy,-dx), so a point 10 right of the centre moves 10 above it
        /// in screen coordinates, where y grows downward. RotRight maps it to (-dy,dx), so that
        /// point moves 10 below the centre. An unknown command leaves the coordinates as they are
        /// but still refreshes.
        /// </summary>
        public override void Modify(string command, double cx, double cy)
        {
            double dx0, dy0, dx1, dy1;

            switch (command)
            {
                case "RotLeft":
                case "RotRight":
                    dx0 = _x1 - cx;
                    dy0 = _y1 - cy;
                    dx1 = _x2 - cx;
                    dy1 = _y2 - cy;
                    if (command == "RotLeft")
                    {
                        _x1 = cx + dy0;
                        _y1 = cy - dx0;
                        _x2 = cx + dy1;
                        _y2 = cy - dx1;
                    }
                    else
                    {
                        _x1 = cx - dy0;
                        _y1 = cy + dx0;
                        _x2 = cx - dy1;
                        _y2 = cy + dx1;
                    }
                    break;
                case "FlipX":
                    _x1 = cx - (_x1 - cx);
                    _x2 = cx - (_x2 - cx);
                    break;
                case "FlipY":
                    _y1 = cy - (_y1 - cy);
                    _y2 = cy - (_y2 - cy);
                    break;
            }
            Move(0, 0);         // the line, its handles and its arrow heads
            UpdateValues(0, 0);
        }

        /// <summary>
        /// The handle names "1" and "2" are the ones Resize matches to decide which endpoint to
        /// move.
        /// </summary>
        public override void AddHandles()
        {
            AddHandle("1", _x1, _y1, _anchored[0], 0);
            AddHandle("2", _x2, _y2, _anchored[1], 0);
        }

        /// <summary>
        /// Stores the stroke as an index returned by MatchProperty rather than as the brush text. A
        /// visible arrow's size is written as GetSize()-1, and "-1" marks a missing or hidden
        /// arrow.
        /// </summary>
        public override XmlNode GetXml(XmlDocument doc)
        {
            string stroke = GetStroke();
            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Line");
            int iproperty = MatchProperty(doc, "Stroke", stroke);
            AddAttribute(node, "stroke", iproperty.ToString());
            AddAttribute(node, "fill", "0");   // no active fill
            AddAttribute(node, "angleactive", "Collapsed");
            AddAttribute(node, "fillactive", "Collapsed");
            AddAttribute(node, "pointactive", "Collapsed");
            if ((_atstart != null) && _atstart.Visibility == System.Windows.Visibility.Visible)
            {
                AddAttribute(node, "atstart", "True");
                AddAttribute(node, "startarrowsize", (_atstart.GetSize()-1).ToString());
            }
            else
            {
                AddAttribute(node, "atstart", "False");
                AddAttribute(node, "startarrowsize", "-1");
            }
            if ((_atend != null) && _atend.Visibility == System.Windows.Visibility.Visible)
            {
                AddAttribute(node, "atend", "True");
                AddAttribute(node, "endarrowsize", (_atend.GetSize()-1).ToString());
            }
            else
            {
                AddAttribute(node, "atend", "False");
                AddAttribute(node, "endarrowsize", "-1");
            }
            // The var/value pairs added here are the "value1".."value4" attributes that
            // UpdateValues later rewrites. UpdateValues returns early until this node exists.
            AddPositionNode();
            AddAttribute(_positionnode, "var1", "X1");
            AddAttribute(_positionnode, "value1", _x1.ToString());
            AddAttribute(_positionnode, "var2", "Y1");
            AddAttribute(_positionnode, "value2", _y1.ToString());
            AddAttribute(_positionnode, "var3", "X2");
            AddAttribute(_positionnode, "value3", _x2.ToString());
            AddAttribute(_positionnode, "var4", "Y2");
            AddAttribute(_positionnode, "value4", _y2.ToString());
            return node;
        }

        /// <summary>
        /// When either arrow exists, root is expected to wrap a Line child plus Canvas children
        /// tagged ArrowAtStart or ArrowAtEnd. Otherwise root is the line itself. Refresh runs
        /// before base.Update so the shape already carries the new endpoints.
        /// </summary>
        public override void Update(XmlNode root)
        {
            XmlNode node = root;
            if ((_atstart != null) || (_atend != null))
            {
                node = root.SelectSingleNode("Line");
            }

            _x1 = GetDouble(node, "X1");
            _y1 = GetDouble(node, "Y1");
            _x2 = GetDouble(node, "X2");
            _y2 = GetDouble(node, "Y2");
            Refresh();

            base.Update(node);

            if (_atstart != null)
            {
                node = root.SelectSingleNode("Canvas[@Tag='ArrowAtStart']");
                _atstart.Update(node);
            }
            if (_atend != null)
            {
                node = root.SelectSingleNode("Canvas[@Tag='ArrowAtEnd']");
                _atend.Update(node);
            }
        }

        /// <summary>
        /// Pushes the device coordinates to both the visible shape and the back line.
        /// </summary>
        private void Refresh()
        {
            var ob = (System.Windows.Shapes.Line)_element;
            ob.X1 = _x1;
            ob.Y1 = _y1;
            ob.X2 = _x2;
            ob.Y2 = _y2;
            _back.X1 = _x1;
            _back.X2 = _x2;
            _back.Y1 = _y1;
            _back.Y2 = _y2;

            // may be used in Arrow so these properties are used
            if (this is Arrow)
            {
                // For an Arrow instance, stroke, thickness and dash pattern are reapplied from
                // their stored strings. For example, a dash string "4 2" becomes [4, 2], while ""
                // or extra spaces yield no entries, which leaves an empty dash array and therefore
                // a solid line.
                ChangeProperty("Stroke", _stroke, null, null);     // a binding, Default or None as well as a literal
                ob.StrokeThickness = double.Parse(_strokethickness, CultureInfo.InvariantCulture.NumberFormat);
                string[] strokedash = _strokedash.Split(' ');
                DoubleCollection values = new DoubleCollection();
                foreach (string x in strokedash)
                {
                    if (string.IsNullOrEmpty(x)) continue; // no blank
                    values.Add(double.Parse(x, CultureInfo.InvariantCulture.NumberFormat));
                }
                ob.StrokeDashArray = values;
            }
        }

        /// <summary>
        /// Writes the endpoints shifted by (dx,dy) into the position node without changing the
        /// fields themselves. For example, with _x1 = 10 and dx = 5, value1 becomes "15". Callers
        /// that have already moved the fields pass (0,0).
        /// </summary>
        public override void UpdateValues(double dx, double dy)  
        {
            if (_positionnode == null) return;

            XmlAttribute att = (XmlAttribute)_positionnode.Attributes.GetNamedItem("value1");
            att.Value = (_x1 + dx).ToString();
            att = (XmlAttribute)_positionnode.Attributes.GetNamedItem("value2");
            att.Value = (_y1 + dy).ToString();
            att = (XmlAttribute)_positionnode.Attributes.GetNamedItem("value3");
            att.Value = (_x2 + dx).ToString();
            att = (XmlAttribute)_positionnode.Attributes.GetNamedItem("value4");
            att.Value = (_y2 + dy).ToString();
        }

        /// <summary>
        /// Parses the number with the current culture and returns an error message if that fails.
        /// Value1..Value4 map to x1, y1, x2, y2. Any other name still triggers a refresh through
        /// Move(0,0). An empty return string means success.
        /// </summary>
        public override String ChangeValue(string name, string value)
        {
            string ret = "";
            double v = 0;
            if (!double.TryParse(value, out v))
                return value + " is not a number.";

            if (name == "Value1")
            {
                _x1 = v;
            }
            else if (name == "Value2")
            {
                _y1 = v;
            }
            else if (name == "Value3")
            {
                _x2 = v;
            }
            else if (name == "Value4")
            {
                _y2 = v;
            }
            Move(0, 0);         // the line, its handles and its arrow heads
            return ret;
        }

        /// <summary>
        /// Numbers use the invariant culture, so the decimal separator is always '.'. The Tag
        /// records which arrows are visible so the constructor can recreate them. The Canvas
        /// wrapper is added only when bCurrent is set and an arrow is visible, which gives the
        /// shape that Update expects.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            bool atstart = (_atstart != null) && _atstart.Visibility == System.Windows.Visibility.Visible;
            bool atend = (_atend != null) && _atend.Visibility == System.Windows.Visibility.Visible;
            string buf = "";
            if ((bCurrent) && (atstart || atend))
            {
                buf += "<Canvas>";
            }
            buf += "<Line";
            buf += " X1=\"" + _x1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " Y1=\"" + _y1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " X2=\"" + _x2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " Y2=\"" + _y2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += SimpleProperty();
            if (atstart && atend)
            {
                buf += " Tag=\"BothArrows\"";
            }
            else if (atstart)
            {
                buf += " Tag=\"StartArrow\"";
            }
            else if (atend)
            {
                buf += " Tag=\"EndArrow\"";
            }
            buf += ">";

            buf += "</Line>";
            if (atstart)
            {
                buf += _atstart.GenXaml(bCurrent, _stroke);
            }
            if (atend)
            {
                buf += _atend.GenXaml(bCurrent, _stroke);
            }
            if ((bCurrent) && (atstart || atend))
            {
                buf += "</Canvas>";
            }
            return buf;
        }

        /// <summary>
        /// Uses device coordinates and does not write arrow heads. The stroke style is omitted when
        /// it is null, "----" or "None". Other values, bindings included, go through ConvBinding.
        /// </summary>
        public override string GenSvg()
        {
            string buf = "";
            buf += "<line ";
            buf += "x1=\"" + _x1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            buf += "y1=\"" + _y1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            buf += "x2=\"" + _x2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            buf += "y2=\"" + _y2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            if ((_stroke != null) && (_stroke != "----") && (_stroke != "None"))
            {
                buf += "style=\"stroke:" + ConvBinding(_stroke) + ";" + "\" ";
            }
            buf += "/>";
            return buf;
        }

        /// <summary>
        /// Writes world coordinates, with each visible arrow's text following the self-closing
        /// Line. There is no wrapper element, so LoadXmlText adds one before parsing.
        /// </summary>
        public override String GenXmlText()
        {
            string buf = "<Line";
            buf += " X1=\"" + _wx1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " Y1=\"" + _wy1.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " X2=\"" + _wx2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += " Y2=\"" + _wy2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            buf += SimpleProperty();
            buf += "/>";
            if ((_atstart != null) && _atstart.Visibility == System.Windows.Visibility.Visible)
            {
               buf += _atstart.GenXmlText();
            }
            if ((_atend != null) && _atend.Visibility == System.Windows.Visibility.Visible)
            {
                buf += _atend.GenXmlText();
            }
            return buf;
        }

        /// <summary>
        /// XmlDocument needs a single root, so text that contains arrows is wrapped in a Canvas and
        /// the Line is then looked up inside it.
        /// </summary>
        public override void LoadXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            if (xml.Contains("<Arrow"))
            {
                xml = "<Canvas>" + xml + "</Canvas>";
            }
            doc.LoadXml(xml);

            XmlNode node = doc.DocumentElement;
            if (node.Name == "Canvas")
            {
                node = node.SelectSingleNode("Line");
            }
            // Only the world coordinates are set here. The shape moves only after WcToDvc converts
            // them to device coordinates.
            _wx1 = GetDouble(node, "X1");
            _wy1 = GetDouble(node, "Y1");
            _wx2 = GetDouble(node, "X2");
            _wy2 = GetDouble(node, "Y2");

            // A missing Stroke or StrokeThickness keeps the current value. A missing
            // StrokeDashArray resets the dash to empty.
            string stroke = GetString(node, "Stroke");
            if (stroke != null) _stroke = stroke;
            string strokethickness = GetString(node, "StrokeThickness");
            if (strokethickness != null) _strokethickness = strokethickness;
            string strokedash = GetString(node, "StrokeDashArray");
            if (strokedash == null)
            {
                strokedash = ""; // to clear the content
            }
            _strokedash = strokedash;

            // clear both arrows
            if (_atstart != null)
            {
                _atstart.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (_atend != null)
            {
                _atend.Visibility = System.Windows.Visibility.Collapsed;
            }
            XmlNodeList nodes = doc.DocumentElement.SelectNodes("Arrow");
            foreach (XmlNode node2 in nodes)
            {
                string at = GetString(node2, "at");
                if (at == "Start")
                {
                    if (_atstart == null)
                    {
                        AddArrow("ArrowAtStart", true);
                    }
                    _atstart.Visibility = System.Windows.Visibility.Visible;
                    // scaling and color
                    _atstart.ChangeSize(GetString(node2, "scale"));
                    _atstart.ChangeColor(stroke);                            
                }
                else if (at == "End")
                {
                    if (_atend == null)
                    {
                        AddArrow("ArrowAtEnd", true);
                    }
                    _atend.Visibility = System.Windows.Visibility.Visible;
                    _atend.ChangeSize(GetString(node2, "scale"));
                    _atend.ChangeColor(stroke);                            
                 }
            }
        }

        /// <summary>
        /// The first endpoint serves as the base point.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _x1;
            y = _y1;
        }

        /// <summary>
        /// Widens a running bounding box that the caller seeds. For example, bounds x 5..20 with x1
        /// = 2 and x2 = 30 become 2..30. The y range is handled the same way.
        /// </summary>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_x1 < minx)
            {
                minx = _x1;
            }
            if (_x1 > maxx)
            {
                maxx = _x1;
            }
            if (_x2 < minx)
            {
                minx = _x2;
            }
            if (_x2 > maxx)
            {
                maxx = _x2;
            }
            if (_y1 < miny)
            {
                miny = _y1;
            }
            if (_y1 > maxy)
            {
                maxy = _y1;
            }
            if (_y2 < miny)
            {
                miny = _y2;
            }
            if (_y2 > maxy)
            {
                maxy = _y2;
            }
        }

        /// <summary>
        /// Shifts the fields first, so Refresh and the arrow heads see the new endpoints. Each
        /// arrow's tip endpoint is passed first. UpdateValues gets (0,0) because the shift is
        /// already in the fields.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x1 += dx;
            _y1 += dy;
            _x2 += dx;
            _y2 += dy;
            Refresh();
            base.Move(dx, dy);
            if (_atstart != null)
            {
                _atstart.Move(_x1, _y1, _x2, _y2);
            }
            if (_atend != null)
            {
                _atend.Move(_x2, _y2, _x1, _y1);
            }
            UpdateValues(0, 0);
        }

        /// <summary>
        /// RevConvCoord converts the pointer position in place before use. Only the endpoint named
        /// by the handle moves. Any other name changes no endpoint, but the back line, arrows and
        /// position values are still resynchronised from the shape.
        /// </summary>
        public override void Resize(ref string handle, double x, double y)
        {
            RevConvCoord(ref x, ref y);
            var ob = (System.Windows.Shapes.Line)_element;
            if (handle == "1")
            {
                _x1 = x;
                _y1 = y;
                ob.X1 = x;
                ob.Y1 = y;
            }
            else if (handle == "2")
            {
                _x2 = x;
                _y2 = y;
                ob.X2 = x;
                ob.Y2 = y;
            }
            _back.X1 = ob.X1;
            _back.X2 = ob.X2;
            _back.Y1 = ob.Y1;
            _back.Y2 = ob.Y2;
            if (_atstart != null)
                _atstart.Move(_x1, _y1, _x2, _y2);
            if (_atend != null)
                _atend.Move(_x2, _y2, _x1, _y1);
            UpdateValues(0, 0);
        }

        /// <summary>
        /// Takes the final endpoints from the shape itself, then repositions the arrows before
        /// base.EndResize and the position-node update.
        /// </summary>
        public override void EndResize(string handle)
        {
            var ob = (System.Windows.Shapes.Line)_element;
            _x1 = ob.X1;
            _y1 = ob.Y1;
            _x2 = ob.X2;
            _y2 = ob.Y2;
            if (_atstart != null)
            {
                _atstart.Move(_x1, _y1, _x2, _y2);
            }
            if (_atend != null)
            {
                _atend.Move(_x2, _y2, _x1, _y1);
            }
            base.EndResize(handle);
            UpdateValues(0, 0);
        }

        // called in Add new item
        public override void HandleMove(string handle, double x, double y)
        {
            // Delegates to Resize, which matches handle names "1" and "2".
            Resize(ref handle, x, y);
        }

        // called after view setting (zoom)
        public override void WcToDvc(ViewCoeff coeff)
        {
            // Recomputes device coordinates from world coordinates, then redraws the line, arrows
            // and handles. The position node is not rewritten here.
            coeff.WcToDvc(_wx1, _wy1, out _x1, out _y1);
            coeff.WcToDvc(_wx2, _wy2, out _x2, out _y2);
            Refresh();
            if (_atstart != null)
            {
                _atstart.Move(_x1, _y1, _x2, _y2);
            }
            if (_atend != null)
            {
                _atend.Move(_x2, _y2, _x1, _y1);
            }
         
            RefreshHandles();
        }

        /// <summary>
        /// Only the world fields are written. The shape, arrows and handles stay as they are.
        /// </summary>
        public override void DvcToWc(ViewCoeff coeff)
        {
            coeff.DvcToWc(_x1,_y1, out _wx1, out _wy1);
            coeff.DvcToWc(_x2,_y2, out _wx2, out _wy2);
        }
    }
}
