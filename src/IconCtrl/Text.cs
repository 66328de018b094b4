using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace IconCtrl
{
    //
    // Text element: a TextBlock placed by its left top corner.
    //
    public class Text : Element
    {
        internal double _x;
        internal double _y;
        internal string _text;
        internal double _size;
        internal double _width;
        internal double _height;
        internal int _alignment;            // 0 left, 1 center, 2 right
        internal bool _bold;
        internal bool _italic;
        internal bool _underline;
        // world coordinate
        private double _wx;
        private double _wy;
        private double _wsize;
        private System.Windows.Shapes.Rectangle _back;

        //
        // Constructor from a loaded TextBlock.
        //
        public Text(TextBlock tb) : base(tb)
        {
            _x = Canvas.GetLeft(tb);
            _y = Canvas.GetTop(tb);
            // Canvas.GetLeft and GetTop return NaN when the attached value was never set.
            if (double.IsNaN(_x)) _x = 0;
            if (double.IsNaN(_y)) _y = 0;
            _text = tb.Text;
            _size = tb.FontSize;
            _alignment = 0;
            if (tb.TextAlignment == TextAlignment.Center) _alignment = 1;
            else if (tb.TextAlignment == TextAlignment.Right) _alignment = 2;
            _bold = tb.FontWeight == FontWeights.Bold;
            _italic = tb.FontStyle == FontStyles.Italic;
            _underline = tb.TextDecorations != null && tb.TextDecorations.Count > 0;
            // These may be NaN for an unsized block. Refresh then takes the measured size.
            _width = tb.Width;
            _height = tb.Height;
            // One anchor for each of the two handles added in AddHandles.
            InitializeAnchored(2);
            AddBack();
            Refresh();
        }

        //
        // Constructor for a new text at (x, y).
        //
        public Text(double x, double y, string text, double size = 12)
        {
            _x = x;
            _y = y;
            _text = text;
            _size = size;
            _width = double.NaN;
            _height = double.NaN;
            var tb = new TextBlock();
            tb.Text = text;
            tb.FontSize = size;
            SetElement(tb);
            tb.Foreground = MappedBrush("Color");
            InitializeAnchored(2);
            AddBack();
            Refresh();
        }

        private TextBlock Block
        {
            get { return (TextBlock)_element; }
        }

        protected override void AddBack()
        {
            _back = new System.Windows.Shapes.Rectangle();
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            // Index 0 draws the highlight rectangle beneath the text block.
            Children.Insert(0, _back);
        }

        //
        // Updates the size from the contents and places the text block.
        //
        public void Refresh()
        {
            TextBlock tb = Block;
            tb.Text = _text;
            tb.FontSize = _size;
            tb.FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal;
            tb.FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal;
            tb.TextDecorations = _underline ? TextDecorations.Underline : null;
            switch (_alignment)
            {
                case 1: tb.TextAlignment = TextAlignment.Center; break;
                case 2: tb.TextAlignment = TextAlignment.Right; break;
                default: tb.TextAlignment = TextAlignment.Left; break;
            }
            // Clearing the fixed size before Measure makes DesiredSize reflect the content alone,
            // not the box set by the last Place.
            tb.Width = double.NaN;
            tb.Height = double.NaN;
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Only a size cleared to NaN takes the measured value, so a box the user set with the
            // SE handle survives a style or alignment change.
            if (double.IsNaN(_width)) _width = tb.DesiredSize.Width;
            if (double.IsNaN(_height)) _height = tb.DesiredSize.Height;
            ResetPosition();
        }

        //
        // Places the text block at the stored position and size.
        //
        public void ResetPosition()
        {
            Place();
            if (Control != null) RefreshHandles();
        }

        //
        // Places the text block; the handles stay where they are.
        //
        private void Place()
        {
            TextBlock tb = Block;
            Canvas.SetLeft(tb, _x);
            Canvas.SetTop(tb, _y);
            tb.Width = _width;
            tb.Height = _height;
            // The back rectangle is widened by the stroke thickness on each side. For example,
            // with thickness 2, _x 10 and width 50, it spans 9 to 61.
            Canvas.SetLeft(_back, _x - _thickness / 2);
            Canvas.SetTop(_back, _y - _thickness / 2);
            _back.Width = _width + _thickness;
            _back.Height = _height + _thickness;
            UpdateValues(0, 0);
        }

        public void TextContent(string text)
        {
            _text = text;
            // New text resets only the width, so the line height measured or set before is kept.
            _width = double.NaN;
            Refresh();
        }

        public string TextSize(string size)
        {
            double d;
            if (!double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d <= 0)
            {
                // Writes the current size back into the data node so the shown value returns to
                // the size actually in use.
                AddAttribute(_datanode, "size", _size.ToString(CultureInfo.InvariantCulture));     // the size it keeps
                return "Size must be a positive number.";
            }
            _size = d;
            // A new font size changes both dimensions, so both are measured again.
            _width = double.NaN;
            _height = double.NaN;
            Refresh();
            return "";
        }

        public void TextStyle(string style, bool on)
        {
            if (style == "BoldText") _bold = on;
            else if (style == "ItalicText") _italic = on;
            else if (style == "UnderText") _underline = on;
            // A style change can widen the text, so the width is measured again while the height
            // is kept.
            _width = double.NaN;
            Refresh();
        }

        //
        // Moves by (dx, dy) and grows by (dw, dh).
        //
        public void EndMove(double dx, double dy, double dw, double dh)
        {
            _x += dx;
            _y += dy;
            _width += dw;
            _height += dh;
            ResetPosition();
        }

        public override void Move(double dx, double dy)
        {
            _x += dx;
            _y += dy;
            base.Move(dx, dy);
            ResetPosition();
        }

        //
        // A loaded text without a Foreground is shown as its tree says: None.
        //
        public override void XmlNode(XmlNode node)
        {
            base.XmlNode(node);
            // Applies "None" again so the block has no foreground, matching the loaded tree.
            if (GetStroke() == "None") ChangeProperty("Stroke", "None", null, null);
        }

        public override void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            // A null value changes nothing, including the alignment.
            if (value == null) return;
            if (property == "Stroke")
            {
                _stroke = value;
                // Both "----" and "None" clear the foreground, and GenXaml and GenSvg then write
                // no color.
                if (value == "----" || value == "None") Block.Foreground = null;
                else if (value[0] == '@') Block.Foreground = MappedBrush(value.Substring(1));
                else if (value == "Default") Block.Foreground = MappedBrush("Color");
                else Block.Foreground = new SolidColorBrush(value[0] == '#' ? ColorFromString(value) : (Color)ColorConverter.ConvertFromString(value));
            }
            else if (property == "Alignment")
            {
                switch (value)
                {
                    case "Center": _alignment = 1; break;
                    case "Right": _alignment = 2; break;
                    default: _alignment = 0; break;
                }
                Refresh();
            }
        }

        public override void Highlight(bool bOn, Handle handle)
        {
            _back.Stroke = bOn ? Brushes.Gold : Brushes.Transparent;
        }

        public override void AddHandles()
        {
            AddHandle("NW", _x, _y, _anchored[0], 0);
            AddHandle("SE", _x + _width, _y + _height, _anchored[1], 0);
        }

        //
        // NW moves the text, SE sets the box of the text.
        //
        public override void Resize(ref string handle, double x, double y)
        {
            RevConvCoord(ref x, ref y);
            if (handle == "NW")
            {
                _x = x;
                _y = y;
            }
            else if (handle == "SE")
            {
                // The SE handle only applies when it stays right of or below NW. Otherwise that
                // dimension is left as it was, so width and height stay positive.
                if (x - _x > 0) _width = x - _x;
                if (y - _y > 0) _height = y - _y;
            }
            // Place rather than ResetPosition, so the handles are not rebuilt while one is being
            // dragged.
            Place();
        }

        public override void HandleMove(string handle, double x, double y)
        {
            Resize(ref handle, x, y);
        }

        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            if (_x < minx) minx = _x;
            if (_x + _width > maxx) maxx = _x + _width;
            if (_y < miny) miny = _y;
            if (_y + _height > maxy) maxy = _y + _height;
        }

        public override XmlNode GetXml(XmlDocument doc)
        {
            string stroke = GetStroke();
            XmlNode node = base.GetXml(doc);
            AddAttribute(node, "type", "Text");
            AddAttribute(node, "stroke", MatchProperty(doc, "Stroke", stroke).ToString());
            AddAttribute(node, "text", _text);
            AddAttribute(node, "size", _size.ToString(CultureInfo.InvariantCulture));
            AddAttribute(node, "alignment", _alignment.ToString());
            AddAttribute(node, "bold", _bold.ToString());
            AddAttribute(node, "italic", _italic.ToString());
            AddAttribute(node, "underline", _underline.ToString());
            AddPositionNode();
            AddAttribute(_positionnode, "var1", "Left");
            AddAttribute(_positionnode, "value1", _x.ToString());
            AddAttribute(_positionnode, "var2", "Top");
            AddAttribute(_positionnode, "value2", _y.ToString());
            return node;
        }

        public override void UpdateValues(double dx, double dy)
        {
            if (_positionnode == null) return;
            // Value1 and Value2 are written with the current culture, and ChangeValue parses them
            // the same way.
            _positionnode.Attributes["value1"].Value = (_x + dx).ToString();
            _positionnode.Attributes["value2"].Value = (_y + dy).ToString();
        }

        public override string ChangeValue(string name, string value)
        {
            double d;
            if (!double.TryParse(value, out d))
                return value + " is not a number.";
            if (name == "Value1") _x = d;
            else if (name == "Value2") _y = d;
            ResetPosition();
            return "";
        }

        private string StyleXaml()
        {
            string s = " FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture) + "\"";
            if (_bold) s += " FontWeight=\"Bold\"";
            if (_italic) s += " FontStyle=\"Italic\"";
            if (_underline) s += " TextDecorations=\"Underline\"";
            if (_alignment == 1) s += " TextAlignment=\"Center\"";
            else if (_alignment == 2) s += " TextAlignment=\"Right\"";
            return s;
        }

        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            string xaml = "<TextBlock Canvas.Left=\"" + _x.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Canvas.Top=\"" + _y.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Width=\"" + _width.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Height=\"" + _height.ToString(CultureInfo.InvariantCulture) + "\"" + StyleXaml();
            if (_stroke != null && _stroke != "----" && _stroke != "None")
                xaml += " Foreground=\"" + PropertyXaml(_stroke) + "\"";
            // The text is escaped so that markup characters stay literal inside the element.
            return xaml + ">" + SecurityElement.Escape(_text) + "</TextBlock>";
        }

        public override string GenSvg()
        {
            string anchor = "start";
            double x = _x;
            if (_alignment == 1)
            {
                anchor = "middle";
                // A centered anchor is the middle of the box. For example, _x 10 and width 50 give
                // 35.
                x = _x + _width / 2;
            }
            else if (_alignment == 2)
            {
                anchor = "end";
                // A right anchor is the right edge of the box.
                x = _x + _width;
            }
            string svg = "<text x=\"" + x.ToString(CultureInfo.InvariantCulture) + "\" y=\"" +
                (_y + _size).ToString(CultureInfo.InvariantCulture) + "\" font-size=\"" +
                _size.ToString(CultureInfo.InvariantCulture) + "\" text-anchor=\"" + anchor + "\"";
            if (_bold) svg += " font-weight=\"bold\"";
            if (_italic) svg += " font-style=\"italic\"";
            if (_underline) svg += " text-decoration=\"underline\"";
            if (_stroke != null && _stroke != "----" && _stroke != "None")
                svg += " fill=\"" + ConvBinding(_stroke) + "\"";
            return svg + ">" + SecurityElement.Escape(_text) + "</text>";
        }

        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _wx = x[0];
            _wy = y[0];
            // The world size is the vertical distance to a second point. When only one point is
            // given, the previous _wsize is kept.
            if (x.Count > 1) _wsize = Math.Abs(y[1] - y[0]);
        }

        public override string GenXmlText()
        {
            return "<Text X=\"" + _wx.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Y=\"" + _wy.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Size=\"" + _wsize.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Alignment=\"" + _alignment + "\" Bold=\"" + _bold + "\" Italic=\"" + _italic + "\" Underline=\"" + _underline + "\"" +
                (_stroke != null ? " Stroke=\"" + SecurityElement.Escape(_stroke) + "\"" : "") +
                ">" + SecurityElement.Escape(_text) + "</Text>";
        }

        public override void LoadXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            UpdateXml(doc.DocumentElement);
        }

        //
        // Reads what GenXmlText wrote.
        //
        public void UpdateXml(XmlNode node)
        {
            _wx = GetDouble(node, "X");
            _wy = GetDouble(node, "Y");
            _wsize = GetDouble(node, "Size");
            _alignment = GetInt(node, "Alignment");
            // A missing or unreadable flag parses as false.
            bool.TryParse(GetString(node, "Bold"), out _bold);
            bool.TryParse(GetString(node, "Italic"), out _italic);
            bool.TryParse(GetString(node, "Underline"), out _underline);
            string stroke = GetString(node, "Stroke");
            // A missing Stroke keeps the current stroke.
            if (stroke != null) _stroke = stroke;
            _text = node.InnerText;
        }

        public override void WcToDvc(ViewCoeff coeff)
        {
            coeff.WcToDvc(_wx, _wy, out _x, out _y);
            // A world size of zero keeps the current font size.
            if (_wsize > 0) coeff.WcToDvcDelta(_wsize, out _size);
            // Both dimensions are cleared so Refresh measures the block at the converted font
            // size.
            _width = double.NaN;
            _height = double.NaN;
            Refresh();
        }

        public override void DvcToWc(ViewCoeff coeff)
        {
            coeff.DvcToWc(_x, _y, out _wx, out _wy);
            coeff.DvcToWcDelta(_size, out _wsize);
        }
    }
}
