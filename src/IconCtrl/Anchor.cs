/*
 * Represents a named point of the icon that carries its tagged element handles and ports along
 * when its position changes, and draws itself as a small labelled dot. Each axis can be tied to a
 * parameter under the parent's attribute data. A parameter node of type DoubleAnimation drives the
 * axis through a storyboard, and anything else through an XPath binding with an optional
 * conversion; both reach the handles through the AnchorX/AnchorY change callbacks and SetHandles.
 * A drag runs MouseDown, then Move and Drag, then EndMove, which commits the live position held in
 * _x0/_y0 and writes it back to bound parameters. Render creates the transforms that Highlight,
 * Move and SetHandles use, so it has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Xml;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Data;

namespace IconCtrl
{
    public class Anchor : BaseObj
    {      
        /// <summary>
        /// Committed position in icon coordinates; Render's final translate places the dot there,
        /// and X, Y, GetBasePoint, Save and GenSvg report it.
        /// </summary>
        private double _x;
        private double _y;
        private string _name;
        /// <summary>
        /// The x and y parameters are paths under the parent's AttribNode, or comma-separated name
        /// lists for a multi-binding; an empty one leaves that axis untied. Each conv string is
        /// handed to the converter as its parameter, and ReverseSet uses it to invert a value.
        /// </summary>
        private string _xparam;
        private string _xconv;       
        private string _yparam;
        private string _yconv;
        /// <summary>
        /// Kept, saved and exported as an integer; nothing in this class acts on it.
        /// </summary>
        private int _direction;     
        /// <summary>
        /// Parsed from the handle attribute, staying false when it is not a boolean. GetXml writes
        /// this field, while Save and GenSvg copy the handle attribute of the node they are given.
        /// </summary>
        private bool _ashandle;
        private IconCtrl _parent;
        private System.Windows.Shapes.Ellipse _ellipse;
        /// <summary>
        /// Created by Render: _sform enlarges the dot for Highlight and _tform places it at the
        /// live position.
        /// </summary>
        private ScaleTransform _sform;
        private TranslateTransform _tform;
        /// <summary>
        /// Handles and ports that follow this anchor; SetHandles, Drag, EndMove, Delete and the
        /// highlight code walk both lists.
        /// </summary>
        private List<Handle> _handles;
        private List<Port> _ports;
        /// <summary>
        /// Drag state: _indrag blocks a second MouseDown and the hover highlight, and _x0/_y0 hold
        /// the live position while _x/_y keep the one from before the drag.
        /// </summary>
        private bool _indrag;
        private double _x0;
        private double _y0;
        /// <summary>
        /// Non-null only while that axis is driven by an animation; Rebind and ResetAnimation
        /// remove and null them.
        /// </summary>
        private Storyboard _xstoryboard;
        private Storyboard _ystoryboard;
        /// <summary>
        /// Set by GetXml; UpdateData edits this node, so GetXml must have run first.
        /// </summary>
        private XmlNode _datanode;
        private List<BaseObj> _untagged;    // the handles and ports the last Delete untagged

        /// <summary>
        /// Rebuilds an anchor from a saved node. It reads the position and settings, then hooks up
        /// each listed handle and port with its dx/dy offset, and last ties each axis that names a
        /// parameter to it.
        /// </summary>
        public Anchor(XmlNode node, IconCtrl parent, string name, XmlNamespaceManager nsmgr, int elementoffset)
        {
            _parent = parent;
            _name = name;
            _x = GetDouble(node, "x");
            _y = GetDouble(node, "y");
            _direction = GetInt(node, "direction");          
            _xparam = GetString(node, "xparam");
            _xconv = GetString(node, "xconv");                     
            _yparam = GetString(node, "yparam");
            _yconv = GetString(node, "yconv");
            Boolean.TryParse(GetString(node, "handle"), out _ashandle);   
            _handles = new List<Handle>();
            _ports = new List<Port>();
            // Each handle entry names its owner element, resolved through the parent with
            // elementoffset, and the handle id within that owner; the owner's TagAnchor links the
            // handle to this anchor.
            foreach (XmlNode hnode in node.SelectNodes("y:Handle", nsmgr))
            {              
                string ownerid = GetString(hnode, "owner");
                string hid = GetString(hnode, "id");
                Element owner = parent.FindElement(ownerid, elementoffset);
                Handle handle = owner.FindHandle(hid);               
                double dx = GetDouble(hnode, "dx");
                double dy = GetDouble(hnode, "dy");
                handle.SetOffset(dx, dy);
                owner.TagAnchor(hid, this);
            }
            foreach (XmlNode pnode in node.SelectNodes("y:Port", nsmgr))
            {
                string ownerid = GetString(pnode, "name");
                double dx = GetDouble(pnode, "dx");
                double dy = GetDouble(pnode, "dy");             
                // A port name the parent cannot find is skipped, so the anchor loads without it.
                Port port = parent.FindPort(ownerid);
                if (port != null)
                {
                    port.TagAnchor("", this);       // the port knows its anchor, as one tagged on the canvas
                    port.SetOffset(dx, dy);
                }              
            }
            // An axis without a parameter gets neither a binding nor an animation here.
            if (!string.IsNullOrEmpty(_xparam))
                SetValue("xparam", _xparam, _xconv);          
            if (!string.IsNullOrEmpty(_yparam))           
                SetValue("yparam", _yparam, _yconv);       
            MouseEnter += Anchor_MouseEnter;
            MouseLeave += Anchor_MouseLeave;  
            MouseDown += Anchor_MouseDown;      
        }

        /// <summary>
        /// Creates an anchor placed by the user, with no handles, ports, parameters or data node
        /// yet and AsHandle false.
        /// </summary>
        public Anchor(double x, double y, IconCtrl parent, string name)
        {
            _parent = parent;
            _x = x;
            _y = y;
            _name = name;         
            _direction = 0;
            _xparam = _yparam = _xconv = _yconv = "";       // as a saved anchor without parameters: the exports read them
            _handles = new List<Handle>();
            _ports = new List<Port>();
            MouseEnter += Anchor_MouseEnter;
            MouseLeave += Anchor_MouseLeave;
            MouseDown += Anchor_MouseDown;          
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// X and Y give the committed position; during a drag the live one stays in _x0/_y0 until
        /// EndMove.
        /// </summary>
        public double X
        {
            get { return _x; }
        }

        public double Y
        {
            get { return _y; }
        }

        public int Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }   

        public bool AsHandle
        {
            get { return _ashandle; }
            set { _ashandle = value; }
        }

        public XmlNode DataNode
        {
            get { return _datanode; }
        }

        /// <summary>
        /// Reads one of the four parameter fields by its saved attribute name; any other name gives
        /// the empty string. Rebind builds these names as side plus param or conv.
        /// </summary>
        public string GetParam(string name)
        {
            string value = "";
            switch (name)
            {
                case "xparam":
                    value = _xparam;
                    break;
                case "yparam":
                    value = _yparam;
                    break;
                case "xconv":
                    value = _xconv;
                    break;
                case "yconv":
                    value = _yconv;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Stores one parameter field, then rebinds the axis named by its first letter. A change of
        /// either the parameter or the conversion therefore rebuilds that axis; for example, yconv
        /// leads to Rebind of y.
        /// </summary>
        public void SetParam(string name, string value)
        {
            switch (name)
            {
                case "xparam":
                    _xparam = value;
                    break;
                case "yparam":
                    _yparam = value;
                    break;
                case "xconv":
                    _xconv = value;
                    break;
                case "yconv":
                    _yconv = value;
                    break;
            }
            Rebind(name.Substring(0, 1));
        }

        //
        // Makes the binding of a side ("x" or "y") the one its parameter and conversion name. A local value,
        // where the anchor stands, replaces the old binding and animation; an empty parameter leaves it so.
        //
        private void Rebind(string side)
        {
            Storyboard storyboard;
            if (side == "x")
            {
                // Pins the axis to its committed value before the old storyboard is taken out, so
                // the anchor keeps its place when no new binding follows.
                SetValue(AnchorXProperty, _x);
                storyboard = _xstoryboard;
                _xstoryboard = null;
            }
            else
            {
                SetValue(AnchorYProperty, _y);
                storyboard = _ystoryboard;
                _ystoryboard = null;
            }
            if (storyboard != null)
                storyboard.Remove(_parent);
            if (!string.IsNullOrEmpty(GetParam(side + "param")))
                SetValue(side + "param", GetParam(side + "param"), GetParam(side + "conv"));
        }

        /// <summary>
        /// Resumes or pauses the storyboard of each axis whose parameter equals anim; both axes can
        /// match the same parameter.
        /// </summary>
        public void Run(bool run, string anim)
        {
            if (_xparam == anim)
            {
                if (run)
                    _xstoryboard.Resume(_parent);
                else
                    _xstoryboard.Pause(_parent);
            }
            if (_yparam == anim)
            {
                if (run)
                    _ystoryboard.Resume(_parent);
                else
                    _ystoryboard.Pause(_parent);
            }
        }

        /// <summary>
        /// Scales the dot by 1.5 or back to 1. Render's group applies the scale before the final
        /// translate, so the 8-pixel dot grows to 12 pixels around the anchor point rather than
        /// drifting.
        /// </summary>
        public void Highlight(bool bOn)
        {
            if (bOn)
            {
                _sform.ScaleX = 1.5;
                _sform.ScaleY = 1.5;
            }
            else
            {
                _sform.ScaleX = 1.0;
                _sform.ScaleY = 1.0;
            }
        }

        /// <summary>
        /// Lights up everything tied to the anchor: each handle both through its owner element and
        /// on its own, and each port.
        /// </summary>
        private void HighlightTag(bool bOn)
        {
            foreach (Handle handle in _handles)
            {
                handle.Owner.Highlight(bOn, handle);
                handle.Highlight(bOn);
            }
            foreach (Port port in _ports)
            {
                port.Highlight(bOn, true);
            }
        }

        public double AnchorX
        {
            get { return (double)GetValue(AnchorXProperty); }
            set { SetValue(AnchorXProperty, value); }
        }

        /// <summary>
        /// The change callback of each property moves the handles with manually false. Values
        /// arriving from a binding or animation therefore reposition the anchor without being
        /// written back to the parameter they came from.
        /// </summary>
        public static readonly DependencyProperty AnchorXProperty =
            DependencyProperty.Register("AnchorX", typeof(double), typeof(Anchor),
                new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnAnchorXChanged)));

        public double AnchorY
        {
            get { return (double)GetValue(AnchorYProperty); }
            set { SetValue(AnchorYProperty, value); }
        }

        public static readonly DependencyProperty AnchorYProperty =
            DependencyProperty.Register("AnchorY", typeof(double), typeof(Anchor),
                new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnAnchorYChanged)));

        /// <summary>
        /// The property is registered on Anchor only, so the cast gives the anchor whose value
        /// changed; the new value is read back through the wrapper.
        /// </summary>
        private static void OnAnchorXChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Anchor anchor = source as Anchor;
            Double value = anchor.AnchorX;
            anchor.SetHandles(false, value, false);
        }

        private static void OnAnchorYChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Anchor anchor = source as Anchor;
            Double value = anchor.AnchorY;
            anchor.SetHandles(true, value, false);
        }

        /// <summary>
        /// The parent decides through DragAnchor whether a drag starts. Only then does the live
        /// position start from the committed one, with _indrag blocking further presses until
        /// EndMove.
        /// </summary>
        private void Anchor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_indrag)
                return;
            if (_parent.DragAnchor(this))
            {
                _x0 = _x;
                _y0 = _y;
                _indrag = true;
            }
        }
        
        /// <summary>
        /// Clears the highlight even during a drag, while MouseEnter skips highlighting then.
        /// </summary>
        private void Anchor_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
            HighlightTag(false);
        }

        private void Anchor_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_indrag)
                return;
            Highlight(true);
            HighlightTag(true);
        }

        /// <summary>
        /// Builds an unnamespaced data element with the anchor's settings but no coordinates and
        /// returns it without attaching it to the document. It is kept so UpdateData can edit it
        /// later; directinit is always written as false.
        /// </summary>
        public XmlNode GetXml(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("Anchor");
            AddAttribute(node, "name", _name);
            AddAttribute(node, "direction", _direction.ToString());
            AddAttribute(node, "directinit", "false");           
            AddAttribute(node, "xparam", _xparam);
            AddAttribute(node, "xconv", _xconv);
            AddAttribute(node, "yparam", _yparam);
            AddAttribute(node, "yconv", _yconv);
            AddAttribute(node, "handle", _ashandle.ToString());
            _datanode = node;
            return node;
        }   

        /// <summary>
        /// Overwrites an attribute of the node GetXml made, so the name must be one GetXml adds.
        /// </summary>
        public void UpdateData(string attrib, string value)
        {
            _datanode.Attributes[attrib].Value = value;
        }

        /// <summary>
        /// Replaces the stored y:Anchor of this name under root: the old one is removed and a new
        /// one is appended at the end, with coordinates in invariant format (12.5, never 12,5). The
        /// handle attribute comes from anchornode rather than from _ashandle. Handles whose owner
        /// has no element index are left out, and each port writes its own entry.
        /// </summary>
        public void Save(XmlNode root, XmlNode anchornode, XmlNamespaceManager nsmgr)
        {
            XmlNode  anode = root.SelectSingleNode("y:Anchor[@name='" + _name + "']", nsmgr);
            if (anode != null)
                anode.ParentNode.RemoveChild(anode);
            anode = root.OwnerDocument.CreateElement("Anchor", nsmgr.LookupNamespace("y"));
            AddAttribute(anode, "name", _name);
            root.AppendChild(anode);
            AddAttribute(anode, "x", _x.ToString(CultureInfo.InvariantCulture.NumberFormat));

            AddAttribute(anode, "y", _y.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(anode, "direction", _direction.ToString());
            AddAttribute(anode, "xparam", _xparam);
            AddAttribute(anode, "xconv", _xconv);
            AddAttribute(anode, "yparam", _yparam);
            AddAttribute(anode, "yconv", _yconv);          
            AddAttribute(anode, "handle", anchornode.Attributes["handle"].Value);          
            foreach (Handle handle in _handles)
            {
                string index = _parent.GetElementIndex(handle.Owner);
                if (index != "")        // the owner is in the drawing
                    handle.Save(anode, index, nsmgr);
            }
            foreach (Port port in _ports)
            {
                port.SaveAnchor(anode, nsmgr); 
            }
        }

        /// <summary>
        /// Writes the same settings as Save into an anchor markup string, followed by the handles
        /// whose owner has an element index; ports are not included. An anchor at (10, 2.5) writes
        /// x as 10 and y as 2.5 under any culture.
        /// </summary>
        public string GenSvg(XmlNode anchornode)
        {
            string str = "<anchor ";
            str += "name=\"" + _name + "\" ";
            str += "x=\"" + _x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "y=\"" + _y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            str += "direction=\"" + _direction.ToString() + "\" ";
            str += "xparam=\"" + _xparam + "\" ";
            str += "xconv=\"" + _xconv + "\" ";
            str += "yparam=\"" + _yparam + "\" ";
            str += "yconv=\"" + _yconv + "\" ";        
            str += "handle=\"" + anchornode.Attributes["handle"].Value + "\">";
            foreach (Handle handle in _handles)
            {
                string index = _parent.GetElementIndex(handle.Owner);
                if (index != "")
                    str += handle.GenSvg(index);
            }
            str += "</anchor>";
            return str;
        }

        /// <summary>
        /// Builds the visuals from an identity translate, the highlight scale and then the
        /// translate to (_x, _y), so scaling happens around the anchor point before it is moved
        /// into place. The 8 by 8 red dot at -4,-4 is centred on that point, and the name sits 20
        /// above it. Z-index 100 lifts the anchor over siblings with a lower index, and a hidden
        /// anchor keeps its layout space but is not drawn.
        /// </summary>
        public void Render(bool visible)
        {
            TransformGroup rform  = new TransformGroup();
            rform.Children.Add(new TranslateTransform(0, 0));
            rform.Children.Add(_sform = new ScaleTransform(1.0, 1.0));
            rform.Children.Add(_tform = new TranslateTransform(_x, _y));          
            RenderTransform = rform;
            _ellipse = new System.Windows.Shapes.Ellipse();
            _ellipse.SetValue(Canvas.LeftProperty, -4.0);
            _ellipse.SetValue(Canvas.TopProperty, -4.0);
            _ellipse.Width = 8;
            _ellipse.Height = 8;
            _ellipse.Fill = Brushes.Red;
            Children.Add(_ellipse);
            TextBlock text = new TextBlock();
            text.Text = _name;
            text.Foreground = Brushes.Red;
            text.SetValue(Canvas.TopProperty, -20.0);
            text.SetValue(Canvas.LeftProperty, -5.0); 
            Children.Add(text);
            if (!visible)
                Visibility = Visibility.Hidden;
            Panel.SetZIndex(this, 100);
        }

        /// <summary>
        /// Stops and removes each axis storyboard and clears that axis's parameter, so Run and
        /// UpdateAnimation no longer match it and Save writes it without one. Conversions and bound
        /// axes are left as they are.
        /// </summary>
        public void ResetAnimation()
        {
            if (_xstoryboard != null)
            {
                _xstoryboard.Pause(_parent);
                _xstoryboard.Remove(_parent);
                _xstoryboard = null;
                _xparam = "";
            }
            if (_ystoryboard != null)
            {
                _ystoryboard.Pause(_parent);
                _ystoryboard.Remove(_parent);
                _ystoryboard = null;
                _yparam = "";
            }
        }

        /// <summary>
        /// Ties an axis to a parameter, and a single name is looked up under the parent's
        /// AttribNode. A node whose type attribute is DoubleAnimation gets a storyboard, while any
        /// other node, a missing node or a comma list gets an XPath binding; for example, w,h skips
        /// the lookup and becomes a multi-binding. Names other than xparam and yparam change
        /// nothing.
        /// </summary>
        public void SetValue(string param, string value, string conversion)
        {
            XmlNode node = null;
            if (!value.Contains(","))
                node = _parent.AttribNode.SelectSingleNode(value);           
            if (param == "xparam")
            {
                _xparam = value;
                _xconv = conversion;
                if ((node != null) && (node.Attributes["type"].Value == "DoubleAnimation"))               
                    SetupAnimation("x", node, conversion, true);                              
                else
                    SetBinding(AnchorXProperty, value, conversion);
            }
            else if (param == "yparam")
            {
                _yparam = value;
                _yconv = conversion;
                if ((node != null) && (node.Attributes["type"].Value == "DoubleAnimation"))
                    SetupAnimation("y", node, conversion, true);
                else
                    SetBinding(AnchorYProperty, value, conversion);
            }
        }

        /// <summary>
        /// Drops the bindings of axes that have a parameter; storyboards are not touched here, and
        /// ResetAnimation removes those.
        /// </summary>
        public void ClearBinding()
        {           
            if (!string.IsNullOrEmpty(_xparam))
                BindingOperations.ClearBinding(this, AnchorXProperty);
            if (!string.IsNullOrEmpty(_yparam))            
                BindingOperations.ClearBinding(this, AnchorYProperty);            
        }

        /// <summary>
        /// Rebuilds the animation of each axis whose parameter is named like node, keeping the
        /// registered target name by passing initial as false. A storyboard that was running
        /// (GetIsPaused false) is paused around the rebuild and resumed after it, and a paused one
        /// stays paused.
        /// </summary>
        public void UpdateAnimation(XmlNode node)
        {
            if ((_xstoryboard != null) && _xparam == node.Name)
            {
                Boolean isPaused = !(_xstoryboard.GetIsPaused(_parent));
                if (isPaused)
                    _xstoryboard.Pause(_parent);
                _xstoryboard.Children.Clear();
                SetupAnimation("x", node, _xconv, false);
                if (isPaused)
                    _xstoryboard.Resume(_parent);
            }
            if ((_ystoryboard != null) && _yparam == node.Name)
            {
                Boolean isPaused = !(_ystoryboard.GetIsPaused(_parent));
                if (isPaused)
                    _ystoryboard.Pause(_parent);
                _ystoryboard.Children.Clear();
                SetupAnimation("y", node, _yconv, false);
                if (isPaused)
                    _ystoryboard.Resume(_parent);
            }
        }

        /// <summary>
        /// Creates the axis storyboard when missing and hands it to SetAnimation with the target
        /// name, for example A1anchorx for anchor A1 on the x axis. On the first setup, any earlier
        /// registration of that name in the parent's name scope is removed, since RegisterName
        /// would reject it, and the name is registered for this anchor.
        /// </summary>
        private void SetupAnimation(string side, XmlNode node, string conversion, bool initial)
        {            
            string animname = _name + "anchor" + side;
            DependencyProperty property = (side == "x") ? AnchorXProperty : AnchorYProperty;
            Storyboard storyboard;
            if (side == "x")
            {
                if (_xstoryboard == null)
                    _xstoryboard = new Storyboard();
                storyboard = _xstoryboard;
            }
            else
            {
                if (_ystoryboard == null)
                    _ystoryboard = new Storyboard();
                storyboard = _ystoryboard;
            }
            if (initial)
            {
                if (_parent.FindName(animname) != null)
                    _parent.UnregisterName(animname);
                _parent.RegisterName(animname, this);       
            }
            SetAnimation(_parent, animname, storyboard, property, node, conversion);
        }

        /// <summary>
        /// Binds by XPath below /Attributes with no Source, so the anchor's DataContext has to
        /// supply the XML. A comma list like w,h becomes one-way bindings to /Attributes/w and
        /// /Attributes/h, combined by MCalc with the conversion. A single name gets Calc only when
        /// a conversion is given.
        /// </summary>
        private void SetBinding(DependencyProperty property, string value, string conversion)
        {
            if (value.Contains(","))
            {
                string[] values = value.Split(',');
                MultiBinding binding = new MultiBinding();
                for (int i = 0; i < values.Length; i++)
                {
                    Binding nbinding = new Binding();
                    nbinding.XPath = "/Attributes/" + values[i];
                    nbinding.Mode = BindingMode.OneWay;
                    binding.Bindings.Add(nbinding);
                }
                binding.Converter = new MCalc();
                binding.ConverterParameter = conversion;
                BindingOperations.SetBinding(this, property, binding);
            }
            else
            {
                Binding binding = new Binding();
                binding.XPath = "/Attributes/" + value;
                if (!string.IsNullOrEmpty(conversion))
                {
                    binding.Converter = new Calc();
                    binding.ConverterParameter = conversion;
                }
                BindingOperations.SetBinding(this, property, binding);
            }
        }

        /// <summary>
        /// Reports the committed position, not the live drag position.
        /// </summary>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _x;
            y = _y;
        }

        /// <summary>
        /// Moves only the committed coordinates; the transform, handles and bindings are not
        /// updated here.
        /// </summary>
        public void Shift(double dx, double dy)
        {
            _x += dx;
            _y += dy;
        }

        /// <summary>
        /// Adds the step to the live position and moves the dot there, while _x and _y keep their
        /// value until EndMove. For example, a live x of 30 with dx 5 puts the translate at 35.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            _x0 += dx;
            _y0 += dy;
            _tform.X = _x0;
            _tform.Y = _y0;
            base.Move(dx, dy);            
        }

        /// <summary>
        /// Sets one axis to value in both the committed and the live position, moves the dot and
        /// tells each handle and port the new coordinate, refreshing each handle's owner. With
        /// manually true, a parameter on that axis gets the value written back; the change
        /// callbacks pass false.
        /// </summary>
        public void SetHandles(bool yvalue, double value, bool manually)
        {           
            if (yvalue == true)
            {
                _y0 = _y = value;
                _tform.Y = _y;
            }
            else
            {
                _x0 = _x = value;
                _tform.X = _x;
            }
            // An owner with several handles on this anchor is refreshed once per handle.
            foreach (Handle handle in _handles)
            {
                handle.SetPosition(yvalue, value);
                handle.Owner.RefreshHandles();
            }
            foreach (Port port in _ports)
            {
                port.SetPosition(yvalue, value);  
            }   
            if (manually)
            {
                if ((yvalue == true) && (!string.IsNullOrEmpty(_yparam)))
                    ReverseSet(_yparam, _yconv, value);
                else if ((yvalue == false) && (!string.IsNullOrEmpty(_xparam)))
                    ReverseSet(_xparam, _xconv, value);
            }                    
        }

        /// <summary>
        /// Writes a coordinate back into its parameter node, inverting the conversion with Calc
        /// when one is given. An int parameter takes the value truncated toward zero (12.7 gives
        /// 12, -3.5 gives -3), and other types get invariant text. A parameter without a node is
        /// left alone; a binding that follows the node comes back through the change callback with
        /// manually false, so the write-back ends there.
        /// </summary>
        private void ReverseSet(string param, string conv, double value)
        {
            if (conv != null && (conv.Contains("$") || conv.Contains("@")))
                return;         // no reverse of a $ or @ conversion
            Calc converter = new Calc();
            double d = value;
            if (!string.IsNullOrEmpty(conv))        // as the binding: a converter only with a conversion
                d = (double)converter.ConvertBack(value.ToString(CultureInfo.InvariantCulture.NumberFormat), null, conv, null); 
            XmlNode node = _parent.AttribNode.SelectSingleNode(param);
            if (node != null)
            {
                if (node.Attributes["type"].Value == "int")
                {
                    int i = (int)d;
                    node.InnerText = i.ToString();
                }
                else
                    node.InnerText = d.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }       
        }

        /// <summary>
        /// Passes x and y on unchanged to every handle's Move and every port's Drag; the anchor
        /// itself moves through Move.
        /// </summary>
        public void Drag(double x, double y)
        {
            foreach (Handle handle in _handles)
                handle.Move(x, y);
            foreach (Port port in _ports)
                port.Drag(x, y);           
        }

        /// <summary>
        /// Ends a drag. The live position becomes the committed one before the tagged objects end
        /// their move, so the write-back below passes the new coordinate; the parent then
        /// recomputes its size.
        /// </summary>
        public void EndMove()
        {
            _indrag = false;
            _x = _x0;
            _y = _y0;           
            foreach (Handle handle in _handles)
                handle.EndMove();
            foreach (Port port in _ports)
                port.EndMove();
            // a side bound to a parameter writes its new place back into it
            if (BindingOperations.GetBinding(this, AnchorXProperty) != null)
                SetHandles(false, _x, true);
            if (BindingOperations.GetBinding(this, AnchorYProperty) != null)
                SetHandles(true, _y, true);
            _parent.RecalcSize();         
        }

        /// <summary>
        /// Untags every handle and port but keeps them in _untagged for RestoreTags. Handles are
        /// walked from the end and ports over a copy, so the loops stay valid if untagging removes
        /// entries from these lists.
        /// </summary>
        public void Delete()
        {
            // Disconnect the handles from the anchor           
            _untagged = new List<BaseObj>(_handles);
            _untagged.AddRange(_ports);
            for (int i = _handles.Count - 1; i >= 0; i--)
                _handles[i].Owner.TagAnchor(_handles[i].ID, null);     // the owner's tag mark goes too

            // Disconnect from the port
            foreach (Port port in _ports.ToArray())
                port.UntagAnchor(this);
        }

        //
        // Undo of a delete: the handles and ports it untagged are tagged again.
        //
        public void RestoreTags()
        {
            // _untagged exists only after Delete, so this must follow it. Handles are tagged again
            // through their owner and ID, and ports directly.
            foreach (BaseObj obj in _untagged)
            {
                if (obj is Handle)
                    ((Handle)obj).Owner.TagAnchor(((Handle)obj).ID, this);
                else
                    ((Port)obj).TagAnchor("", this);
            }
        }

        /// <summary>
        /// A handle already listed is not added again.
        /// </summary>
        public void TagHandle(Handle handle)
        {
            if (_handles.IndexOf(handle) == -1) 
            {
                _handles.Add(handle);
            }
        }

        /// <summary>
        /// Removes the first match; a handle not in the list changes nothing.
        /// </summary>
        public void UntagHandle(Handle handle)
        {
            _handles.Remove(handle);
        }
        public void TagPort(Port port)
        {
            _ports.Add(port);
        }

        public void UntagPort(Port port)
        {
            _ports.Remove(port);
        }

  

    }
}
