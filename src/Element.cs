/*
 * Wraps one drawn WPF element, usually a Shape, as an editable item of an icon editor. It keeps
 * stroke, thickness, dash and fill as strings next to the live brushes. Those strings are read
 * lazily from a XAML-style XmlNode by GetStroke and GetFill, changed through ChangeProperty
 * (directly or via UpdateSimpleProperty), and written back out by GetXml, SimpleProperty and
 * GradientFill. Selection handles live in _handles and are kept in step with the anchor names in
 * _anchored. Geometry, resize and export members are virtual and do nothing or return empty here,
 * and most color, gradient and history paths dereference Control, so it must be set first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Globalization;
using System.Windows.Data;

namespace IconCtrl
{
    /// <summary>
    /// Children, MouseLeftButtonDown and Parent come from the TagObj base, so the wrapped element
    /// is hosted as a child and clicks on this container reach _element_MouseDown.
    /// </summary>
    public class Element : TagObj
    {
        /// <summary>
        /// Read lazily by GetStroke and GetFill; null means the element was built in code, which
        /// makes GetStroke choose a default color instead of reading attributes.
        /// </summary>
        protected XmlNode _xmlnode;						// XMLnode used to create this object
        /// <summary>
        /// ChangeProperty, UpdateGradientBrush and the fill refresh in GetXml cast this to Shape,
        /// so those paths expect a Shape here.
        /// </summary>
        protected UIElement _element;                 
        /// <summary>
        /// For elements other than PolyElement, the position of a handle in this list is also its
        /// index into _anchored (see PointIndex).
        /// </summary>
        protected List<Handle> _handles;				// List of endpoints drawn if selected
        /// <summary>
        /// Filled with nulls by InitializeAnchored; each entry holds the name of the anchor tied to
        /// that point, and RestoreTags uses these names to tag handles again.
        /// </summary>
        protected List<string> _anchored;				// Names of object anchored to endpoints, null = free floating
        protected double _thickness = 4;
        protected string _stroke;						// stroke color "@Color" or "Blue" etc.
        protected string _strokethickness;				// "1" or "1.2" etc.
        protected string _strokedash;					// "", "2,1", "1,3 2" etc.
        /// <summary>
        /// A leading '@' means a color mapped through MappedBrush, '%' marks a literal color, and a
        /// plain name that is not "None" or "Default" names a gradient.
        /// </summary>
        protected string _fill;							// fill color "@Fill"  or "Yellow" etc.
        private bool _isEnabled = true;                 // Enable or disable click on the UI element
        protected XmlNode _datanode;                    // the actual XML node under DataModel
        protected XmlNode _positionnode;                // the 'position' node (where it is)
        /// <summary>
        /// Null when no head is attached at that end; ArrowAttached, ArrowSize and the property
        /// setters test for null before use.
        /// </summary>
        protected ArrowHead _atstart, _atend;           // arrow end heads if attached
        /// <summary>
        /// Raised only through FireEvent, with an event name such as "Selected" or
        /// "HandleSelected".
        /// </summary>
        public event IconEditorEventHandler IconEditorEvent;   // raised by resize, create, move etc.
 
        /// <summary>
        /// Leaves _element unset and attaches no mouse handler; SetElement must be called later to
        /// host an element.
        /// </summary>
        public Element()
        {
            OnPfs = false;
            OnLabel = false;
            OnCloud = null;
            _handles = new List<Handle>();
        }
        /// <summary>
        /// Hooks the mouse handler directly; SetElement instead removes before adding, so the
        /// element can be swapped without a second subscription.
        /// </summary>
        public Element(UIElement element)
        {
            _element = element;
            OnPfs = false;
            OnLabel = false;
            _handles = new List<Handle>();
            MouseLeftButtonDown += new MouseButtonEventHandler(_element_MouseDown);
            Children.Add(element);
        }
        /// <summary>
        /// Null for non-shape elements such as a TextBox, so callers like GenGeometry test it
        /// first.
        /// </summary>
        public Shape Shape
        {
            get
            {
                if (_element is Shape) return (Shape)_element;
                return null;
            }
        }
        /// <summary>
        /// Bit 1 means a start head and bit 2 an end head; with both attached the result is 3, with
        /// none it is 0.
        /// </summary>
        public int ArrowAttached
        {
            get
            {
                int ret = 0;
                if (_atstart != null) ret |= 1;
                if (_atend != null) ret |= 2;
                return ret;
            }
        }
        /// <summary>
        /// Returns the head's scale string, or "" when no head is attached at the chosen end.
        /// </summary>
        public string ArrowSize(bool start)
        {
            if (start && _atstart != null) return _atstart.Scale;
            if (!start && _atend != null) return _atend.Scale;
            return "";
        }
        public string Stroke
        {
            get
            {
                return _stroke;
            }
        }
        public string Fill
        {
            get
            {
                return _fill;
            }
        }
        public void SetElement(UIElement element)
        {
            _element = element;
            // Removing first works because delegates built from the same instance method compare
            // equal, so at most one subscription remains even after repeated calls.
            MouseLeftButtonDown -= new MouseButtonEventHandler(_element_MouseDown);     // once, also after ReplaceElement
            MouseLeftButtonDown += new MouseButtonEventHandler(_element_MouseDown);
            Children.Add(element);
        }
        /// <summary>
        /// Clear drops the old element before the new one is hosted. AddBack, which does nothing
        /// here, then adds any backing visuals, and RefreshHandles rebuilds the handles for the new
        /// geometry.
        /// </summary>
        public virtual void ReplaceElement(UIElement element)
        {
            Children.Clear();
            SetElement(element);
            AddBack();
            RefreshHandles();
        }
        /// <summary>
        /// False tells the caller no center is known; x and y are then 0.
        /// </summary>
        public virtual bool GetCenterPoint( out double x, out double y)
        {
            x = 0;
            y = 0;
            return false;
        }
        public virtual void Modify(string command, double cx, double cy)
        {
        }
        protected virtual void AddBack()
        {
        }
        public IconCtrl Control { get; set; }       // Our parent 
        public bool OnPfs { get; set; }             // On the PFS tool bar?
        public bool OnLabel { get; set; }           // On the label area? (not in pfs either)
        public Cloud OnCloud { get; set; }          // if not null it is on the cloud
        public int Index { get; set; }              // Layer index
        // Links to the data node
        public XmlNode DataNode
        {
            get { return _datanode; }
            set { _datanode = value; }
        }
        /// <summary>
        /// _isEnabled is set even when no element exists yet, and it alone blocks dragging in
        /// _element_MouseDown; an opacity of 0.3 dims a disabled element.
        /// </summary>
        public virtual void Enable(bool enable)
        {
            _isEnabled = enable;
            if(_element != null)
            {
                _element.IsEnabled = enable;
                _element.Opacity = enable ? 1.0 : 0.3;
            }
        }
        // Useful for selection
        public virtual void SetCoordinate(ref List<double> x, ref List<double> y)
        {
        }
        public virtual void Highlight(bool bOn, Handle handle)
        {
        }
        /// <summary>
        /// Expects the data node to carry an IsSelected attribute, as nodes built by GetXml do;
        /// without a data node nothing is written.
        /// </summary>
        public void SetSelected(bool bOn)
        {
            // each element may keep its state
            // The state needs to be copyable for on-the-fly update 
            if (_datanode != null)
            {
                // because we are setting *current* state
                _datanode.Attributes["IsSelected"].Value = bOn ? "True" : "False";
            }
        }
        /// <summary>
        /// On the PFS bar a click only raises "Selected". Otherwise it is ignored without a
        /// Control, when the Control is itself on PFS, or when the element is disabled, and handles
        /// are shown only if Control.DragElement accepts this element.
        /// </summary>
        private void _element_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (OnPfs) FireEvent("Selected", ""); 
            else
            {
                if (Control == null || Control.OnPfs) return;
                if (!_isEnabled) return;
                if (Control.DragElement(this)) ShowHandles(true);
            }
        }

        // These functions use XmlNodes to convert itself from and back to a XmlNode
        // But each differently
        // XmlNode will be in a short form
        // <Element type="rectangle" index="0" x1="0" y1="0" x2="1000" y2="1000" 
        //  stroke="@Color" thickness="3" fill="@Fill" />
        public virtual void XmlNode(XmlNode node)
        {
            // Stored so GetStroke and GetFill can read it later; clearing _stroke forces the
            // GetStroke call below to read the stroke again from this node.
            _xmlnode = node;
            _stroke = null;             // the stroke is read from the node
            // Backward compatibility - a shape without stroke or fill attribute gets the mapped default color
            if (_element is Shape)
            {
                Shape sh = (Shape)_element;
                // Only a shape with no fill, no Stroke or Fill attribute and no "<NodeName>.Fill"
                // child gets the default. For example, a Rectangle node with only coordinates ends
                // with _stroke "@Color" and a brush bound to "Color".
                if (sh.Fill == null && node.Attributes["Stroke"] == null && node.Attributes["Fill"] == null &&
                    node.SelectSingleNode(node.Name + ".Fill") == null)
                {
                    _stroke = "@Color";
                    sh.Stroke = MappedBrush("Color");
                }
            }
            // the heads take the node's stroke (GetStroke also reads its thickness and dash)
            if (_atstart != null) _atstart.ChangeColor(GetStroke());
            if (_atend != null) _atend.ChangeColor(GetStroke());
        }
        // Generate an XMLNode in a same way
        public virtual XmlNode GetXml(XmlDocument doc)
        {
            // Before serializing, the live fill brush is refreshed. An "@name" fill is mapped
            // again when Control has an animated brush for that name, and a fill naming an
            // animated brush directly gets that brush, which is cast to GradientBrush.
            if(_fill != null && Control != null)
            {
                if(_fill[0] == '@')
                {
                    AnimatedBrush ab = Control.AnimatedBrush(_fill.Substring(1));
                    if (ab != null)
                    {
                        var b = MappedBrush(_fill.Substring(1));
                        (_element as Shape).Fill = b;
                    }
                }
                if(Control.AnimatedBrush(_fill) != null)
                {
                    Shape sh = (Shape)_element;
                    GradientBrush gb = (GradientBrush)Control.AnimatedBrush(_fill).Brush;
                    sh.Fill = gb;
                }
            }
            // The short node holds only selection flags, a thickness code and the dash; it also
            // becomes _datanode, so SetSelected and AddPositionNode work on it afterwards.
            XmlElement elm = doc.CreateElement("Element");
            // Skip the unnecessary Type tag - leftover from previous versions
            AddAttribute(elm, "IsSelected", "false");
            AddAttribute(elm, "IsChecked", "false");
            if (_strokethickness != null)
            {
                // Thickness becomes a small integer code: below 0.3 gives 0, below 0.6 gives 1,
                // otherwise the truncated value of thk+0.1 plus 1. For example, "1" gives 2 and
                // "1.9" gives 3 (1.9+0.1=2.0, truncated to 2, plus 1).
                int w = 0;
                double thk = Double.Parse(_strokethickness, CultureInfo.InvariantCulture.NumberFormat);
                if (thk < 0.3) w = 0;
                else if (thk < 0.6) w = 1;
                else w = (int)(thk + 0.1) + 1;
                AddAttribute(elm, "thickness", w.ToString());
            }
            else
            {
                // With no thickness string at all, -1 is written.
                AddAttribute(elm, "thickness", "-1");
            }
            // The dash attribute is always present, as "" when there is no pattern.
            if (!string.IsNullOrEmpty(_strokedash))
            {
                AddAttribute(elm, "dash", _strokedash);
            }
            else AddAttribute(elm, "dash", "");
            _datanode = elm;
            return elm;
        }
        /// <summary>
        /// Does nothing until GetXml has set _datanode; each call appends another "position" child
        /// and points _positionnode at the newest one.
        /// </summary>
        protected void AddPositionNode()
        {
            if (_datanode == null) return;
            _positionnode = _datanode.OwnerDocument.CreateElement("position");
            _datanode.AppendChild(_positionnode);
        }

        // PSelect needs this as it works with datanode (backed by actual data)
        // Especially because position node is initialized when returned by GetXmlNode
        public virtual void WcToDvc(ViewCoeff coeff)
        {
        }
        public virtual void DvcToWc(ViewCoeff coeff)
        {
        }
        // Updates 'this' object itself using the XMLnode
        public virtual void Update(XmlNode node)
        {
            // Overrides must call this function first 
            UpdateSimpleProperty(node);
            // Handles are rebuilt after the properties change so their positions follow the
            // updated element.
            RefreshHandles();
        }
        protected void FireEvent(string EventName, string Value)
        {
            // With no subscribers the event args are built and then dropped.
            IconEditorEventArgs args = new IconEditorEventArgs(EventName, Value);
            if (IconEditorEvent != null) IconEditorEvent(this, args);
        }
        /// <summary>
        /// size is the number of points that can hold an anchor; every entry starts null, meaning
        /// free floating.
        /// </summary>
        protected void InitializeAnchored(int size)
        {
            _anchored = new List<string>();
            for (int i = 0; i < size; i++) _anchored.Add(null);
        }
        public virtual void AddHandles()
        {
        }
        public virtual void AddArrow(string location, bool bAdd)
        {
        }
        /// <summary>
        /// Expects the head at the chosen end to exist; it is recolored and rescaled together.
        /// </summary>
        public void SetupArrow(bool start, Brush color, string scale)
        {
            if (start)
            {
                _atstart.ChangeColor(color);
                _atstart.ChangeSize(scale);
            } else
            {
                _atend.ChangeColor(color);
                _atend.ChangeSize(scale);
            }
        }
        public virtual void DeletePoint(XmlNode node)
        {
        }
        public void Delete()        // Called by UXAPattern when element is removed
        {
            // Only the handle tags are cleared; the names in _anchored stay, so RestoreTags can
            // tag them again after an undo.
            foreach (Handle h in _handles) h.UntagAnchor();
        }
        public override void Move(double dx, double dy)
        {
            // Handles are refreshed after the base move so they follow the element's new position.
            base.Move(dx, dy);
            RefreshHandles();
        }
        public virtual void Resize(ref string handle, double x, double y)
        {
        }
        public virtual void StartResize(string handle)
        {
        }
        public virtual void EndResize(string handle)
        {
            // A parent Group recalculates its size once a member's resize ends.
            if (Parent is Group)
                ((Group)Parent).CalcSize(false);
        }
        // Update coordinate data of the element after resize or handle move
        public virtual void UpdateValues(double dx, double dy)
        {
        }

        // This is used on the model tree dialog
        public virtual string ChangeValue(string name, string value)
        {
            // The base returns "", as do GenXaml, GenSvg and GenXmlText below.
            return "";
        }
        // Generate Xaml output using a template
        public virtual string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            return "";
        }
        public virtual string GenSvg()
        {
            return "";
        }
        // Genrate Xml/Text representation of a point(line), polygon(spline), or shape/path
        public virtual string GenXmlText()
        {
            return "";
        }
        public virtual void LoadXmlText(string xml)
        {
        }
        // Substitution only if text is from an input file 
        protected string ConvBinding(string value)
        {
            // Any value starting with "{Binding " or "@" becomes "black"; other values pass
            // through unchanged.
            if (value.StartsWith("{Binding ") || value[0] == '@')
                return "black";
            return value;
        }
        protected string MultiBinding(string paths, string parameter)
        {
            // Each comma-separated path becomes one OneWay XPath Binding. For example, "a,b" with
            // parameter "p" yields a MultiBinding with ConverterParameter="p" and two Binding
            // children. The XAML that loads it must supply the MCalc resource.
            string[] p = paths.Split(',');
            string xaml = "<MultiBinding Converter=\"{StaticResource MCalc}\" ";
            xaml += "ConverterParameter=\"" + parameter + "\">\r\n";
            for (int i=0; i<p.Length; i++)
            {
                xaml += "<Binding XPath=\"" + p[i] + "\" Mode=\"OneWay\"/>";
            }
            xaml += "</MultiBinding>";
            return xaml;
        }

        // Check if it is contained in a rect for polygon selection
        public bool Contained(System.Drawing.Rectangle rect)
        {
            // The bounds start at extremes and GetField widens them. If GetField adds nothing, as
            // in the base, minx stays 1e30 and maxx -1e30, every test below passes, and the
            // element counts as contained.
            double minx = 1e30, miny = 1e30;
            double maxx = -1e30, maxy = -1e30;
            GetField(ref minx, ref maxx, ref miny, ref maxy);
            if (minx >= rect.Left && maxx <= rect.Right && miny >= rect.Top && maxy <= rect.Bottom)
                return true;
            return false;
        }
        // Used by Contained()
        public virtual void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
        }
        // Utility functions used by derived class in ChangeProperty and ExtractProperty

        // Used form PopupDlg only
        public virtual void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            // A null value is ignored. For Fill, "----" or "None" clears the brush, "@x" maps the
            // color x, and "Default" maps "Color". Any other value is first looked up as a
            // gradient, then treated as a color.
            if (value == null) return;
            Shape sh = (Shape) _element;
            if (property == "Fill") {
                _fill   = value;
                if (value == "----" || value == "None") { sh.Fill = null; return; }
                if (value[0] == '@')
                {
                    sh.Fill = MappedBrush(value.Substring(1)); return;
                }
                else if (value == "Default")            // .. Knowledge base
                {
                    sh.Fill = MappedBrush("Color"); return;
                }
                bool found = false;
                // For PFS
                if (gradientsnode == null) gradientsnode = Control.GradientsNode;
                if (nsmgr == null) nsmgr = Control.NSMGR;
                if(gradientsnode != null) {
                    XmlNode fillnode;
                    if (nsmgr == null)
                    {
                        // Without a namespace manager the unprefixed Gradient element is matched,
                        // otherwise the "y:" prefixed one.
                        fillnode = gradientsnode.SelectSingleNode("Gradient[@name='" + value + "']");
                    }
                    else fillnode = gradientsnode.SelectSingleNode("y:Gradient[@name='" + value + "']", nsmgr);

                    if (fillnode != null)
                    {
                        XmlDocument xdoc = new XmlDocument();
                        // The gradient definition is stored as XML text inside the first child of
                        // the Gradient node and is parsed on every use; _fill then stays the bare
                        // gradient name.
                        xdoc.LoadXml(fillnode.FirstChild.InnerText);
                        sh.Fill = Control.CreateGradientBrush(value, xdoc.DocumentElement);
                        found = true;
                    }
                }
                if (!found) {
                    // The value is read as a color and _fill is given a '%' prefix: "Red" and
                    // "%Red" both end as _fill "%Red" with color Red.
                    if (value[0] == '%') {
                        _fill = value;
                        value = value.Substring(1);
                    }
                    else _fill = "%" + value;
                    SolidColorBrush br = new SolidColorBrush();
                    br.Color = ColorFromString(value);
                    sh.Fill = br;
                }
            } else if (property == "Stroke") {
                // Stroke follows the same prefix rules as Fill but has no gradient lookup and no
                // '%' marking; arrow heads take the stroke string.
                _stroke = value;
                if (value == "----" || value == "None") 
                    sh.Stroke = null;
                else if (value[0] == '@')
                {
                    sh.Stroke = MappedBrush(value.Substring(1));
                }
                else if (value == "Default")            // .. Knowledge base
                {
                    sh.Stroke = MappedBrush("Color");
                }
                else 
                {
                    SolidColorBrush br = new SolidColorBrush();
                    br.Color = ColorFromString(value);
                    sh.Stroke = br;
                }
                if (_atstart != null) _atstart.ChangeColor(_stroke);
                if (_atend != null) _atend.ChangeColor(_stroke);
            } else if (property == "StrokeThickness") {
                _strokethickness = value;
                // Parsed with the invariant culture, so "1.5" works in any locale and a malformed
                // string throws FormatException.
                sh.StrokeThickness = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
             } else if (property == "StrokeDash") {
                // "0" is taken as no dash.
                if (value == "0") value = "";           // <=v621, shown as "--" on popup dlg
                _strokedash = value;
                if (string.IsNullOrEmpty(value)) 
                    sh.StrokeDashArray = null;
                else
                {
                    // Splits on spaces and commas and skips empty or unparsable parts. For
                    // example, "2, 1" yields 2 and 1, and "1,3 2" yields 1, 3 and 2.
                    string[] s = value.Split(' ', ',');
                    DoubleCollection dc = new DoubleCollection();
                    for (int i = 0; i < s.Length; i++)
                    {
                        double d;
                        if (s[i] != "" && Double.TryParse(s[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) dc.Add(d);
                    }
                    sh.StrokeDashArray = dc;
                }
            }
        }
        /// <summary>
        /// Rebuilds the strings from the live visuals. A brush's ToString gives a color such as
        /// "#FF0000FF", which SimpleProperty later emits because of its '#'. With no stroke brush,
        /// thickness and dash are cleared, and a TextBox yields only its Foreground.
        /// </summary>
        public virtual void ExtractProperty()
        {
            if (_element == null) return;
            if (_element is TextBox)
            {
                TextBox tb = (TextBox)_element;
                _stroke = tb.Foreground.ToString();
                return;
            }
            else if(_element is Shape)
            {
                Shape sh = (Shape) _element;
                if (sh.Stroke == null) {
                    _stroke = "None"; _strokethickness = null; _strokedash = null;
                } else {
                    _stroke = sh.Stroke.ToString();
                    _strokethickness = sh.StrokeThickness.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    _strokedash =  sh.StrokeDashArray?.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
                if (sh.Fill == null) _fill = "None";
                else _fill = sh.Fill.ToString();
            }
        }
        // Queried by selection
        public string GetProperty(string property)
        {
            // Unknown property names give ""; a missing thickness reads as "1" and a missing dash
            // as "".
            string value = "";
            switch (property)
            {
                case "Stroke": value = _stroke; break;
                case "StrokeThickness": value = _strokethickness; if (value == null) value = "1"; break;
                case "StrokeDash": value = _strokedash; if (value == null) value = ""; break;
                case "Fill": value =  _fill; break;
            }
            return value;
        }
        public string GetArrowSize(bool bStart)
        {
            // Same result as ArrowSize: the scale of the chosen head, or "".
            string ret = "";
            if (bStart && _atstart != null) ret = _atstart.Scale;
            else if (!bStart && _atend != null) ret = _atend.Scale;
            return ret;
        }
        public void ChangeArrowSize(bool bStart, string value, bool bNoHistory)
        {
            // A history entry is added only when history is allowed and the scale actually
            // differs, and it is added before ChangeSize, while the head still has its old scale.
            if (bStart && _atstart != null)
            {
                if (!bNoHistory && _atstart.Scale != value) 
                    Control.AddToHistory(HistoryCode.Change, HistorySubcode.ArrowSize, this, "Start");
                _atstart.ChangeSize(value); 
            }
            else if (!bStart && _atend != null)
            {
                if (!bNoHistory && _atend.Scale != value) Control.AddToHistory(HistoryCode.Change, HistorySubcode.ArrowSize, this, "End");

                _atend.ChangeSize(value);
            }
        }
        public void SetArrow(Canvas cv)
        {
            // cv.Tag names the end, and the canvas's RenderTransform must be a TransformGroup
            // whose second child is a ScaleTransform. For example, a ScaleX of 1.5 sets the head's
            // scale to "1.5".
            string location = (string)cv.Tag;
            double xsf = ((ScaleTransform)((TransformGroup)cv.RenderTransform).Children[1]).ScaleX;
            string scale = xsf.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if(location == "ArrowAtStart" && _atstart != null)
            {
                _atstart.ChangeSize(scale);
            }
            else if(location == "ArrowAtEnd" && _atend != null)
            {
                _atend.ChangeSize(scale);
            }
        }
        public void UpdateGradientBrush(string fillname, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            // Only elements whose fill is exactly this gradient name are rebuilt. The query always
            // uses the "y:" prefix, so nsmgr must define it.
            if(_fill == fillname) {
                Shape sh = (Shape)_element;
                XmlNode fillnode = gradientsnode.SelectSingleNode("y:Gradient[@name='" + fillname + "']", nsmgr);
                if (fillnode != null) {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml(fillnode.FirstChild.InnerText);
                    sh.Fill = Control.CreateGradientBrush(fillname, xdoc.DocumentElement);
                }
            }
        }
        public virtual void GenGeometry(GeometryGroup gg)
        {
            if(Shape != null) 
            {
                // x1 holds the Top offset and x2 the Left. When Top is set, the rendered geometry
                // is moved by (Left, Top) before joining the group; otherwise it is added
                // untranslated.
                double x1 = Canvas.GetTop(Shape);
                double x2 = Canvas.GetLeft(Shape);
                var geom = Shape.RenderedGeometry;
                if (!double.IsNaN(x1)) geom.Transform = new TranslateTransform(x2, x1);
                gg.Children.Add(geom);
            }
        }
        // Handle selected (Except Poly/Spline)
        public virtual void HandleSelected(string id)
        {
            // On the PFS bar the handle id is reported through the event; otherwise the Control
            // starts a resize from that handle.
            if(OnPfs)
            {
                FireEvent("HandleSelected", id);        // PictureDlg
            }
            else
                Control.ResizeElement(this, id);
        }
        // Handle information interrogated from code
        public void HandleQuery(string id)
        {
            // Without a Control the query is ignored.
            Control?.HandleQuery(this, id);
        }
        // Called from parent's mouse handler - used by poly & spline primarily, may be used by group
        public virtual void HandleMove(string handle, double x, double y)
        {
        }
        public virtual void HandleMoveEnd(string handle)
        {
        }
        // This might be invoked many times
        public override void TagAnchor(string id, Anchor anchor)
        {
            // For Line and Polygon, other handles already tied to the same anchor are not
            // untagged, so one anchor may hold several of their points. For other elements, an
            // anchor name stays on at most one handle.
            bool ok = false;
            if (this is Line || this is Polygon) ok = true;
            // If this is an anchor untag any other object with matching name
            if (anchor != null && !ok)
            {
                for (int i = 0; i < _handles.Count; i++)
                {
                    int k = PointIndex(i);
                    if (k >= 0 && _anchored[k] != null && _anchored[k] == anchor.Name)
                    {
                        _anchored[k] = null;
                        _handles[i].UntagAnchor();
                    }
                }
            }
            // tag the id
            for (int i = 0; i < _handles.Count; i++)
            {
                if (_handles[i].ID == id) {
                    int k = PointIndex(i);
                    // Only the first handle with a matching id is changed. A null anchor untags
                    // it, and the handles are refreshed whatever the outcome.
                    if (k < 0) break;           // a handle that stands for no point is not tagged
                    if (anchor == null) {
                        _anchored[k] = null;
                        _handles[i].UntagAnchor();
                        break;
                    }
                    _anchored[k] = anchor.Name;
                    _handles[i].TagAnchor(anchor);
                    break;
                }
            }
            RefreshHandles();
        }
        // The index in _anchored of handle i: its place in _handles, but a polygon's handles are named by
        // their point's index, with insert (i..), scale and rotate handles that stand for no point (-1) among them
        private int PointIndex(int i)
        {
            int k = i;
            // TryParse sets k to 0 on failure, hence the explicit -1. For example, handle ID "3"
            // gives 3, while an insert, scale or rotate handle gives -1.
            if (this is PolyElement && !int.TryParse(_handles[i].ID, out k)) k = -1;
            return k;
        }
        // The handles whose tag marks stayed are tagged again (undo of a delete, handles made anew)
        public void RestoreTags()
        {
            // Handles already holding an anchor, standing for no point, or without a stored name
            // are skipped; a name that Control.FindAnchor no longer finds leaves the handle
            // untagged but keeps the name.
            for (int i = 0; i < _handles.Count; i++)
            {
                int k = PointIndex(i);
                if (k < 0 || _anchored[k] == null || _handles[i].Anchor != null) continue;
                Anchor anchor = Control.FindAnchor(_anchored[k]);
                if (anchor != null) _handles[i].TagAnchor(anchor);
            }
        }
        public Handle FindHandle(string id)
        {
            // Builds the handles on first use, so a lookup works before the element was ever
            // selected.
            if (_handles.Count == 0) AddHandles();
            for (int i = 0; i < _handles.Count; i++)
            {
                if (_handles[i].ID == id) return _handles[i];
            }
            return null;
        }
        public virtual void ShowHandles(bool bShow)
        {
            // On the PFS bar the handles go straight onto the parent Canvas. In the editor they go
            // onto the Control's current layer, and a handle that already has a parent or is
            // already in the layer is not added again.
            if(OnPfs) {
                foreach(Handle h in _handles) {
                    if (bShow) ((Canvas)Parent).Children.Add(h);
                    else ((Canvas)Parent).Children.Remove(h);
                }
            } else {
                if (Control != null && Control.OnPfs) return;
                foreach (Handle h in _handles)
                {
                    if (bShow)
                    {
                        if (h.Parent == null && Control.CurLayer.Children.IndexOf(h) < 0) Control.CurLayer.Children.Add(h);
                    }
                    else Control.CurLayer.Children.Remove(h);
                }
            }
        }
        public void RefreshHandles()
        {
            // Hiding first removes the old handles from view; AddHandles then updates or creates
            // them, and they stay hidden until ShowHandles(true).
            ShowHandles(false);
            AddHandles();
        }
        protected void AddHandle(string ID, double x, double y, string anchored, int mode=0)
        {
            // Coordinates go through the group transforms first, so handles sit where the element
            // is actually drawn.
            ConvCoord(ref x, ref y);
            // A handle with the same ID is moved in place rather than duplicated; a non-null
            // anchored value marks the handle as anchored.
            foreach (Handle h in _handles)
            {
                if (h.ID == ID) {
                    h.Update(x, y, anchored != null);
                    return;
                }
            }
            var handle = new Handle(this, ID, x, y, anchored != null, mode);
            _handles.Add(handle);
        }
        protected void RemoveHandle(string ID)
        {
            foreach (Handle h in _handles)
            {
                if (h.ID == ID) {
                    // Returning right after Remove ends the foreach before it could continue over
                    // the changed list.
                    _handles.Remove(h);
                    ((Canvas)Parent).Children.Remove(h);
                    return;
                }
            }
        }
        protected void ClearHandles()
        {
            // Expects Parent to be a Canvas, like RemoveHandle.
            foreach (Handle h in _handles) ((Canvas)Parent).Children.Remove(h);
            _handles.Clear();
        }
        protected int MatchProperty(XmlDocument doc, string property, string value)
        {
            // Returns the position of the first Attributes/<property> node whose text equals
            // value, or the node count when none does. For example, with Red, Blue and Green,
            // "Blue" gives 1 and "Pink" gives 3; a '%' fill prefix is dropped before comparing.
            if (property == "Fill" && value[0] == '%') value = value.Substring(1);
            var span = doc.DocumentElement.SelectNodes("Attributes/" + property);
            int count = 0;
            foreach (XmlNode node in span)
            {
                if (node.InnerText == value) break;
                ++count;
            }
            return count;
        }
        public SolidColorBrush MappedBrush(string colorname)
        {
            AnimatedBrush ab = null;
            if (Control != null)
            {
                // A brush the Control animates under this name is shared as is, cast to
                // SolidColorBrush.
                ab = Control.AnimatedBrush(colorname);
            }
            if (ab != null)
            {
                return (SolidColorBrush)ab.Brush;
            }
            SolidColorBrush sb = new SolidColorBrush();
            // Otherwise a new brush gets its Color from an XPath binding on colorname, for example
            // "Color".
            BindingOperations.SetBinding(sb, SolidColorBrush.ColorProperty, GetBinding(colorname));
            return sb;
        }
        protected Binding GetBinding(string path)
        {
            Binding binding = new Binding();
            binding.XPath = path;
            return binding;
        }
        public void RevConvCoord(ref double x, ref double y)
        { 
            
            // The parent group first undoes its own ancestors, then the inverse of the parent's
            // RenderTransform is applied, so the outermost transform is removed first; outside any
            // group the point is unchanged.
            if (Parent is Group)
            {
                ((Group)Parent).RevConvCoord(ref x, ref y);
                Group g = (Group)Parent;
                Point pt = new Point(x, y);
                Point conv = g.RenderTransform.Inverse.Transform(pt);
                x = conv.X;
                y = conv.Y;
            }
        }
        protected void ConvCoord(ref double x, ref double y)
        {

            // The reverse of RevConvCoord. A Group applies its own RenderTransform, then each
            // enclosing group applies its transform in turn. For an element in G1 inside G2, a
            // point goes through G1's transform and then G2's.
            if (this is Group)
            {
                Group g = (Group)this;
                Point pt = new Point(x, y);
                Point conv = g.RenderTransform.Transform(pt);
                x = conv.X;
                y = conv.Y;
            }
            // OUCH - I CAN'T USE THIS PIECE OF CODE EVERYWHERE - HANDLE HANDLING IS DIFFERENT
            if (Parent is Group)
            {
                ((Group)Parent).ConvCoord(ref x, ref y);
            }
        }
        protected string GetStroke()
        {
            // The value is cached, so thickness and dash are also read only on the first uncached
            // call. Without a source node the default is "@Color", or "Default" when Control.KBase
            // is set.
            if (_stroke != null) return _stroke;
            if(_xmlnode == null)    // dynamically created - Step 3/4 on PFS
            {
                _stroke =  Control == null || !Control.KBase ? "@Color" : "Default";
                return _stroke;
            }
            var strokenode = _xmlnode.Attributes["Stroke"];
            // A TextBlock keeps its color in Foreground; with neither attribute the stroke is
            // "None".
            if (strokenode == null) strokenode = _xmlnode.Attributes["Foreground"];     // TextBlock
            if (strokenode == null) _stroke = "None";
            else {
                _stroke = strokenode.Value;
                // Convert properly for backward compatibility as binding is encoded
                if (strokenode.Value.Contains("{Binding ")) {
                    // A bound stroke such as "{Binding XPath=...}" becomes "@" plus what
                    // Control.ExtractSubstring takes between '=' and '}'. A literal color is
                    // registered with Control.AddLocalColor and kept as written.
                    if (strokenode.Value.IndexOf("XPath=") >= 0) {
                        _stroke = "@" + Control.ExtractSubstring(strokenode.Value, '=', '}');
                        // Replace if it is @Color to Default
                        if (Control.KBase && _stroke == "@Color") _stroke = "Default";
                    }
                } else {
                    Control.AddLocalColor(_stroke);
                }
            }
            var swidth = _xmlnode.Attributes["StrokeThickness"];
            if (swidth == null) _strokethickness = null;
            else _strokethickness = swidth.Value;
            var dash = _xmlnode.Attributes["StrokeDashArray"];
            if (dash == null) _strokedash = null;
            else _strokedash = dash.Value;
            return _stroke;
        }
        protected string GetFill(string type)
        {
            // Cached like GetStroke; with no source node the fill is "None". type is the node name
            // used for the property-element form, such as "Rectangle" giving "Rectangle.Fill".
            if (_fill != null) return _fill;
            if (_xmlnode == null) { _fill = "None"; return _fill; }
            // Fill property may appear as .Fill part, we don't know if it is
            // Grad etc. until after we analyse it.
            var fillnode = _xmlnode.SelectSingleNode(type + ".Fill");
            if (fillnode != null)
            {
                // Detect if it has a comment for gradient
                if(fillnode.FirstChild.Name == "#comment")
                {
                    string val = fillnode.FirstChild.Value;
                    // Reads back what GradientFill writes: the comment " Gradient (Sky) " gives
                    // _fill "Sky".
                    if(val.StartsWith(" Gradient "))
                    {
                        int pos1 = val.IndexOf('(');
                        int pos2 = val.IndexOf(')');
                        _fill = val.Substring(pos1+1, pos2-pos1-1);
                    }
                }
                // Go ahead and transcode
                else if (fillnode.FirstChild.Name == "LinearGradientBrush")
                {
                    // detect direction, Calculate if nec.
                    if (fillnode.FirstChild.Attributes["StartPoint"] != null)
                    {
                        // A StartPoint of "0,0.5" maps to "Vertical" and any other to
                        // "Horizontal"; without StartPoint, _fill stays null and the next call
                        // reads the node again.
                        if (fillnode.FirstChild.Attributes["StartPoint"].Value == "0,0.5") 
                            _fill = "Vertical";
                        else _fill = "Horizontal";
                    }
                }
                else if (fillnode.FirstChild.Name == "RadialGradientBrush")
                {
                    // No GradientOrigin means "Sphere"; four fixed origins map to half spheres,
                    // and any other origin gives "Radial".
                    var originnode = fillnode.FirstChild.Attributes["GradientOrigin"];
                    if (originnode == null)
                    {
                        _fill = "Sphere";
                    }
                    else if (originnode.Value == "0.5,0") _fill = "Bottom Half Sphere";
                    else if (originnode.Value == "0.5,1") _fill = "Top Half Sphere";
                    else if (originnode.Value == "0,0.5") _fill = "Right Half Sphere";
                    else if (originnode.Value == "1,0.5") _fill = "Left Half Sphere";
                    else _fill = "Radial";
                }
            } else {
                var fillnode2 = _xmlnode.Attributes["Fill"];
                if (fillnode2 == null) _fill = "None";
                else
                {
                    _fill = fillnode2.Value;
                    if (fillnode2.Value.Contains("{Binding "))
                    {
                        if (fillnode2.Value.IndexOf("XPath=") >= 0) {
                            // A bound fill becomes "@" plus the extracted XPath part, with
                            // "@Color" turned into "Default" under KBase.
                            _fill = "@" + Control.ExtractSubstring(fillnode2.Value, '=', '}');
                            // Replace if it is @Color to Default
                            if (Control.KBase && _fill == "@Color") _fill = "Default";
                        }
                    } else {
                        Control.AddLocalColor(_fill);
                        _fill = "%" + _fill;        // Mark x-color:nnn so it doesn't require resource
                    }
                }
            }
            return _fill;
        }
        protected string SimpleProperty()
        {
            string xaml = "";
            // "----" and "None" emit no Stroke attribute, and an empty dash emits no
            // StrokeDashArray.
            if (_stroke != null && _stroke != "----" && _stroke != "None")
                xaml += " Stroke=\"" + PropertyXaml(_stroke) + "\"";
            if (_strokethickness != null) 
                xaml += " StrokeThickness=\"" + _strokethickness + "\"";
            if (!string.IsNullOrEmpty(_strokedash))
                xaml += " StrokeDashArray=\"" + _strokedash + "\"";
            if (_fill != null)
            {
                // Fill can't be culled
                if (_fill[0] == '@' || _fill[0] == '%' || _fill[0] == '#' || _fill == "Default") {
                    string fill = _fill;
                    if (_fill[0] == '%') fill = _fill.Substring(1);
                    xaml += " Fill=\"" + PropertyXaml(fill) + "\"";
                }
            }
            return xaml;
        }

        // Find difference of XmlNode with current, make the change and update the current
        private void UpdateSimpleProperty(XmlNode node)
        {
            // Missing attributes reset the values: Stroke to "None", dash to "" and Fill to
            // "None". A missing StrokeThickness clears only the string and leaves the shape's
            // thickness as it was.
            if (node.Attributes["Stroke"] != null) {
                string value = node.Attributes["Stroke"].Value;
                ChangeProperty("Stroke", value, null, null);
            } else ChangeProperty("Stroke", "None", null, null);
            if (node.Attributes["StrokeThickness"] != null) {
                string value = node.Attributes["StrokeThickness"].Value;
                ChangeProperty("StrokeThickness", value, null, null);
            } else _strokethickness = null;
            if (node.Attributes["StrokeDashArray"] != null) { 
                string value = node.Attributes["StrokeDashArray"].Value;
                ChangeProperty("StrokeDash", value, null, null);
            } else ChangeProperty("StrokeDash", "", null, null);
            if (node.Attributes["Fill"] != null) {
                string value = node.Attributes["Fill"].Value;
                ChangeProperty("Fill", value, null, null);
            } else ChangeProperty("Fill", "None", null, null);
        }
        protected string GradientFill(string shape)
        {
            string xaml = "";
            // Only a gradient name passes this test; the output is a property element holding just
            // a comment, for example "<Rectangle.Fill><!-- Gradient (Sky) --></Rectangle.Fill>",
            // which GetFill parses back.
            if (_fill != null && _fill != "----" && _fill != "None" && _fill != "Default" &&
                _fill[0] != '@' && _fill[0] != '%' && _fill[0] != '#')
            {
                xaml += "<" + shape + ".Fill>";
                xaml += "<!-- Gradient (" + _fill + ") -->";
                xaml += "</" + shape + ".Fill>";
            }
            return xaml;
        }
    }
}
