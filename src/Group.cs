/*
 * A WPF canvas element that holds a list of member elements and applies one shared rotate, scale
 * and translate to all of them. It keeps three views of the members in step: the _members list,
 * the visual Children, and the XML data nodes. It also exports them as XAML and SVG. The group's
 * TransformGroup is expected to hold rotate at index 0, scale at 1, a drag-offset translate at 2
 * and the base translate at 3; Move, CalcSize and the handle methods index into it that way. The
 * angle can be fixed, bound to an attribute through an XPath (optionally through the Calc
 * converter), or driven by a Storyboard when that attribute is a DoubleAnimation. CalcSize
 * recomputes the bounds and cached transform values after members change, and it propagates up
 * through Parent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    /// <summary>
    /// Container holding a group of elements
    /// </summary>
    /// 
    public class Group:Element
    {
        /// <summary>
        /// Used only to build the name "group" + id, under which the rotate transform is registered
        /// for storyboard animation.
        /// </summary>
        private int _id;
        // Logical parent of this group
        private Group _parent;
        // Child members of this group
        private List<Element> _members;
        /// <summary>
        /// Bounding box of the members in group-local coordinates (relative to the base point), set
        /// by CalcSize; it stays inverted at +1e10/-1e10 when there are no members.
        /// </summary>
        internal double _minx;
        internal double _miny;
        internal double _maxx;
        internal double _maxy;
        /// <summary>
        /// Base point: the group origin in parent coordinates, mirrored in the translate at
        /// TransformGroup index 3.
        /// </summary>
        internal double _bx;
        internal double _by;
        /// <summary>
        /// Rotation center relative to the base; Resize on the Base handle also parks the pending
        /// new base offset here until EndResize.
        /// </summary>
        internal double _cx;
        internal double _cy;
        /// <summary>
        /// Scale magnitude at the start of a corner drag; Resize multiplies the drag ratio by it.
        /// </summary>
        internal double _scale;
        /// <summary>
        /// Signed copies of the ScaleTransform values; a negative sign records a flip.
        /// </summary>
        internal double _scalex;
        internal double _scaley;
        /// <summary>
        /// Cached rotation angle; GetXml and GenSvg use it instead of reading _rform.
        /// </summary>
        internal double _angle;
        /// <summary>
        /// Set by HandleSelected so that EndResize knows whether to re-base or to commit a scale.
        /// </summary>
        private bool _basemoved;
        /// <summary>
        /// Name of the attribute driving the angle; empty or null means a fixed angle.
        /// </summary>
        private string _anglemap;
        /// <summary>
        /// Converter parameter for Calc, stored with spaces; XAML output turns the spaces into
        /// underscores and the loading constructor turns them back.
        /// </summary>
        private string _angleconversion;
        private Storyboard _storyboard;
        /// <summary>
        /// Drag-offset translate at TransformGroup index 2, used only while the Base handle is
        /// being dragged.
        /// </summary>
        private TranslateTransform _tform;
        internal ScaleTransform _sform;
        internal RotateTransform _rform;
        /// <summary>
        /// Constructor for an empty group
        /// </summary>
        /// <param name="id">ID number for the group</param>
        public Group(int id)
        {
            // Builds an empty group with no transforms of its own yet; CalcSize(true) later adds
            // them around the members.
            _parent = null;
            _id = id;
            _members = new List<Element>();
            _cx = 0;
            _cy = 0;
            // Five anchored flags, one per handle that AddHandles creates (Base and four corners).
            InitializeAnchored(5);
        }
        /// <summary>
        /// Constructor using a loaded canvas definition
        /// </summary>
        /// <param name="cv">Canvas object for the group in the XAML</param>
        /// <param name="ctrl">IconCtrl control containing the group</param>
        /// <param name="id">ID number for the group</param>
        public Group(Canvas cv, IconCtrl ctrl, int id)
        {
            // Builds a group from a loaded XAML canvas, taking over its visibility binding,
            // rotation, scale and base translate into this element's own TransformGroup.
            _parent = null;
            _id = id;
            Control = ctrl;
            Binding binding = BindingOperations.GetBinding(cv, Canvas.VisibilityProperty);
            if (binding != null)
            {
                // The loaded binding's XPath is relative, so it is rebound here under
                // "/Attributes/" while the bare name is kept for XML and XAML output.
                _visibilitymap = binding.XPath;
                if (!String.IsNullOrEmpty(_visibilitymap))
                {
                    Binding b = new Binding();
                    b.XPath = "/Attributes/" + _visibilitymap;
                    this.SetBinding(Canvas.VisibilityProperty, b);
                }
            }
            _members = new List<Element>();
            _cx = 0;
            _cy = 0;
            InitializeAnchored(5);
            // Inserting at 0 and 1 and then appending leaves the entry already in RenderTransform
            // at index 2 and the loaded translate at index 3.
            TransformGroup tform = (TransformGroup)RenderTransform;
            if (cv.RenderTransform is TransformGroup)
            {
                TransformGroup tg = (TransformGroup)cv.RenderTransform;
                TranslateTransform tt2;
                // Loaded transforms come in two orders: rotate-scale-translate, which GenXaml
                // writes, or scale-translate-rotate.
                if (tg.Children[0] is RotateTransform)
                {
                    _rform = (RotateTransform)tg.Children[0];
                    _sform = (ScaleTransform)tg.Children[1];
                    tt2 = (TranslateTransform)tg.Children[2];
                    _bx = tt2.X;
                    _by = tt2.Y;
                    _cx = _rform.CenterX;
                    _cy = _rform.CenterY;
                }
                else
                {
                    _rform = (RotateTransform)tg.Children[2];
                    _sform = (ScaleTransform)tg.Children[0];
                    tt2 = (TranslateTransform)tg.Children[1];
                    _bx = tt2.X;
                    _by = tt2.Y;
                    _cx = _rform.CenterX - _bx;
                    _cy = _rform.CenterY - _by;
                    _rform.CenterX = _cx;       // the same turn once the translate follows the rotate
                    _rform.CenterY = _cy;
                }
                // The rotate and scale objects from the XAML are reused, so any binding on the
                // loaded Angle stays in place until SetAngleMap replaces it.
                _angle = _rform.Angle;
                tform.Children.Insert(0, _rform);
                tform.Children.Insert(1, _sform);
                tform.Children.Add(tt2);
                _tform = (TranslateTransform)tform.Children[2];
                Binding binding2 = BindingOperations.GetBinding(_rform, RotateTransform.AngleProperty);
                if (binding2 != null)
                {
                    _anglemap = binding2.XPath;
                    // Converter parameters are stored in XAML with underscores for spaces (see
                    // GenXaml), so they are restored here; for example "a_b" becomes "a b".
                    if (!String.IsNullOrEmpty((string)binding2.ConverterParameter))
                    {
                        string conv = (string)binding2.ConverterParameter;
                        _angleconversion = conv.Replace('_', ' ');
                    }
                    SetAngleMap(_anglemap);
                }
            }
            else
            {
                // A canvas with a lone RotateTransform keeps its angle and center; any other
                // transform is discarded and replaced by identity rotate and scale with a zero
                // base.
                if (cv.RenderTransform is RotateTransform)
                {
                    _rform = (RotateTransform)cv.RenderTransform;
                    _angle = _rform.Angle;
                    _cx = _rform.CenterX;
                    _cy = _rform.CenterY;
                }
                else
                {
                    _rform = new RotateTransform(0);
                }
                _sform = new ScaleTransform(1, 1);
                _tform = new TranslateTransform(0, 0);
                tform.Children.Insert(0, _rform);
                tform.Children.Insert(1, _sform);
                tform.Children.Add(_tform);
                _tform = (TranslateTransform)tform.Children[2];     // the drag offset
            }
        }
        /// <summary>
        /// Logical parent of this group
        /// </summary>
        public Group Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
        /// <summary>
        /// Child members of this group
        /// </summary>
        public List<Element> Members { get { return _members; } }
        /// <summary>
        /// Highlight the group and all its members
        /// </summary>
        /// <param name="bOn">True to highlight, False to restore</param>
        /// <param name="handle">Handle to highlight</param>
        public override void Highlight(bool bOn, Handle handle)
        {
            // Only the members are highlighted; the group itself draws nothing of its own.
            foreach (Element member in _members)
            {
                member.Highlight(bOn, handle);
            }
        }
        public override void AddHandles()
        {
            // The Base handle sits at the group origin (0,0); the corner handles use the bounds
            // from CalcSize, so CalcSize must have run first.
            AddHandle("Base", 0, 0, _anchored[0], 0);
            AddHandle("SW", _minx, _maxy, _anchored[1], 0);
            AddHandle("SE", _maxx, _maxy, _anchored[2], 0);
            AddHandle("NE", _maxx, _miny, _anchored[3], 0);
            AddHandle("NW", _minx, _miny, _anchored[4], 0);
            foreach (Element member in _members)
            {
                member.AddHandles();
            }
        }
        /// <summary>
        /// Adds at the end of both the member list and the visual children so their orders match;
        /// Insert relies on the same match to use one index for both.
        /// </summary>
        public void Add(Element element)
        {
            _members.Add(element);
            this.Children.Add(element);
        }
        public void Insert(int index, Element element)
        {
            _members.Insert(index, element);
            this.Children.Insert(index, element);
        }
        /// <summary>
        /// Also detaches the member's XML data node from its parent, so the element must have a
        /// DataNode that is still in a document.
        /// </summary>
        public void Remove(Element element)
        {
            XmlNode node = element.DataNode;
            _members.Remove(element);
            Children.Remove(element);
            node.ParentNode.RemoveChild(node);
        }
        /// <summary>
        /// Ungroup the group, returning its members to the canvas
        /// </summary>
        /// <param name="panel">Canvas containing the group</param>
        /// <param name="elements">List of other elements in the canvas</param>
        /// <param name="groupnode">XmlNode for the group being ungrouped</param>
        public void Ungroup(Canvas panel, List<Element> elements, XmlNode groupnode)
        {
            // Dissolves the group in place: each member takes the group's slot, in order, in the
            // XML, the visual panel and the element list.
            XmlNode parentnode = groupnode.ParentNode;
            int index = elements.IndexOf(this);
            elements.RemoveAt(index);
            XmlNode insertpoint = groupnode;
            foreach (Element childelement in _members)
            {
                // Nested groups are handed to this group's own parent, so the group hierarchy
                // skips one level.
                if(childelement is Group)
                    ((Group)childelement).Parent = Parent;
                // Members are stored relative to the base point, so shifting them by (_bx, _by)
                // puts them in panel coordinates; rotation and scale are not applied.
                childelement.Move(_bx, _by);
                XmlNode childnode = childelement.GetXml(parentnode.OwnerDocument);
                // Chaining insertpoint keeps the members' XML nodes in their original order, right
                // after the group node, which is removed at the end.
                parentnode.InsertAfter(childnode, insertpoint);
                insertpoint = childnode;
                // The member must leave this canvas before it can be added to the panel, because a
                // WPF element can have only one visual parent.
                Children.Remove(childelement);
                // The index of the group is looked up again each time, so every member lands just
                // before the group and the members stay in order.
                panel.Children.Insert(panel.Children.IndexOf(this), childelement);    // at the group's place
                elements.Insert(index++, childelement);
                childelement.RefreshHandles();
            }
            panel.Children.Remove(this);
            parentnode.RemoveChild(groupnode);
            _members.Clear();
        }
        public override void Enable(bool enable)
        {
            // Members are dimmed to 30% opacity when disabled, in addition to whatever the base
            // Enable does.
            base.Enable(enable);
            foreach (Element member in _members)
            {
                member.Opacity = enable ? 1 : 0.3;
            }
        }
        public override void ChangeProperty(string property, string value, XmlNode gradientsnode, XmlNamespaceManager nsmgr)
        {
            // Only "AngleMap" is handled; the placeholder "----" clears the mapping, and any other
            // value is taken as an attribute name.
            if (value == null) return;
            if (property == "AngleMap")
            {
                if (value == "----")
                {
                    _anglemap = "";
                }
                else
                {
                    _anglemap = value;
                }
                SetAngleMap(_anglemap);
            }
        }
        /// <summary>
        /// Sets a fixed angle on both the cache and the live rotate transform.
        /// </summary>
        public void SetAngle(double angle)
        {
            _angle = angle;
            _rform.Angle = angle;

        }
        /// <summary>
        /// Re-applies an existing mapping so that the new converter takes effect in the angle
        /// binding.
        /// </summary>
        public void SetAngleConverter(string value)
        {
            _angleconversion = value;
            if (!String.IsNullOrEmpty(_anglemap))
            {
                SetAngleMap(_anglemap);
            }
        }
        /// <summary>
        /// Stops any previous animation, then wires the rotate angle either to a Storyboard (when
        /// the attribute is a DoubleAnimation) or to an XPath binding, or clears it when varname is
        /// empty.
        /// </summary>
        private void SetAngleMap(string varname)
        {
            if (_storyboard != null)
            {
                _storyboard.Pause(Control);
                _storyboard.Remove(Control);
                _storyboard = null;
            }
            string converter = "";
            if (!String.IsNullOrEmpty(varname))
            {
                // A value in the form "A,B" splits into map "A" and conversion "B" and overwrites
                // both stored fields.
                int index = varname.IndexOf(',');
                if (index >= 0)
                {
                    converter = varname.Substring(index + 1);
                    varname = varname.Substring(0, index);
                    _anglemap = varname;
                    _angleconversion = converter;
                }
                XmlNode param = Control.AttribNode.SelectSingleNode(varname);
                if (param != null && param.Attributes["type"].Value == "DoubleAnimation")
                {
                    // The rotate transform is registered by name so that SetAnimation can target
                    // it; an earlier registration under the same name is dropped first.
                    string name = "group" + _id.ToString();
                    if (_storyboard == null)
                        _storyboard = new Storyboard();
                    if (Control.FindName(name) != null)
                        Control.UnregisterName(name);
                    Control.RegisterName(name, _rform);
                    SetAnimation(Control, name, _storyboard, RotateTransform.AngleProperty, param, null);
                    return;
                }
            }
            if (String.IsNullOrEmpty(_anglemap))
            {
                // No mapping: any angle binding is cleared, leaving a local Angle value.
                if (BindingOperations.GetBinding(_rform, RotateTransform.AngleProperty) != null)
                {
                    BindingOperations.ClearBinding(_rform, RotateTransform.AngleProperty);
                }
                return;
            }
            // A fresh rotate transform with the same center replaces the old one at index 0; its
            // Angle starts at 0 until the binding supplies a value.
            _rform = new RotateTransform(0, _rform.CenterX, _rform.CenterY);
            Binding binding = new Binding();
            binding.XPath = "/Attributes/" + varname;
            if (!string.IsNullOrEmpty(_angleconversion))
            {
                binding.Converter = new Calc();
                binding.ConverterParameter = _angleconversion;
            }
            BindingOperations.SetBinding(_rform, RotateTransform.AngleProperty, binding);
            ((TransformGroup)RenderTransform).Children[0] = _rform;
            // Recomputes bounds and cached values (including _angle) under the new rotation and
            // refreshes the ancestors.
            CalcSize(false);
        }
        /// <summary>
        /// Resumes or pauses this group's angle storyboard when its mapped attribute is the named
        /// animation, then recurses into nested groups.
        /// </summary>
        public void Run(bool run, string anim)
        {
            if (_anglemap == anim)
            {
                if (run)
                {
                    _storyboard.Resume(Control);
                }
                else
                {
                    _storyboard.Pause(Control);
                }
            }
            foreach (Element element in _members)
            {
                if (element is Group)
                {
                    ((Group)element).Run(run, anim);
                }
            }
        }
        /// <summary>
        /// Rebuilds the angle animation from an edited attribute node when this group is mapped to
        /// it, then recurses into nested groups.
        /// </summary>
        public void UpdateAnimation(XmlNode node)
        {
            if (_storyboard != null && _anglemap == node.Name)
            {
                // Records whether the storyboard was running, so that it is resumed only in that
                // case after the children are rebuilt.
                bool paused = false;
                //Stop storyboard, remove all animations, and recall SetAnimation
                if (!_storyboard.GetIsPaused(Control))
                {
                    _storyboard.Pause(Control);
                    paused = true;
                }
                _storyboard.Children.Clear();
                string name = "group" + _id.ToString();
                SetAnimation(Control, name, _storyboard, RotateTransform.AngleProperty, node, null);
                if(paused)
                    _storyboard.Resume(Control);
            }
            foreach(Element element in _members)
            {
                if(element is Group)
                {
                    ((Group)element).UpdateAnimation(node);
                }
            }
        }
        /// <summary>
        /// Negates one scale axis; the sign in _scalex or _scaley is what Resize keeps when it
        /// rescales.
        /// </summary>
        public void Flip(bool flipy)
        {
            if (flipy)
            {
                _sform.ScaleY = - _sform.ScaleY;
                _scaley = -_scaley;
            }
            else
            {
                _sform.ScaleX = -_sform.ScaleX;
                _scalex = -_scalex;
            }
            if (_handles.Count > 0)
                RefreshHandles();
        }
        /// <summary>
        /// Turns by 90 degrees and wraps into the range 0 to 360; for example, 0 turned left gives
        /// -90 plus 360, which is 270, and 300 turned right gives 390 minus 360, which is 30.
        /// </summary>
        public void Rotate(bool left)
        {
            double angle = _rform.Angle;
            if (left)
            {
                angle -= 90;
                if (angle < 0) angle += 360;
            }
            else
            {
                angle += 90;
                if (angle >= 360) angle -= 360;
            }
            _rform.Angle = angle;
            _angle = angle;
            if (_handles.Count > 0)
                RefreshHandles();
        }
        /// <summary>
        /// Internal member on receipt of Undo/Redo command
        /// </summary>
        /// <param name="node">The XmlNode that holds the matching element data</param>
        public override void XmlNode(XmlNode node)
        {
            // Reattaches data nodes after undo or redo: XML children other than
            // Canvas.RenderTransform are matched to members by position, and extra XML children
            // beyond the member count are skipped.
            _xmlnode = node;
            int i = 0;
            foreach (XmlNode childnode in node.ChildNodes)
            {
                if (childnode.Name != "Canvas.RenderTransform")
                {
                    if (i < _members.Count)
                        _members[i].XmlNode(childnode);
                    i++;
                }
            }
        }
        /// <summary>
        /// Create new XmlNode corresponding to element
        /// </summary>
        /// <param name="doc">XmlDocument to hold node</param>
        /// <returns>XmlNode corresponding to element</returns>
        public override XmlNode GetXml(XmlDocument doc)
        {
            // Builds the group's XML node; the attributes are indexes into lists that MatchItem
            // resolves, and 0 means no mapping.
            XmlElement node = doc.CreateElement("Group");
            AddAttribute(node, "IsSelected", "false");
            AddAttribute(node, "IsChecked", "false");
            int index = 0;
            if (!String.IsNullOrEmpty(_visibilitymap))
            {
                index = MatchItem(doc, "Visibility", _visibilitymap);
            }
            AddAttribute(node, "visibility", index.ToString());
            // A fixed nonzero angle is written as "angle"; otherwise "anglemapindex" is written,
            // which is 0 when there is neither a map nor an angle.
            if (String.IsNullOrEmpty(_anglemap) && _angle != 0)
            {
                AddAttribute(node, "angle", _angle.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            else
            {
                index = 0;
                if (!String.IsNullOrEmpty(_anglemap))
                {
                    index = MatchItem(doc, "Parameter", _anglemap);
                }
                AddAttribute(node, "anglemapindex", index.ToString());
            }
            if (!String.IsNullOrEmpty(_angleconversion))
            {
                AddAttribute(node, "angleconverter", _angleconversion);
            }
            foreach (Element member in _members)
            {
                XmlNode childnode = member.GetXml(doc);
                node.AppendChild(childnode);
            }
            // The new node becomes this group's data node, so later Remove or ButtonCommand calls
            // act on it.
            _datanode = node;
            return node;
        }
        /// <summary>
        /// Generate XAML string for group and its members
        /// </summary>
        /// <param name="bCurrent">If true, use this.Current property for group visibility else use this.Visibility property</param>
        /// <param name="ResolveAnchor">If true, attach anchored properties directly</param>
        /// <returns>XAML string</returns>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            // In "current" mode, a group whose visibility is mapped and that is currently not
            // visible is left out entirely.
            if(bCurrent && !String.IsNullOrEmpty(_visibilitymap) && Visibility != Visibility.Visible)
            {
                return "";
            }
            string ybase = _by.ToString(CultureInfo.InvariantCulture.NumberFormat);
            if (ResolveAnchor)
            {
                foreach (Handle handle in _handles)
                {
                    if (handle.Anchor != null)
                    {
                        Anchor anchor = handle.Anchor;
                        // Only a Base handle anchored in direction 1 changes the output; it
                        // replaces the fixed Y of the base translate with a binding, and the last
                        // matching handle wins.
                        if (handle.ID == "Base" && anchor.Direction == 1)
                        {
                            string param = anchor.GetParam("yparam");
                            string conv = anchor.GetParam("yconv").Replace(' ', '_');
                            if (!string.IsNullOrEmpty(conv))
                            {
                                double x, y;
                                handle.GetOffset(out x, out y);
                                // A handle offset is folded into the converter expression; for
                                // example, a conversion C with offset 5 becomes "(C)+5".
                                if (y != 0)
                                {
                                    conv = "(" + conv + ")+" + y.ToString(CultureInfo.InvariantCulture.NumberFormat);
                                }
                                ybase = "{Binding XPath=" + param + ",Converter={StaticResource Calc},ConverterParameter=" + conv + "}";
                            }
                            else
                            {
                                ybase = "{Binding XPath=" + param + "}";
                            }
                        }
                    }
                }
            }
            string xaml;
            if (!String.IsNullOrEmpty(_visibilitymap))
            {
                xaml = "<Canvas Visibility=\"{Binding XPath=" + _visibilitymap + "}\">";
            }
            else
            {
                xaml = "<Canvas>";
            }
            xaml += "<Canvas.RenderTransform>";
            xaml += "<TransformGroup>";
            xaml += "<RotateTransform Angle=\"";
            if (!string.IsNullOrEmpty(_anglemap))
            {
                // Current mode writes the angle value as evaluated now; otherwise a binding is
                // written, with Calc when a conversion is set.
                if (bCurrent)
                {
                    string anglevalue = Control.GetAttribValue(_anglemap, _angleconversion);
                    xaml += anglevalue;
                }
                else
                {
                    if (!string.IsNullOrEmpty(_angleconversion))
                    {
                        string conv = _angleconversion.Replace(' ', '_');
                        xaml += "{Binding XPath=" + _anglemap + ",Converter={StaticResource Calc},ConverterParameter=" + conv + "}";
                    }
                    else
                    {
                        xaml += "{Binding XPath=" + _anglemap + "}";
                    }
                }
            }
            else
            {
                xaml += _angle.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            xaml += "\" ";
            // The center is written only when it is nonzero; rotate, scale, translate is the order
            // the loading constructor reads with the center unchanged.
            if (_cx != 0 || _cy != 0)
            {
                xaml += "CenterX=\"" + _cx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" CenterY=\"" + _cy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"";
            }
            xaml += "/>";
            xaml += "<ScaleTransform ScaleX=\"" + _sform.ScaleX.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + _sform.ScaleY.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" />";
            xaml += "<TranslateTransform X=\"" + _bx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y=\"" + ybase + "\" />";
            xaml += "</TransformGroup>";
            xaml += "</Canvas.RenderTransform>";
            foreach (Element member in _members)
            {
                xaml += member.GenXaml(bCurrent, ResolveAnchor);
            }
            xaml += "</Canvas>";
            return xaml;
        }
        public override string GenSvg()
        {
            string svg = "";
            string transform = "";
            // SVG applies the rightmost transform first, so "translate scale rotate" gives the
            // same rotate-then-scale-then-translate as the XAML TransformGroup.
            transform += "translate(" + _bx.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + _by.ToString(CultureInfo.InvariantCulture.NumberFormat) + ") ";
            transform += "scale(" + _sform.ScaleX.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _sform.ScaleY.ToString(CultureInfo.InvariantCulture.NumberFormat) + ") ";
            // Uses the cached _angle, so a mapped angle is exported as its last stored value, and
            // a zero angle adds no rotate.
            if (_angle != 0)
            {
                transform += "rotate(" + _angle.ToString(CultureInfo.InvariantCulture.NumberFormat);
                if (_cx != 0 || _cy != 0)
                {
                    transform += " " + _cx.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + _cy.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
                transform += ")";
            }
            // The outer g carries only the visibility metadata; the transform sits on an inner g
            // around the members.
            svg += "<g>";
            if (!string.IsNullOrEmpty(_visibilitymap))
            {
                svg += "<metadata>";
                svg += "<visibility context=\"" + _visibilitymap + "\"/>";
                svg += "</metadata>";
            }
            svg += "<g transform=\"" + transform + "\">";
            foreach (Element member in _members)
            {
                svg += member.GenSvg();
            }
            svg += "</g>";
            svg += "</g>";
            return svg;
        }
        /// <summary>
        /// Get group member given id
        /// </summary>
        /// <param name="ids">A string of "." separated integers serving as an member id</param>
        /// <returns>Element in group containing element with given id</returns>
        public Element FindMember(string ids)
        {
            // Walks a dotted path of member indexes; for example, "1.0" returns member 0 of the
            // group at member 1, and it returns null if an inner step is not a group; a
            // non-numeric part or an out-of-range index throws.
            string[] idbits = ids.Split(new char[1] { '.' });
            int id = int.Parse(idbits[0]);
            if (idbits.Length == 1)
            {
                return _members[id];
            }
            Element elem = _members[id];
            if (elem is Group)
            {
                string newids = ids.Substring(idbits[0].Length + 1);
                return ((Group)elem).FindMember(newids);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Inverse of FindMember: searches depth-first and returns the dotted path to elem, or an
        /// empty string if it is not found.
        /// </summary>
        public string GetMemberIndex(Element elem)
        {
            string ids = "";
            int index = 0;
            foreach (Element member in _members)
            {
                if (member == elem)
                {
                    ids = index.ToString();
                    break;
                }
                else if (member is Group)
                {
                    string test = ((Group)member).GetMemberIndex(elem);
                    if (!String.IsNullOrEmpty(test))
                    {
                        ids = index.ToString() + "." + test;
                        break;
                    }
                }
                index++;
            }
            return ids;
        }
        /// <summary>
        /// Get data node of group member given id
        /// </summary>
        /// <param name="id">A string of "." separated integers serving as a member id</param>
        /// <returns>XmlNode of the member with given id</returns>
        public XmlNode GetMemberNode(string id)
        {
            // Same path walk as FindMember, but it returns the data node of the member found.
            string idfirst;
            int pos = id.IndexOf('.');
            if (pos < 0)
            {
                idfirst = id;
            }
            else
            {
                idfirst = id.Substring(0, pos);
            }
            int idx = int.Parse(idfirst);
            Element elem = _members[idx];
            if (pos < 0)
            {
                return elem.DataNode;
            }
            if (!(elem is Group))
            {
                return null;
            }
            id = id.Substring(pos + 1);
            return ((Group)elem).GetMemberNode(id);
        }
        /// <summary>
        /// Get base point of the group relative to its parent
        /// </summary>
        /// <param name="x">Base x value</param>
        /// <param name="y">Base y value</param>
        public override void GetBasePoint(out double x, out double y)
        {
            x = _bx;
            y = _by;
        }
        /// <summary>
        /// Get transformed bounding of element relative to its parent
        /// </summary>
        /// <param name="minx">Minimum x value</param>
        /// <param name="maxx">Maximum x value</param>
        /// <param name="miny">Minimum y value</param>
        /// <param name="maxy">Maximum y value</param>
        public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
        {
            // Only the two stored corners are mapped through the full RenderTransform, including
            // any drag offset; the caller's extents are then widened to include them.
            if (_minx > _maxx) return;      // an emptied group has no extent (CalcSize leaves it at +-1e10)
            Point p1 = new Point(_minx, _miny);
            Point p2 = new Point(_maxx, _maxy);
            Point pp1 = RenderTransform.Transform(p1);
            Point pp2 = RenderTransform.Transform(p2);
            if (pp1.X < minx) minx = pp1.X;
            if (pp2.X < minx) minx = pp2.X;
            if (pp1.X > maxx) maxx = pp1.X;
            if (pp2.X > maxx) maxx = pp2.X;
            if (pp1.Y < miny) miny = pp1.Y;
            if (pp2.Y < miny) miny = pp2.Y;
            if (pp1.Y > maxy) maxy = pp1.Y;
            if (pp2.Y > maxy) maxy = pp2.Y;
        }
        /// <summary>
        /// Move an element by the specified amount
        /// </summary>
        /// <param name="dx">Amount to move in x direction</param>
        /// <param name="dy">Amount to move in y direction</param>
        public override void Move(double dx, double dy)
        {
            // Moves the base point and writes it into the base translate at index 3; member
            // coordinates are not touched.
            _bx += dx;
            _by += dy;
            TranslateTransform tform = (TranslateTransform)((TransformGroup)RenderTransform).Children[3];
            tform.X = _bx;
            tform.Y = _by;
            base.Move(dx,dy);
        }
        public override void Resize(ref string handlename, double x, double y)
        {
            // Dragging Base only records the new offset from the base in the center fields;
            // EndResize applies it.
            if (handlename == "Base")
            {
                _cx = x - _bx;
                _cy = y - _by;
                return;
            }
            Handle handle = FindHandle(handlename);
            Handle h;
            double bx, by, hx, hy;
            h = FindHandle("Base");
            h.GetPosition(out bx, out by);
            handle.GetPosition(out hx, out hy);
            // Scaling is uniform: the larger per-axis ratio of pointer distance to handle distance
            // from Base wins; for example, with base (0,0), handle (10,5) and pointer (20,5) the
            // ratios are 2 and 1, so the scale becomes 2 times _scale, with each axis keeping its
            // flip sign.
            double scaleX = Math.Abs((x - bx) / (hx - bx));
            double scaleY = Math.Abs((y - by) / (hy - by));
            double scaleMax = scaleX > scaleY ? scaleX : scaleY;
            _scalex = _sform.ScaleX = _sform.ScaleX < 0 ? -_scale * scaleMax : _scale * scaleMax;
            _scaley = _sform.ScaleY = _sform.ScaleY < 0 ? -_scale * scaleMax : _scale * scaleMax;
        }
        public override void HandleMove(string handle, double x, double y)
        {
            if (handle == "Base")
            {
                // During a Base drag only the drag-offset translate moves, so the group follows
                // the pointer while _bx and _by stay fixed.
                _tform.X = x - _bx;
                _tform.Y = y - _by;
            }
            else
                Resize(ref handle, x, y);
        }
        public override void HandleMoveEnd(string handle)
        {
            if (handle == "Base")
            {
                // Folds the drag offset into the base point and resets it to zero.
                Move(_tform.X, _tform.Y);
                _tform.X = 0;
                _tform.Y = 0;
            }
            else
                _scale = Math.Abs(_scalex);     // the next corner move scales from this size
        }
        public override void GenGeometry(GeometryGroup gg)
        {
            // Member geometry is collected in a sub-group that takes this group's RenderTransform,
            // so it matches what is shown on screen.
            GeometryGroup gg2 = new GeometryGroup();
            gg2.Transform = RenderTransform;
            foreach (Element element in _members)
            {
                element.GenGeometry(gg2);
            }
            gg.Children.Add(gg2);
        }
        public override void HandleSelected(string id)
        {
            base.HandleSelected(id);
            _basemoved = id == "Base";
        }
        public override void EndResize(string handle)
        {
            // A corner drag ends by making the current scale magnitude the starting scale for the
            // next drag.
            if (!_basemoved)
            {
                _scale = Math.Abs(_scalex);
            }
            else
            {
                // Moves the base point to the dropped Base position without moving the content;
                // for example, with identity rotate and scale, base (10,10) and offset (3,4), the
                // inverse gives (-10,-10) and (-7,-6), so dx=3 and dy=4; the base becomes (13,14)
                // and the members shift by (-3,-4).
                TransformGroup tform = (TransformGroup)RenderTransform;
                Point start = new Point(0, 0);
                Point end = new Point(_cx, _cy);
                Point newstart = tform.Inverse.Transform(start);
                Point newend = tform.Inverse.Transform(end);
                double dx = newend.X - newstart.X;
                double dy = newend.Y - newstart.Y;
                Move(_cx, _cy);
                _cx = 0;
                _cy = 0;
                foreach (Element element in _members)
                {
                    element.Move(-dx, -dy);
                }
                // The bounds are group-local, so they shift with the members.
                _minx -= dx;
                _maxx -= dx;
                _miny -= dy;
                _maxy -= dy;
            }

        }
        /// <summary>
        /// Depth-first search by data node; a member is checked before its own descendants.
        /// </summary>
        public Element FindElement(XmlNode node)
        {
            foreach (Element element in _members)
            {
                if (element.DataNode.Equals(node))
                {
                    return element;
                }
                if (element is Group)
                {
                    Element test = ((Group)element).FindElement(node);
                    if (test != null)
                    {
                        return test;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Builds a dotted id from the top-level element index down to this member; for example,
        /// the third member of top-level element 2 gives "2.2"; an element that is not a member
        /// gives the member count as its last part.
        /// </summary>
        public string ElementID(Element element)
        {
            int ctr = 0;
            string id;
            foreach (Element child in _members)
            {
                if (element == child)
                {
                    break;
                }
                ctr++;
            }
            if (Parent != null)
            {
                id = Parent.ElementID(this);
            }
            else
            {
                id = Control.Elements.IndexOf(this).ToString();
            }
            return id + "." + ctr.ToString();
        }
        public void ButtonCommand(string command, XmlNode node)
        {
            XmlNode parent = node.ParentNode;
            // FindMemberIndex returns the member count when the node does not match, so
            // _members[ctr] then throws.
            int ctr = FindMemberIndex(node);
            Element member = _members[ctr];
            if (command == "Delete")
            {
                // Each command records two history entries, the member first and then the group,
                // and only the second passes true.
                Control.AddToHistory(HistoryCode.Grouping, HistorySubcode.Delete, member, null, false);
                Control.AddToHistory(HistoryCode.Grouping, HistorySubcode.Delete, this, null, true);
                _members.RemoveAt(ctr);
                Children.Remove(member);
                parent.RemoveChild(node);
                CalcSize(false);
            }
            else if (command == "Up")
            {
                if (ctr > 0)
                {
                    Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, member, null, false);
                    Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Raise, this, null, true);
                    _members.RemoveAt(ctr);
                    _members.Insert(ctr - 1, member);
                    XmlNode previous = node.PreviousSibling;
                    parent.RemoveChild(node);
                    // The member's XML is regenerated and placed before its former previous
                    // sibling, which also gives the member a new data node.
                    node = member.GetXml(node.OwnerDocument);
                    parent.InsertBefore(node, previous);
                    // Re-adding the visual children in list order applies the new z-order.
                    RefreshMembers();
                }
            }
            else if (command == "Down")
            {
                if (ctr < _members.Count - 1)
                {
                    Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, member, null, false);
                    Control.AddToHistory(HistoryCode.ZIndex, HistorySubcode.Lower, this, null, true);
                    _members.RemoveAt(ctr);
                    _members.Insert(ctr + 1, member);
                    XmlNode next = node.NextSibling;
                    parent.RemoveChild(node);
                    node = member.GetXml(node.OwnerDocument);
                    parent.InsertAfter(node, next);
                    RefreshMembers();
                }
            }
            return;
        }
        public void CalcSize(bool newgroup)
        {
            // Bounds start as inverted sentinels so that the first member's GetField sets them;
            // with no members they stay inverted.
            _minx = 1e10;
            _miny = 1e10;
            _maxx = -1e10;
            _maxy = -1e10;
            foreach (Element element in _members)
            {
                element.GetField(ref _minx, ref _maxx, ref _miny, ref _maxy);
            }
            TransformGroup tform = (TransformGroup)RenderTransform;
            // For an existing group, the cached angle, scale and base are re-read from the live
            // transforms, with the base taken from the last translate, and the parent is updated
            // so its bounds include this change.
            if (!newgroup)
            {
                _angle = _rform.Angle;
                if (_handles.Count > 0)
                    RefreshHandles();
                _scalex = _sform.ScaleX;
                _scaley = _sform.ScaleY;
                _scale = Math.Abs(_scalex);
                TranslateTransform t = (TranslateTransform)tform.Children[tform.Children.Count-1];
                _bx = t.X;
                _by = t.Y;
                if (Parent != null)
                {
                    Parent.CalcSize(false);
                }
            }
            else
            {
                _scale = 1;
                _scalex = 1;
                _scaley = 1;
                _angle = 0;
                // A new group puts its base at the center of the bounds, and members are shifted
                // to be relative to it; for example, members spanning x 10..30 and y 0..20 give
                // base (20,10) and bounds -10..10 by -10..10.
                _bx = (_minx + _maxx) / 2;
                _by = (_miny + _maxy) / 2;
                _rform = new RotateTransform(0);
                _sform = new ScaleTransform(1, 1);
                _tform = new TranslateTransform(_bx, _by);
                tform.Children.Insert(0, _rform);
                tform.Children.Insert(1, _sform);
                // The base translate goes to the end at index 3, which Move and CalcSize(false)
                // read later.
                tform.Children.Add(_tform);
                _tform = (TranslateTransform)tform.Children[2];     // the drag offset, as in a loaded group
                _minx -= _bx;
                _maxx -= _bx;
                _miny -= _by;
                _maxy -= _by;
                foreach(Element element in _members)
                {
                    element.Move(-_bx, -_by);
                }
                AddHandles();
            }
        }
        /// <summary>
        /// Returns the position of the member whose data node matches, or the member count when
        /// none matches.
        /// </summary>
        private int FindMemberIndex(XmlNode node)
        {
            int ctr = 0;
            foreach (Element member in _members)
            {
                if (member.DataNode.Equals(node))
                {
                    break;
                }
                ctr++;
            }
            return ctr;
        }
        /// <summary>
        /// Removing every member and adding them again in list order makes the visual child order
        /// match _members.
        /// </summary>
        public void RefreshMembers()
        {
            foreach (Element member in _members)
            {
                Children.Remove(member);
            }
            foreach (Element member in _members)
            {
                Children.Add(member);
            }
        }
    }
}
