/*
 * Represents one connection port on an icon as a WPF element. It reads the port's position,
 * direction and side from an XML node, or takes them from the caller for a new port, then draws an
 * arrow-like marker and writes its state back to XML, to an SVG fragment and to a data node used
 * by a property view. The angle in _rform is the live form of the side, so Render must run before
 * any rotation, Save or attribute change. GetXml must run before Save, GenSvg or UpdateData,
 * because those read _datanode. Dragging moves only the translate transform until EndMove copies
 * it into _x and _y, and a tagged Anchor keeps the port's offset so SetPosition can follow it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using System.Globalization;

namespace IconCtrl
{
    /// <summary>
    /// Direction codes used throughout: _type "0" is an inlet, "1" an outlet and "-1" a two-way
    /// port. _attrib and _side name the same side, as l, r, u, d and as 1, 2, 3, 4.
    /// </summary>
    public class Port : TagObj
    {
        private int _index;
        private string _name;
        /// <summary>
        /// Holds the name from load; for KBase icons Save uses it to find the XML node to rename.
        /// </summary>
        private string _oldname;
        /// <summary>
        /// _x and _y are stored scaled by 100, or 2500 for icons without attrib, with y flipped for
        /// most non-ABE icons; Save and GenSvg divide them back.
        /// </summary>
        private double _x;
        private double _y;
        private double _x2;
        private double _y2;
        private string _type;
        private string _attrib;
        private string _moniker;
        private string _porttype;
        /// <summary>
        /// Set when the node has no x2 attribute; x2 and y2 then stay at 0.
        /// </summary>
        private bool _bNoRange;
        private IconCtrl _parent;
        private System.Windows.Shapes.Rectangle _back;
        private Canvas _canvas;
        /// <summary>
        /// Offset of the port from its tagged anchor, set by TagAnchor or SetOffset and added in
        /// SetPosition.
        /// </summary>
        private double _anchordx;
        private double _anchordy;
        private int _side;
        /// <summary>
        /// _rform and _tform are created in Render: rotation encodes the side, translation the
        /// position.
        /// </summary>
        private RotateTransform _rform;
        private TranslateTransform _tform;
        private Anchor _anchor;
        private bool _autostream;
        /// <summary>
        /// 1 to 4 for l, r, u, d; 0 when no default direction is given.
        /// </summary>
        private int _streamdirection;
        private XmlNode _datanode;
        private string _group;
        private bool _kbase;
        private bool _abe;

        public Port(XmlNode node, IconCtrl parent, int index, bool kbaseAutoStream)
        {
            _parent = parent;
            _kbase = parent.KBase;
            _abe = parent.ABE;
            _index = index;
            _name = GetString(node, "name");
            _oldname = _name;
            _x = GetDouble(node, "x");
            _y = GetDouble(node, "y");
            // Non-ABE coordinates are stored times 100, so x 0.25 becomes 25.
            if (!parent.ABE)
            {
                _x *= 100;
                _y *= 100;
            }
            if (node.Attributes["x2"] == null)
            {
                _bNoRange = true;
            }
            else
            {
                _x2 = GetDouble(node, "x2");
                _y2 = GetDouble(node, "y2");
            }
            // ABE nodes carry no type, so it is taken from the name: "InletA" or "feedin" is an
            // inlet, "Outlet2" an outlet, anything else two-way.
            if (parent.ABE)
            {
                string lname = _name.ToLower();
                if (lname.StartsWith("inlet") || lname.EndsWith("in"))
                    _type = "0";
                else if (lname.StartsWith("outlet") || lname.EndsWith("out"))
                    _type = "1";
                else
                    _type = "-1";
                // Only the four right angles map to a side; any other angle leaves _attrib blank,
                // which leaves _side at 0 below.
                int angle = GetInt(node, "angle");
                _attrib = " ";
                if (angle == 0)
                    _attrib = "r";
                if (angle == 180)
                    _attrib = "l";
                if (angle == 90)
                    _attrib = "u";
                if (angle == 270)
                    _attrib = "d";
            }
            else
            {
                _type = GetString(node, "type");
                if (_type == null)
                {
                    // direction is the inverse code of type, type = 2 - direction: direction 2
                    // gives inlet "0", 1 gives outlet "1", 3 gives "-1". Save writes it back the
                    // same way.
                    string dir = GetString(node, "direction");
                    if (!string.IsNullOrEmpty(dir))
                        _type = (2 - int.Parse(dir)).ToString();
                }
                _porttype = GetString(node, "portType");
                _attrib = GetString(node, "attrib");
                if (_attrib == null)
                { // Hysys icon
                    // A unit vector picks the side: dy 0 gives l or r by the sign of dx, and dx 0
                    // gives u or d by the sign of dy. When both are 0, the second test wins and
                    // yields "d".
                    int dx = GetInt(node, "dx");
                    int dy = GetInt(node, "dy");
                    if (dy == 0)
                        _attrib = dx < 0 ? "l" : "r";
                    if (dx == 0)
                        _attrib =dy > 0 ? "u" : "d";
                    // These icons are scaled by a further 25, 2500 in all, which matches maxX in
                    // Save for KBase icons.
                    _x *= 25; _y *= 25;
                }
            }
            _moniker = GetString(node, "moniker");
            // The y axis is flipped except for ABE icons and for Hysys icons whose port has a
            // moniker.
            if (!_parent.HysysIcon || _moniker == null)
            {
                if (!parent.ABE)
                    _y = -_y;
            }
            // Any def attribute marks an auto-stream port; its letter becomes the stream direction
            // below.
            string def = GetString(node, "def");
            if (def != null)
                _autostream = true;
            // With kbaseAutoStream, ports named exactly Inlet or Outlet become auto-stream and
            // take their direction from their own side letter.
            if (kbaseAutoStream)
            {
                if (_name == "Inlet" || _name == "Outlet")
                {
                    _autostream = true;
                    def = _attrib;
                }
            }
            if (def != null)
            {
                // l, r, u, d map to 1 to 4; any other letter keeps 0.
                switch (def)
                {
                    case "l":
                        _streamdirection = 1; break;
                    case "r":
                        _streamdirection = 2; break;
                    case "u":
                        _streamdirection = 3; break;
                    case "d":
                        _streamdirection = 4; break;
                }
            }
            _group = GetString(node, "group");
            _visibilitymap = GetString(node, "visibility");
            // The side comes from the first letter only, compared case-insensitively, so _attrib
            // must be non-empty here.
            switch (char.ToLower(_attrib[0]))
            {
                case 'l': _side = 1; break;
                case 'r': _side = 2; break;
                case 'u': _side = 3; break;
                case 'd': _side = 4; break;
            }

            // A left press starts a drag through the parent; a right press asks the parent to
            // handle a query for this port.
            this.MouseLeftButtonDown += new MouseButtonEventHandler(Port_MouseDown);
            this.MouseRightButtonDown += new MouseButtonEventHandler(Port_MouseRightButtonDown);
        }
        // ctor. for creating a new port.
        public Port(double x, double y, IconCtrl parent, string name, int index)
        {
            _parent = parent;
            _kbase = parent.KBase;
            _x = x;
            _y = y;
            _attrib = "l";
            _side = 1;
            _type = "0";
            _name = name;
            _oldname = name;
            _porttype = "PIP_L_PR";
            _index = index;
            _moniker = null;
            _bNoRange = true;
            this.MouseLeftButtonDown += new MouseButtonEventHandler(Port_MouseDown);
            this.MouseRightButtonDown += new MouseButtonEventHandler(Port_MouseRightButtonDown);
        }

        public event EventHandler PortMoved;
        public event EventHandler PortVisibilityChanged;

        private void Port_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _parent.DragPort = this;
            // Enlarges the marker to scale 0.5 without the red back fill.
            Highlight(true, false);
            if (_parent.DragPort != this)
                Highlight(false, false);        // a refused press: no highlight
        }

        private void Port_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _parent.HandleQuery(this, "");
        }

        #region Public API

        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Rotates only on a real change, then derives _attrib from the new angle so the side and
        /// its letter stay in step. Needs _rform from Render.
        /// </summary>
        public int AccessSide
        {
            set
            {
                if (value != _side)
                {
                    Rotate(value);
                    SetAttrib();
                }
                _side = value;
            }
        }

        public XmlNode DataNode
        {
            get
            {
                return _datanode;
            }
        }

        public string IOtype
        {
            get
            {
                return _type;
            }
        }

        public string PortType
        {
            get
            {
                return _porttype;
            }
        }

        public int StreamDirection
        {
            get
            {
                return _streamdirection;
            }
            set
            {
                _streamdirection = value;
            }
        }

        public void GetLocation(out double x, out double y, out int side)
        {
            x = _x;
            y = _y;
            side = _side;
        }

        /// <summary>
        /// Writes the port into a y:Port child of root, reusing the node with the matching name or
        /// appending a new one, then overwrites its attributes. The attrib letter comes from the
        /// current rotation, not from _attrib.
        /// </summary>
        public void Save(XmlNode root, XmlNamespaceManager nsmgr)
        {
            XmlNode node;
            if (_kbase)
            {
                // KBase icons look the node up by the name from load, so a renamed port still
                // finds its node.
                node = PortNode(root, _oldname, nsmgr);
            }
            else
            {
                node = PortNode(root, _name, nsmgr);
            }

            // No match means a new port; an existing match whose name changed is renamed in place.
            if (node == null)
            {
                node = root.OwnerDocument.CreateElement("Port", nsmgr.LookupNamespace("y"));
                AddAttribute(node, "name", _name);
                root.AppendChild(node);
            }
            else
            {
                if (_oldname != _name)
                {
                    node.Attributes["name"].Value = _name;
                }
            }
            AddAttribute(node, "updated", "true");
            // Stored coordinates are divided back by 100, or by 2500 for KBase icons, so _x 625
            // saves as 0.25 there.
            double maxX = 100;
            if (_kbase)
            {
                AddAttribute(node, "portType", _porttype);
                // direction is 2 minus type: outlet "1" saves as 1 and two-way "-1" as 3.
                AddAttribute(node, "direction", (2 - int.Parse(_type)).ToString());
                // The side becomes a unit vector: l is dx -1, r dx 1, u dy 1, d dy -1.
                int dx = 0; int dy = 0;
                string attrib = GetAttrib((int)_rform.Angle, _type);
                if (attrib == "l")
                    dx = -1;
                else if (attrib == "r")
                    dx = 1;
                else if (attrib == "u")
                    dy = 1;
                else if (attrib == "d")
                    dy = -1;
                AddAttribute(node, "dx", dx.ToString());
                AddAttribute(node, "dy", dy.ToString());
                maxX *= 25;
            }
            else
            {
                AddAttribute(node, "type", _type);
                AddAttribute(node, "attrib", GetAttrib((int)_rform.Angle, _type));
            }
            AddAttribute(node, "x", (_x / maxX).ToString(CultureInfo.InvariantCulture.NumberFormat));
            // The y sign is undone under the same test used at load.
            if (!_parent.HysysIcon || _moniker == null)
                AddAttribute(node, "y", (-_y / maxX).ToString(CultureInfo.InvariantCulture.NumberFormat));
            else
                AddAttribute(node, "y", (_y / maxX).ToString(CultureInfo.InvariantCulture.NumberFormat));
            // def follows the direction value in the data node, so an edit there turns auto-stream
            // on or off. An empty result removes any earlier def attribute.
            string def = GetAutoStreamDirection();
            _autostream = def != "";
            if (_autostream)
                AddAttribute(node, "def", def);
            else if (node.Attributes["def"] != null)
                node.Attributes.Remove(node.Attributes["def"]);
            // An empty visibility map removes the attribute instead of saving it blank.
            if (!string.IsNullOrEmpty(_visibilitymap))
                AddAttribute(node, "visibility", _visibilitymap);
            else if (node.Attributes["visibility"] != null)
                node.Attributes.Remove(node.Attributes["visibility"]);
        }

        // The y:Port node of that name, or null
        private XmlNode PortNode(XmlNode root, string name, XmlNamespaceManager nsmgr)
        {
            // The first element with that exact name wins; names are compared case-sensitively.
            foreach (XmlElement node in root.SelectNodes("y:Port", nsmgr))
            {
                if (node.GetAttribute("name") == name)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Builds a one-line port element for SVG output. Name and group are escaped, x and y are
        /// divided by 100, and the angle comes from the side letter.
        /// </summary>
        public string GenSvg()
        {
            string str = "<port ";
            str += "id=\"" + System.Security.SecurityElement.Escape(Name) + "\" ";
            str += "iotype=\"" + IOtype + "\" ";
            string def = GetAutoStreamDirection();
            if (def != "")
                str += "def=\"" + def + "\" ";
            if (_group != null)
                str += "group=\"" + System.Security.SecurityElement.Escape(_group) + "\" ";
            str += "x=\"" + (_x / 100).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "y=\"" + (_y / 100).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "angle=\"" + GetAngle().ToString() + "\"";
            str += "/>";
            return str;
        }

        /// <summary>
        /// SVG angle from _attrib and type. For an inlet, u is 90, d -90 and r 180; for any other
        /// type, d is 90, u -90 and l 180. Everything else gives 0.
        /// </summary>
        private int GetAngle()
        {
            if (IOtype == "0")
            { // inlet
                if (_attrib == "u")
                    return 90;
                if (_attrib == "d")
                    return -90;
                if (_attrib == "r")
                    return 180;
                return 0;
            }
            else
            {
                if (_attrib == "d")
                    return 90;
                if (_attrib == "u")
                    return -90;
                if (_attrib == "l")
                    return 180;
                return 0;
            }
        }

        /// <summary>
        /// Turns the data node's direction value 1 to 4 back into l, r, u, d, or an empty string
        /// for anything else. Reads _datanode, so GetXml must have run.
        /// </summary>
        private string GetAutoStreamDirection()
        {
            string def = "";
            switch (_datanode.Attributes["direction"].Value)
            {
                case "1": def = "l"; break;
                case "2": def = "r"; break;
                case "3": def = "u"; break;
                case "4": def = "d"; break;
                default: break;
            }
            return def;
        }

        /// <summary>
        /// Appends a new Port element holding only the name and the anchor offset; it does not look
        /// for an existing node.
        /// </summary>
        public void SaveAnchor(XmlNode root, XmlNamespaceManager nsmgr)
        {
            XmlNode node = root.OwnerDocument.CreateElement("Port", nsmgr.LookupNamespace("y"));
            AddAttribute(node, "name", _name);
            AddAttribute(node, "dx", _anchordx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(node, "dy", _anchordy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            root.AppendChild(node);
        }

        public void SetOffset(double dx, double dy)
        {
            _anchordx = dx;
            _anchordy = dy;
        }

        /// <summary>
        /// History is recorded before the name changes, and only when standalone is true. Clearing
        /// the name also clears the port type.
        /// </summary>
        public void ChangeName(string name, bool standalone)
        {
            if (standalone)
            { // Not part of LetterN rename command.
                _parent.AddToHistory(HistoryCode.Port, HistorySubcode.Rename, this, null, false);
            }
            _name = name;
            this.ToolTip = _name;
            if (string.IsNullOrEmpty(_name))
            {
                _porttype = "";
            }
        }

        /// <summary>
        /// Draw shapes the marker by type, so the marker is rebuilt, and the old back and canvas
        /// are removed first so the new ones do not stack on them. Rotation is reset for the new
        /// type, so a left-side port becomes 180 as an inlet and 0 as an outlet.
        /// </summary>
        public void ChangeIOType(string value)
        {
            if (this._type == value)
                return;
            this._type = value;
            int angle = GetAngle(_attrib[0], _type, false);
            _rform.Angle = angle;
            this.Children.Remove(_back);
            this.Children.Remove(_canvas);
            Draw(false);
            SetVisibility();
        }

        /// <summary>
        /// modifier 0 turns 90 degrees one way, 1 the other, and anything else keeps the angle. The
        /// modulo keeps it above -360, and GetAttrib folds negatives: -90 minus 90 is -180, which
        /// reads as 180.
        /// </summary>
        public void ChangeAttrib(int modifier)
        {
            int angle = (int)_rform.Angle;
            switch (modifier)
            {

                case 0: angle += 90; break;
                case 1: angle -= 90; break;
            }
            angle %= 360;
            _rform.Angle = angle;
            _attrib = GetAttrib(angle, _type);
        }

        /// <summary>
        /// Tagging to a new anchor records the port's offset from it, so port x 55 and anchor x 40
        /// give _anchordx 15. A null anchor only releases the current one.
        /// </summary>
        public override void TagAnchor(string id, Anchor anchor)
        {
            if (anchor != null)
            {
                if (_anchor != null) _anchor.UntagPort(this);       // re-tagged: the old anchor lets it go
                anchor.TagPort(this);
                _anchor = anchor;
                _anchordx = _x - anchor.X;
                _anchordy = _y - anchor.Y;
            }
            else
            {
                if (_anchor != null)
                {
                    _anchor.UntagPort(this);
                }
                _anchor = null;
            }
        }

        public void UntagAnchor(Anchor anchor)
        {
            if (_anchor != null)
            {
                _anchor.UntagPort(this);
            }
            _anchor = null;
        }

        /// <summary>
        /// Move sets the stored position and the transform together. Drag changes only the
        /// transform, so _x and _y stay the base until EndMove copies the transform back: _x 10 and
        /// Drag(5, 0) shows 15, and EndMove makes _x 15.
        /// </summary>
        public void Move(double x, double y)
        {
            _x = x;
            _y = y;
            _tform.X = x;
            _tform.Y = y;
        }

        public void Drag(double dx, double dy)
        {
            _tform.X = _x + dx;
            _tform.Y = _y + dy;
        }

        /// <summary>
        /// Reports the marker canvas, whose visibility the binding drives, not the port element
        /// itself.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _canvas.IsVisible;
            }
        }

        public void GetPosition(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// value is the anchor's coordinate, and adding the stored offset keeps the port where it
        /// sat relative to the anchor. An anchor moved to 60 with offset 15 puts the port at 75,
        /// which EndMove stores before PortMoved fires.
        /// </summary>
        public void SetPosition(bool yvalue, double value)
        {
            if (yvalue)
                _tform.Y = value + _anchordy;
            else
                _tform.X = value + _anchordx;
            EndMove();
            if (PortMoved != null)
            {
                PortMoved(this, new EventArgs());
            }
        }

        public void EndMove()
        {
            _x = _tform.X;
            _y = _tform.Y;
        }

        /// <summary>
        /// As with ChangeName, history is recorded first, and only when standalone is true.
        /// </summary>
        public void ChangePortType(string name, bool standalone)
        {
            if (standalone)
            { // Not part of LetterN rename command.
                _parent.AddToHistory(HistoryCode.Port, HistorySubcode.PortType, this, null, false);
            }
            _porttype = name;
        }

        #endregion
        #region Private

        /// <summary>
        /// Maps side 1 to 4 (l, r, u, d) to an angle, with inlets pointing the opposite way to
        /// others: side 3 is -90 for an inlet and 90 otherwise. Any other side gives 0.
        /// </summary>
        private void Rotate(int side)
        {
            int angle = 0;
            switch (side)
            {
                case 1: angle = _type == "0" ? 180 : 0; break;
                case 2: angle = _type == "0" ? 0 : 180; break;
                case 3: angle = _type == "0" ? -90 : 90; break;
                case 4: angle = _type == "0" ? 90 : -90; break;
            }
            _rform.Angle = angle;
        }

        /// <summary>
        /// Builds this port's data row in doc and keeps it as _datanode, which Save, GenSvg and
        /// UpdateData later read.
        /// </summary>
        public XmlNode GetXml(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("Port");
            AddAttribute(node, "IsChecked", "false");
            AddAttribute(node, "index", _index.ToString());
            AddAttribute(node, "name", _name);
            // Port type appears only for KBase icons, under its display name; biport appears only
            // for KBase or ABE icons.
            if (_kbase)
                AddAttribute(node, "porttype", _parent.PortTypeDisplayName(_porttype));
            AddAttribute(node, "inport", _type == "0" ? "True" : "False");
            AddAttribute(node, "outport", _type == "1" ? "True" : "False");
            if (_kbase || _abe)
                AddAttribute(node, "biport", _type == "-1" ? "True" : "False");
            AddAttribute(node, "direction", _streamdirection.ToString());
            AddAttribute(node, "autostreaminit", "false");
            // visibility holds the result of MatchItem, or 0 when there is no map.
            int match = 0;
            if (!string.IsNullOrEmpty(_visibilitymap))
                match = MatchItem(doc, "Visibility", _visibilitymap);
            AddAttribute(node, "visibility", match.ToString());
            AddAttribute(node, "update", "false");
            _datanode = node;
            return node;
        }

        /// <summary>
        /// Only attributes the data node already has are written. The value is set while the update
        /// attribute reads "true", and that attribute returns to "false" afterwards.
        /// </summary>
        public void UpdateData(string attrib, string value)
        {
            if(_datanode.Attributes[attrib] is null)
                return;
            _datanode.Attributes["update"].Value = "true";
            _datanode.Attributes[attrib].Value = value;
            _datanode.Attributes["update"].Value = "false";
        }

        /// <summary>
        /// Builds the transforms in a fixed order, rotate, scale 0.3, then translate, so rotation
        /// and scaling act about the port origin before it moves to _x, _y. Highlight depends on
        /// the scale being the second child.
        /// </summary>
        public void Render(bool onPfs, bool visible)
        {
            int angle = GetAngle(_attrib[0], _type, false);
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(_rform = new RotateTransform(angle));
            tg.Children.Add(new ScaleTransform(0.3, 0.3));
            tg.Children.Add(_tform = new TranslateTransform(_x, _y));
            RenderTransform = tg;
            Draw(onPfs);
            SetVisibility();
            // Hidden keeps the element's layout space, unlike Collapsed.
            if (!visible)
                Visibility = Visibility.Hidden;
        }

        public void SetAttrib()
        {
            _attrib = GetAttrib((int)_rform.Angle, _type);
        }

        /// <summary>
        /// Draws the marker pointing along x in local units, and the rotation from Render turns it
        /// toward its side. Inlets start at 0 and other types are shifted 50 left, so the marker
        /// sits on the other side of the origin.
        /// </summary>
        private void Draw(bool onPfs)
        {
            ToolTip = _name;
            int offset = _type == "0" ? 0 : 50;
            // _back is a 50 by 20 transparent rectangle; a transparent brush still takes mouse
            // hits, so it widens the click area.
            _back = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(_back, -10);
            Canvas.SetLeft(_back, 0 - offset);
            _back.Width = 50;
            _back.Height = 20;
            _back.Fill = Brushes.Transparent;
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
            Canvas.SetTop(rect, -3);
            Canvas.SetLeft(rect, 20 - offset);
            // Two-way ports get a shorter bar and a second triangle mirrored about the origin;
            // other types get one chevron.
            if (_type == "-1")
                rect.Width = 20;
            else
                rect.Width = 30;
            rect.Height = 6;
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            PathGeometry pg = new PathGeometry();
            PathFigureCollection paths = new PathFigureCollection();
            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(0 - offset, 0);
            PathSegmentCollection psc = new PathSegmentCollection();
            if (_type == "-1")
            {
                psc.Add(new LineSegment(new Point(20 - offset, -10), false));
                psc.Add(new LineSegment(new Point(20 - offset, 10), false));
            }
            else
            {
                psc.Add(new LineSegment(new Point(30 - offset, -10), false));
                psc.Add(new LineSegment(new Point(20 - offset, 0), false));
                psc.Add(new LineSegment(new Point(30 - offset, 10), false));
            }
            pf.Segments = psc;
            paths.Add(pf);
            if (_type == "-1")
            {
                PathFigure pf2 = new PathFigure();
                pf2.StartPoint = new Point(0, 0);
                PathSegmentCollection psc2 = new PathSegmentCollection();
                psc2.Add(new LineSegment(new Point(-20, -10), false));
                psc2.Add(new LineSegment(new Point(-20, 10), false));
                pf2.Segments = psc2;
                paths.Add(pf2);
            }
            pg.Figures = paths;
            // With onPfs the shapes stay in place but are filled transparent.
            if (onPfs)
            {
                rect.Fill = Brushes.Transparent;
                path.Fill = Brushes.Transparent;
            }
            else
            {
                rect.Fill = Brushes.Green;
                path.Fill = Brushes.Green;
            }
            path.Data = pg;
            _canvas = new Canvas();
            _canvas.Children.Add(rect);
            _canvas.Children.Add(path);
            Children.Add(_back);
            Children.Add(_canvas);
        }

        /// <summary>
        /// Reaches the ScaleTransform as child 1 of the group built in Render; bLarge also switches
        /// the red back fill on or off.
        /// </summary>
        public void Highlight(bool bOn, bool bLarge)
        {
            ScaleTransform st = (ScaleTransform)((TransformGroup)this.RenderTransform).Children[1];
            if (bOn)
            {
                st.ScaleX = 0.5;
                st.ScaleY = 0.5;
                if (bLarge)
                    _back.Fill = Brushes.Red;
            }
            else
            {
                st.ScaleX = 0.3;
                st.ScaleY = 0.3;
                if (bLarge)
                    _back.Fill = Brushes.Transparent;
            }
        }

        /// <summary>
        /// With a map, the canvas visibility is bound by XPath to /Attributes/ plus the map name in
        /// the data context, and visibility changes raise PortVisibilityChanged. Without a map, any
        /// earlier binding is removed.
        /// </summary>
        protected override void SetVisibility()
        {
            if (string.IsNullOrEmpty(_visibilitymap))
            {
                if(BindingOperations.GetBinding(_canvas, VisibilityProperty) != null)
                    BindingOperations.ClearBinding(_canvas, VisibilityProperty);
            }
            else
            {
                Binding binding = new Binding();
                binding.XPath = @"/Attributes/" + _visibilitymap;
                _canvas.SetBinding(VisibilityProperty, binding);
                _canvas.IsVisibleChanged += new DependencyPropertyChangedEventHandler(Port_IsVisibleChanged);
            }
        }

        private void Port_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (PortVisibilityChanged != null)
            {
                PortVisibilityChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Rendering angle from a side letter: for inlets, l is 180, d 90, u -90 and r 0; for
        /// others, r is 180, u 90, d -90 and l 0. bHysys swaps u and d first, and both calls here
        /// pass false.
        /// </summary>
        private int GetAngle(char attrib, string type, bool bHysys)
        {
            int angle = 0;
            if (bHysys)
            {
                if (attrib == 'd')
                    attrib = 'u';
                else if (attrib == 'u')
                    attrib = 'd';
            }
            if (type == "0")
            {
                switch (attrib)
                {
                    case 'l': angle = 180; break;
                    case 'd': angle = 90; break;
                    case 'u': angle = -90; break;
                }
            }
            else
            {
                switch (attrib)
                {
                    case 'r': angle = 180; break;
                    case 'u': angle = 90; break;
                    case 'd': angle = -90; break;
                }
            }
            return angle;
        }

        /// <summary>
        /// Reverses GetAngle. A negative angle is raised by 360 once, then 90, 180 or 270 picks a
        /// letter, and anything else, including 0, gives r for inlets and l for others. An inlet at
        /// -90 becomes 270, which gives u.
        /// </summary>
        private string GetAttrib(int angle, string type)
        {
            if (angle < 0)
            {
                angle += 360;
            }
            string attrib = "";
            if (type == "0")
            {
                if (angle == 180)
                    attrib = "l";
                else if (angle == 90)
                    attrib = "d";
                else if (angle == 270)
                    attrib = "u";
                else
                    attrib = "r";
            }
            else
            {
                if (angle == 180)
                    attrib = "r";
                else if (angle == 90)
                    attrib = "u";
                else if (angle == 270)
                    attrib = "d";
                else
                    attrib = "l";
            }
            return attrib;
        }

        #endregion
    }
}
