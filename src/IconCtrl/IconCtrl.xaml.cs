/*
 * A WPF user control that edits one icon held as XML. Load turns the icon node's XAML drawing,
 * ports, anchors and label position into shapes on IconPanel, and builds a separate XmlDocument
 * (WholeList) that mirrors them as the side panel's model tree and its choice lists; Save writes
 * the shapes back into the same icon node. The viewport's three mouse handlers run the drags,
 * resizes, rubber bands and drawing previews, whose starts are set by the pressed element, port or
 * anchor calling DragElement, DragPort, DragAnchor, DragLabelAt or ResizeElement first. Edits made
 * in the tree come in through Edit, which finds the port, anchor or element owning the edited node
 * and dispatches to it. Most changes record a History entry through AddToHistory before they act,
 * and Undo and Redo move entries between two stacks. Load has to run before the other members,
 * since most of them use the layer and lists it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace IconCtrl
{
    //
    // Icon editor control: the canvas with its layer, ports, anchors and label
    // position, the data model shown in the model tree, and the undo history.
    //
    public partial class IconCtrl : UserControl
    {
        /// <summary>
        /// The WPF presentation namespace, inserted into XAML text (the LoadXaml wrapper and
        /// namespace-less gradient definitions) so XamlReader can resolve the shape and brush
        /// types.
        /// </summary>
        private const string WpfNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// The node given to Load; Save edits it in place rather than building a new one.
        /// </summary>
        private XmlNode _icon;
        private Layer _layer;
        /// <summary>
        /// The model tree's own document, rebuilt by each Load; the three list nodes below are
        /// children of its root.
        /// </summary>
        private XmlDocument _wholelist;
        private XmlNode _elementlist;
        private XmlNode _portlist;
        private XmlNode _anchorlist;
        /// <summary>
        /// Ports in load order, then in order of addition; the index passed to each Port at load is
        /// its position here.
        /// </summary>
        private readonly List<Port> _ports = new List<Port>();
        private readonly List<Anchor> _anchors = new List<Anchor>();
        private LabelAt _labelat;
        private XmlNode _attribnode;
        private XmlNode _gradientsnode;
        private XmlNamespaceManager _nsmgr;
        /// <summary>
        /// Keyed by ColorAnimation parameter name (a solid animated brush) or by gradient name (a
        /// gradient with animated stops), which is how CreateGradientBrush tells the two apart.
        /// </summary>
        private readonly Dictionary<string, AnimatedBrush> _animatedbrushes = new Dictionary<string, AnimatedBrush>();
        /// <summary>
        /// Port type key to display name; may be null, and then the type is shown as its key.
        /// </summary>
        private IDictionary<string, string> _porttypes;
        private ParameterEditor _parametereditor;
        /// <summary>
        /// Created by Load after the ports are on the canvas; RecalcSize checks it for null.
        /// </summary>
        private PortLocator _locator;
        /// <summary>
        /// Incremented for each group made, by loading or by GroupSelection; Load does not reset
        /// it, so numbers keep growing across loads.
        /// </summary>
        private int _groupid;
        // drawing extent
        private double _minx, _miny, _maxx, _maxy;
        // undo history
        private readonly List<History> _undo = new List<History>();
        /// <summary>
        /// Entries undone and not yet redone; PushHistory empties it whenever a new action is
        /// recorded.
        /// </summary>
        private readonly List<History> _redo = new List<History>();
        /// <summary>
        /// While non-null (between GroupBegin and GroupEnd), new entries go inside this group
        /// instead of onto _undo.
        /// </summary>
        private History _opengroup;
        // mouse drags
        private Port _dragport;
        /// <summary>
        /// The top-level element under a left press; DragElement must set it before the viewport's
        /// press handler runs, because that handler reads it to select.
        /// </summary>
        private Element _dragelement;
        private Anchor _draganchor;
        private LabelAt _draglabel;
        private Element _resizeelement;
        /// <summary>
        /// The handle name passed to ResizeElement; a name beginning with "i" is trimmed of that
        /// letter after the first move.
        /// </summary>
        private string _resizehandle;
        /// <summary>
        /// Press position in IconPanel coordinates; the move and release handlers measure dx and dy
        /// from it.
        /// </summary>
        private Point _start;
        /// <summary>
        /// The previous mouse position: anchors and the label move by the step since it, and a move
        /// to the same point is ignored.
        /// </summary>
        private Point _last;
        /// <summary>
        /// The dashed selection rectangle of a press on empty canvas; non-null only during that
        /// drag.
        /// </summary>
        private System.Windows.Shapes.Rectangle _band;
        /// <summary>
        /// Selected elements; a tree pick can put a group member here as well as top-level
        /// elements.
        /// </summary>
        private readonly List<Element> _selection = new List<Element>();
        // handle or port being tagged to an anchor
        private Element _queryelement;
        private Port _queryport;
        private string _queryid;
        private Popup _querypopup;
        // drawing tools
        private string _tool = "Select";
        /// <summary>
        /// The dashed preview while drawing; non-null means a drawing is under way.
        /// </summary>
        private System.Windows.Shapes.Polyline _jig;
        /// <summary>
        /// The last pressed port, which Delete acts on besides the selection.
        /// </summary>
        private Port _selectedport;
        private Anchor _selectedanchor;
        /// <summary>
        /// Added to ColorPanel by the constructor; the fill selection is the second one.
        /// </summary>
        private readonly ColorSelection _strokeselection = new ColorSelection();
        private readonly ColorSelection _fillselection = new ColorSelection();

        public IconCtrl()
        {
            InitializeComponent();
            // Marks the second picker as the fill one; both pickers report to the same
            // Color_Selected handler.
            _fillselection.Fill = true;
            _strokeselection.ColorSelected += Color_Selected;
            ColorPanel.Children.Add(_strokeselection);
            _fillselection.ColorSelected += Color_Selected;
            ColorPanel.Children.Add(_fillselection);
            // Disables both pickers until a lone element is selected.
            ColorBoxes(null);
        }

        // Icon flavours and the read-only flowsheet mode, set before loading
        public bool KBase { get; set; }
        public bool HysysIcon { get; set; }
        public bool ABE { get; set; }
        /// <summary>
        /// When true, drags, drawing and the anchor popup are refused, and ports, anchors and the
        /// label are rendered with the flag passed on.
        /// </summary>
        public bool OnPfs { get; set; }

        /// <summary>
        /// Null until the first Load.
        /// </summary>
        public Layer CurLayer
        {
            get { return _layer; }
        }

        /// <summary>
        /// Top-level elements in z-order, back first (RefreshElements inserts them on the canvas in
        /// this order); group members are held inside their Group objects.
        /// </summary>
        public List<Element> Elements
        {
            get { return _layer.Elements; }
        }

        /// <summary>
        /// The model tree's document; each Load replaces it, so a held reference goes stale.
        /// </summary>
        public XmlDocument WholeList
        {
            get { return _wholelist; }
        }

        public XmlNode ElementList
        {
            get { return _elementlist; }
        }

        public XmlNode PortList
        {
            get { return _portlist; }
        }

        public XmlNode AnchorList
        {
            get { return _anchorlist; }
        }

        public List<Port> Ports
        {
            get { return _ports; }
        }

        public List<Anchor> Anchors
        {
            get { return _anchors; }
        }

        public XmlNode AttribNode
        {
            get { return _attribnode; }
        }

        public XmlNode GradientsNode
        {
            get { return _gradientsnode; }
        }

        /// <summary>
        /// Must map the prefix "y" to the icon namespace; every query and created node in this
        /// control uses it.
        /// </summary>
        public XmlNamespaceManager NSMGR
        {
            get { return _nsmgr; }
        }

        public ParameterEditor ParameterEditor
        {
            get { return _parametereditor; }
        }

        //
        // Loads an icon (children in the namespace of prefix y) with its parameters
        // document, ADS map and KBase port type table, and sets its parts going.
        //
        public void Load(XmlNode icon, XmlNamespaceManager nsmgr, XmlDocument parameters, XmlDocument adsmap,
            IDictionary<string, string> porttypes)
        {
            // Stored first, because LoadGradients and AddParameter read _icon and _nsmgr.
            _icon = icon;
            _nsmgr = nsmgr;
            _porttypes = porttypes;
            _attribnode = parameters.DocumentElement;
            // Everything of a previous icon is dropped so a second Load starts empty; _groupid and
            // _opengroup are not reset here.
            IconPanel.Children.Clear();
            IconPanel.DataContext = _attribnode;
            _ports.Clear();
            _anchors.Clear();
            _selection.Clear();
            ColorBoxes(null);
            _selectedport = null;
            _selectedanchor = null;
            _undo.Clear();
            _redo.Clear();
            _labelat = null;
            _animatedbrushes.Clear();
            // Gradients come before the tree, because CreateWholeList adds a Fill choice for each
            // gradient node.
            LoadGradients();
            CreateWholeList();
            // Each parameter's choice items are appended after the fixed ones; comments and other
            // non-element children are skipped.
            foreach (XmlNode param in _attribnode.ChildNodes)
                if (param is XmlElement)
                    AddParameter((XmlElement)param);
            SidePanel.DataContext = _wholelist.DocumentElement;
            // The layer must exist before LoadXaml adds elements to it.
            _layer = new Layer(IconPanel);
            XmlNode xaml = icon.SelectSingleNode("y:Xaml", nsmgr);
            // Without a y:Xaml child the icon has no elements, only ports, anchors and label.
            if (xaml != null)
                LoadXaml(xaml.InnerText);
            // Counts ports in document order and hands each its position, which matches its place
            // in _ports.
            int index = 0;
            foreach (XmlNode node in icon.SelectNodes("y:Port", nsmgr))
            {
                Port port = new Port(node, this, index++, KBase);
                port.Render(OnPfs, true);
                // The port's tree node joins the Ports list in the same order as _ports.
                _portlist.AppendChild(port.GetXml(_wholelist));
                IconPanel.Children.Add(port);
                _ports.Add(port);
            }
            // anchors look up elements and ports; rendered before they bind on the canvas
            foreach (XmlNode node in icon.SelectNodes("y:Anchor", nsmgr))
            {
                // An anchor node without a name attribute makes this line throw a
                // NullReferenceException.
                Anchor anchor = new Anchor(node, this, node.Attributes["name"].Value, nsmgr, 0);
                anchor.Render(!OnPfs);
                _anchorlist.AppendChild(anchor.GetXml(_wholelist));
                IconPanel.Children.Add(anchor);
                _anchors.Add(anchor);
            }
            // Only the first y:LabelAt is read; the control holds at most one label.
            XmlNode label = icon.SelectSingleNode("y:LabelAt", nsmgr);
            if (label != null)
            {
                _labelat = new LabelAt(label, this);
                _labelat.Render(!OnPfs);
                IconPanel.Children.Add(_labelat);
            }
            // Made after the ports are on the canvas, then reset by RecalcSize.
            _locator = new PortLocator(IconPanel);
            RecalcSize();
            ParameterField.Children.Clear();
            ParameterField.RowDefinitions.Clear();
            // Built last, after its grid is emptied, so it lays its rows into a clean field.
            _parametereditor = new ParameterEditor(ParameterField, ModelMap, parameters, adsmap, this);
        }

        //
        // Writes the drawing, ports, anchors, label position, range and fields into the loaded icon node.
        //
        public void Save()
        {
            // New nodes are made in the icon's own document under prefix y.
            XmlDocument doc = _icon.OwnerDocument;
            string ns = _nsmgr.LookupNamespace("y");
            XmlNode xaml = _icon.SelectSingleNode("y:Xaml", _nsmgr);
            if (xaml == null)
                xaml = _icon.AppendChild(doc.CreateElement("y", "Xaml", ns));
            // The live form: bindings kept, anchors left unresolved.
            xaml.InnerText = ExportXaml(false, false);
            foreach (Port port in _ports)
                port.Save(_icon, _nsmgr);
            // Only port nodes marked updated="true" stay, with the mark removed; the loop runs
            // from the end so removals do not shift entries still to visit.
            XmlNodeList portnodes = _icon.SelectNodes("y:Port", _nsmgr);
            for (int i = portnodes.Count - 1; i >= 0; i--)
            {
                XmlElement node = (XmlElement)portnodes[i];
                if (node.GetAttribute("updated") == "true")
                    node.RemoveAttribute("updated");
                else
                    _icon.RemoveChild(node);
            }
            // Every anchor node goes, and the anchors in _anchors are written afresh.
            XmlNodeList anchornodes = _icon.SelectNodes("y:Anchor", _nsmgr);
            for (int i = anchornodes.Count - 1; i >= 0; i--)
                _icon.RemoveChild(anchornodes[i]);
            foreach (Anchor anchor in _anchors)
                anchor.Save(_icon, anchor.DataNode, _nsmgr);
            XmlNode label = _icon.SelectSingleNode("y:LabelAt", _nsmgr);
            // With no label position in the editor, an old y:LabelAt is removed.
            if (_labelat != null)
                _labelat.Save(_icon, _nsmgr);
            else if (label != null)
                _icon.RemoveChild(label);
            // The extent is recomputed so the range written below matches the drawing.
            RecalcSize();
            XmlElement range = (XmlElement)_icon.SelectSingleNode("y:Range", _nsmgr);
            if (range == null)
                range = (XmlElement)_icon.PrependChild(doc.CreateElement("y", "Range", ns));
            range.SetAttribute("MinX", _minx.ToString(CultureInfo.InvariantCulture));
            // Canvas y grows downward; the stored range is y-up, so y bounds are negated and
            // swapped: canvas y from 10 to 40 becomes MinY -40, MaxY -10.
            range.SetAttribute("MinY", (-_maxy).ToString(CultureInfo.InvariantCulture));
            range.SetAttribute("MaxX", _maxx.ToString(CultureInfo.InvariantCulture));
            range.SetAttribute("MaxY", (-_miny).ToString(CultureInfo.InvariantCulture));
            // the range above is y-up, as the KBase flavour reads it
            IconField field = new IconField(true, _icon, _nsmgr);
            field.Load();
            field.CalcFields();
            field.SaveFields(doc, ns);
        }

        //
        // The elements' XAML: live (bindings kept) or current (values of now), anchors resolved when asked.
        //
        public string ExportXaml(bool current, bool resolveanchor)
        {
            // Concatenated in z-order, so the saved XAML reloads in the same stacking.
            string xaml = "";
            foreach (Element element in Elements)
                xaml += element.GenXaml(current, resolveanchor);
            return xaml;
        }

        //
        // The SVG of the elements, ports and anchors, with the gradients their fills name.
        //
        public string ExportSvg()
        {
            // The extent is refreshed first; the viewBox is min x, min y, width, height, e.g. x
            // 10..110 and y 20..70 give "10 20 100 50".
            RecalcSize();
            string svg = string.Format(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{0} {1} {2} {3}\"><defs>",
                _minx, _miny, _maxx - _minx, _maxy - _miny);
            // Seven fixed gradients by id, each running white to black.
            svg += Linear("linearx", "1", "0") + Linear("lineary", "0", "1");
            svg += Radial("radial", "50%", "50%") + Radial("topradial", "50%", "100%") + Radial("bottomradial", "50%", "0%") +
                Radial("leftradial", "100%", "50%") + Radial("rightradial", "0%", "50%") + "</defs>";
            foreach (Element element in Elements)
                svg += element.GenSvg();
            foreach (Port port in _ports)
                svg += port.GenSvg();
            foreach (Anchor anchor in _anchors)
                svg += anchor.GenSvg(anchor.DataNode);
            return svg + "</svg>";
        }

        private static string Linear(string id, string x2, string y2)
        {
            // With SVG's default bounding-box units, linearx runs left to right and lineary top to
            // bottom.
            return "<linearGradient id=\"" + id + "\" x1=\"0\" y1=\"0\" x2=\"" + x2 + "\" y2=\"" + y2 + "\">" + Stops() + "</linearGradient>";
        }

        private static string Radial(string id, string cx, string cy)
        {
            // The focal point is placed on the centre.
            return "<radialGradient id=\"" + id + "\" cx=\"" + cx + "\" cy=\"" + cy + "\" fx=\"" + cx + "\" fy=\"" + cy + "\">" + Stops() + "</radialGradient>";
        }

        private static string Stops()
        {
            return "<stop offset=\"0\" stop-color=\"white\"/><stop offset=\"1\" stop-color=\"black\"/>";
        }

        private XmlNode Param(string name)
        {
            // The first element child with that name, or null; a linear scan of the parameters
            // document.
            foreach (XmlNode node in _attribnode.ChildNodes)
                if (node is XmlElement && node.Name == name)
                    return node;
            return null;
        }

        //
        // The standard gradient fills that ship with the library, then the icon's own.
        //
        private void LoadGradients()
        {
            // The gradient definitions live in a document of their own, apart from the icon.
            XmlDocument doc = new XmlDocument();
            _gradientsnode = doc.AppendChild(doc.CreateElement("y", "Gradients", _nsmgr.LookupNamespace("y")));
            XmlDocument standard = new XmlDocument();
            // Read from the assembly's embedded resource "IconCtrl.Gradients.xml".
            using (var stream = typeof(IconCtrl).Assembly.GetManifestResourceStream("IconCtrl.Gradients.xml"))
                standard.Load(stream);
            foreach (XmlNode node in standard.DocumentElement.SelectNodes("Gradient"))
                SetGradient(node.Attributes["name"].Value, node.InnerText);
            // The icon's own gradients come second; SetGradient replaces a same-named standard
            // one, so the icon's wins.
            foreach (XmlNode node in _icon.SelectNodes("y:Gradient", _nsmgr))
                SetGradient(node.Attributes["name"].Value, node.InnerText);
        }

        private void SetGradient(string name, string xaml)
        {
            // An existing definition of that name is removed first, so each name appears once; the
            // new one goes at the end.
            XmlNode old = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + name + "']", _nsmgr);
            if (old != null)
                _gradientsnode.RemoveChild(old);
            XmlDocument doc = _gradientsnode.OwnerDocument;
            XmlElement gradient = doc.CreateElement("y", "Gradient", _gradientsnode.NamespaceURI);
            gradient.SetAttribute("name", name);
            // Kept as CDATA text; UpdateDerivedGradient reads it back through
            // FirstChild.InnerText.
            gradient.AppendChild(doc.CreateCDataSection(xaml));
            _gradientsnode.AppendChild(gradient);
        }

        //
        // WholeList: the choice lists (the parameters' items come from AddParameter) and the
        // element, port and anchor lists.
        //
        private void CreateWholeList()
        {
            _wholelist = new XmlDocument();
            XmlNode root = _wholelist.AppendChild(_wholelist.CreateElement("IconModel"));
            // Choice lists are repeated sibling elements: the Stroke items read None, Default,
            // then the colour parameters; the Fill items read None, Default, the gradient names,
            // then parameters.
            XmlNode attributes = AddItem(root, "Attributes", null);
            AddItem(attributes, "Stroke", "None");
            AddItem(attributes, "Fill", "None");
            AddItem(attributes, "Stroke", "Default");
            AddItem(attributes, "Fill", "Default");
            foreach (XmlNode gradient in _gradientsnode.ChildNodes)
                AddItem(attributes, "Fill", gradient.Attributes["name"].Value);
            // "----" is the first entry, standing for none; EditElement and EditPort map index 0
            // to it.
            AddItem(root, "Visibility", "----");
            AddItem(root, "Parameter", "----");
            // Empty containers that Load fills with the tree nodes of elements, ports and anchors.
            _elementlist = AddItem(root, "Elements", null);
            _portlist = AddItem(root, "Ports", null);
            _anchorlist = AddItem(root, "Anchors", null);
        }

        //
        // A parameter's part in the control, for Load and ParameterEditor.Add: the animated brush of a
        // ColorAnimation, the definition of a Gradient, and its item in the tree's Stroke and Fill,
        // Visibility or Parameter list (appended, so the indexes the tree holds stand).
        //
        internal void AddParameter(XmlElement param)
        {
            // Types other than those tested below add nothing to the tree.
            string type = param.GetAttribute("type");
            XmlNode root = _wholelist.DocumentElement;
            XmlNode attributes = root.SelectSingleNode("Attributes");
            if (type == "ColorAnimation")
                _animatedbrushes[param.Name] = new AnimatedBrush(param, this);
            if (type == "COLOR" || type == "ColorAnimation")
            {
                // A colour parameter is offered as "@name" in both lists; a stroke chosen this way
                // starts with "@", which LoadChildren checks.
                AddItem(attributes, "Stroke", "@" + param.Name);
                AddItem(attributes, "Fill", "@" + param.Name);
            }
            else if (type == "Gradient")
            {
                // A Gradient parameter gets a definition derived from its base; it is offered as a
                // Fill only when that base existed and the definition was made.
                UpdateDerivedGradient(param);
                if (_gradientsnode.SelectSingleNode("y:Gradient[@name='" + param.Name + "']", _nsmgr) != null)
                    AddItem(attributes, "Fill", param.Name);
            }
            else if (type == "Visibility")
                AddItem(root, "Visibility", param.Name);
            else if (type == "double" || type == "int" || type == "DoubleAnimation")
                AddItem(root, "Parameter", param.Name);
        }

        private XmlNode AddItem(XmlNode parent, string name, string text)
        {
            // With null text the node is left empty, for use as a container.
            XmlNode node = parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            if (text != null)
                node.InnerText = text;
            return node;
        }

        //
        // Reads y:Xaml as XML (for each element's XmlNode) and as WPF shapes.
        //
        private void LoadXaml(string xaml)
        {
            XmlDocument doc = new XmlDocument();
            // Parsed as plain XML first, before the placeholders below are stripped, so each
            // element's node keeps its gradient comment for GetFill; the Canvas wrapper lets the
            // fragment have many roots.
            doc.LoadXml("<Canvas>" + xaml + "</Canvas>");
            // The wrapper declares the XAML namespaces and registers Calc and MCalc under those
            // keys for the fragment's markup.
            string wrap = "<Canvas xmlns=\"" + WpfNs + "\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"" +
                " xmlns:local=\"clr-namespace:IconCtrl;assembly=IconCtrl\">" +
                "<Canvas.Resources><local:Calc x:Key=\"Calc\"/><local:MCalc x:Key=\"MCalc\"/></Canvas.Resources>";
            // the gradient placeholders (<X.Fill><!-- Gradient (name) --></X.Fill>) go: GetFill reads them
            int ith = xaml.IndexOf("<!-- Gradient");
            while (ith >= 0)
            {
                // From the '<' that opens the property element before the comment to the '>'
                // closing the next end tag: "<Rectangle.Fill><!-- Gradient (g1)
                // --></Rectangle.Fill>" is cut out whole.
                int start = xaml.LastIndexOf('<', ith - 1);
                int end = xaml.IndexOf('>', xaml.IndexOf("</", ith)) + 1;
                xaml = xaml.Substring(0, start) + xaml.Substring(end);
                ith = xaml.IndexOf("<!-- Gradient");
            }
            // Only this copy loses the placeholders; the XML copy above keeps them.
            Canvas root = (Canvas)XamlReader.Parse(wrap + xaml + "</Canvas>");
            // Shapes and nodes are paired by position, starting at the top level with no group.
            LoadChildren(root, doc.DocumentElement, null);
        }

        private void LoadChildren(Canvas canvas, XmlNode xml, Group group)
        {
            // Copied out because the canvas is emptied below and its shapes move into the layer or
            // a group.
            List<UIElement> shapes = new List<UIElement>();
            foreach (UIElement shape in canvas.Children)
                shapes.Add(shape);
            List<XmlNode> nodes = new List<XmlNode>();
            // Property elements (names with a dot) are skipped, leaving one node per parsed child,
            // in the same order as the shapes.
            foreach (XmlNode node in xml.ChildNodes)
                if (node is XmlElement && !node.Name.Contains("."))
                    nodes.Add(node);
            // A WPF element can have only one visual parent, so the shapes leave this canvas
            // before going elsewhere.
            canvas.Children.Clear();
            Element last = null;
            for (int i = 0; i < shapes.Count; i++)
            {
                // Arrow heads are Canvases tagged with their end; a group's Canvas has no such
                // tag.
                string tag = shapes[i] is Canvas ? ((Canvas)shapes[i]).Tag as string : null;
                if (tag == "ArrowAtStart" || tag == "ArrowAtEnd")
                {
                    // an arrow head belongs to the line or polyline before it
                    if (last != null && (last.ArrowAttached & (tag == "ArrowAtStart" ? 1 : 2)) != 0)
                        last.SetArrow((Canvas)shapes[i]);
                    else if (last is Line)
                        ((Line)last).AddArrow((Canvas)shapes[i], false);
                    // a top-level owner's tree node, written before its heads came, is written again
                    if (last != null && group == null)
                        _elementlist.ReplaceChild(last.GetXml(_wholelist), _elementlist.LastChild);
                    continue;
                }
                // Shape types Wrap does not know give null, are skipped, and do not become the
                // owner of a following arrow head.
                Element element = Wrap(shapes[i], nodes[i], group);
                if (element == null)
                    continue;
                last = element;
                // A member joins its group and gets no node in the Elements list here.
                if (group != null)
                {
                    group.Add(element);
                    continue;
                }
                // A top-level element goes into the visual layer, the model list and the tree, in
                // that order.
                _layer.Children.Add(element);
                _layer.Elements.Add(element);
                _elementlist.AppendChild(element.GetXml(_wholelist));
                // Walks the element and all its members; a fill naming a known gradient, or a
                // stroke naming an animated brush, is passed back through ChangeProperty with its
                // own value.
                foreach (Element el in AllOf(element))
                {
                    if (el.Fill != null && _gradientsnode.SelectSingleNode("y:Gradient[@name='" + el.Fill + "']", _nsmgr) != null)
                        el.ChangeProperty("Fill", el.Fill, null, null);
                    if (el.Stroke != null && el.Stroke.StartsWith("@") && AnimatedBrush(el.Stroke.Substring(1)) != null)
                        el.ChangeProperty("Stroke", el.Stroke, null, null);
                }
            }
        }

        private Element Wrap(UIElement shape, XmlNode node, Group group)
        {
            Element element = null;
            if (shape is Canvas)
            {
                // The group is given its parent before its own children load, then sized from
                // them.
                Group g = new Group((Canvas)shape, this, ++_groupid);
                g.Parent = group;
                LoadChildren((Canvas)shape, node, g);
                g.CalcSize(false);
                return g;
            }
            if (shape is System.Windows.Shapes.Line)
                element = new Line(shape);
            else if (shape is System.Windows.Shapes.Rectangle)
                element = new Rectangle((System.Windows.Shapes.Rectangle)shape);
            else if (shape is System.Windows.Shapes.Ellipse)
                element = new Ellipse((System.Windows.Shapes.Ellipse)shape);
            else if (shape is System.Windows.Shapes.Polygon)
                element = new Polygon((System.Windows.Shapes.Polygon)shape);
            else if (shape is System.Windows.Shapes.Polyline)
                element = new Polyline((System.Windows.Shapes.Polyline)shape);
            else if (shape is System.Windows.Shapes.Path)
            {
                var path = (System.Windows.Shapes.Path)shape;
                // Path data whose text contains a quadratic segment "Q" becomes a PolyCurve; other
                // paths stay plain Paths.
                if (path.Data.ToString().Contains("Q"))
                    element = new PolyCurve(path);
                else
                    element = new Path(path);
            }
            else if (shape is TextBlock)
                element = new Text((TextBlock)shape);
            if (element == null)
                return null;
            // The control is set before the node is attached to the element.
            element.Control = this;
            element.XmlNode(node);
            return element;
        }

        // An element and, for a group, all its members
        private List<Element> AllOf(Element element)
        {
            // Depth first: the element itself, then each member with its own members.
            List<Element> all = new List<Element>();
            all.Add(element);
            if (element is Group)
                foreach (Element member in ((Group)element).Members)
                    all.AddRange(AllOf(member));
            return all;
        }

        private List<Element> AllElements()
        {
            // Every element on the layer, members included, in the same depth-first order.
            List<Element> all = new List<Element>();
            foreach (Element element in _layer.Elements)
                all.AddRange(AllOf(element));
            return all;
        }

        // The element, top-level or member, whose tree node this is
        private Element ElementOfNode(XmlNode node)
        {
            // Matches by node reference, not by content; null when no element owns the node.
            foreach (Element element in AllElements())
                if (element.DataNode == node)
                    return element;
            return null;
        }

        //
        // Undo history.
        //
        public void AddToHistory(HistoryCode code, HistorySubcode subcode, BaseObj obj, string description, bool append = false)
        {
            // The HistoryGroup inside the open group entry, or null when no group is open.
            HistoryGroup open = _opengroup == null ? null : (HistoryGroup)_opengroup.Item;
            if (code == HistoryCode.Group)
            {
                if (subcode == HistorySubcode.GroupBegin)
                {
                    // GroupBegin starts a new group entry holding the description.
                    _opengroup = new History();
                    _opengroup.Commit(code, subcode, obj, description, this);
                }
                else if (open != null)
                {
                    // GroupEnd closes the group and pushes it only if something went into it; a
                    // GroupEnd with no open group does nothing.
                    History group = _opengroup;
                    _opengroup = null;
                    if (!open.Empty)
                        PushHistory(group);
                }
                return;
            }
            // Appending adds to the last entry (the last one in an open group, else the top of
            // _undo) instead of making one; with no entry there it does nothing.
            if (append)
            {
                History last = null;
                if (open != null)
                    last = open.GetLast;
                else if (_undo.Count > 0)
                    last = _undo[_undo.Count - 1];
                if (last != null)
                    last.Commit(code, subcode, obj, description, this, true);
                return;
            }
            History history = new History();
            // Commit can refuse, and then nothing is recorded.
            if (!history.Commit(code, subcode, obj, description, this))
                return;
            if (open != null)
                open.Add(history);
            else
                PushHistory(history);
        }

        private void PushHistory(History history)
        {
            // A new action makes the undone entries unreachable, so redo is emptied.
            _undo.Add(history);
            _redo.Clear();
        }

        //
        // Undoes the last entry; answers its description, or null when there is none.
        //
        public string Undo()
        {
            return MoveHistory(_undo, _redo, true);
        }

        public string Redo()
        {
            return MoveHistory(_redo, _undo, false);
        }

        private string MoveHistory(List<History> from, List<History> to, bool undo)
        {
            // Null tells the caller there was nothing to move.
            if (from.Count == 0)
                return null;
            // Selections go first, because the entry may remove or replace selected objects.
            ClearSelection();
            _selectedport = null;           // an undone add may have taken it off
            _selectedanchor = null;
            History history = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // Filled by the entry's Undo or Redo; this method does not read it afterwards.
            List<string> modified = new List<string>();
            if (undo)
                history.Undo(this, ref modified);
            else
                history.Redo(this, ref modified);
            // Moved, not copied, so Undo then Redo replays the same entry; the redo stack is not
            // cleared here.
            to.Add(history);
            RecalcSize();
            // The extent is recalculated after any undo or redo, since shapes may have moved or
            // gone.
            return history.Description;
        }

        //
        // Brushes and gradients.
        //
        public AnimatedBrush AnimatedBrush(string name)
        {
            AnimatedBrush brush;
            // Null when no brush is held under that name.
            if (_animatedbrushes.TryGetValue(name, out brush))
                return brush;
            return null;
        }

        //
        // Parses a gradient definition; stops naming a ColorAnimation parameter make it animated.
        //
        public Brush CreateGradientBrush(string name, XmlNode brush)
        {
            AnimatedBrush existing = AnimatedBrush(name);
            // A held gradient brush is reused; a solid animated brush under this name (a
            // ColorAnimation parameter) does not count and a gradient is built.
            if (existing != null && !(existing.Brush is SolidColorBrush))
                return existing.Brush;
            // Stop colours are replaced in a clone, leaving the stored definition as written.
            XmlNode copy = brush.Clone();
            // Matching on local name finds the stops whatever namespace the definition uses.
            XmlNodeList stopnodes = copy.SelectNodes(".//*[local-name()='GradientStop']");
            AnimatedBrush[] stops = new AnimatedBrush[stopnodes.Count];
            bool animated = false;
            for (int i = 0; i < stopnodes.Count; i++)
            {
                XmlAttribute color = stopnodes[i].Attributes["Color"];
                if (color == null)
                    continue;
                // The leading "@" is dropped, so both "@p" and "p" are looked up as a parameter
                // named p.
                string pname = color.Value.TrimStart('@');
                AnimatedBrush ab = AnimatedBrush(pname);
                XmlNode param = Param(pname);
                // A stop driven by a ColorAnimation parameter is remembered by stop index and
                // parsed as Black for now; the animated brush colours it later.
                if (ab != null && ab.Brush is SolidColorBrush)
                {
                    stops[i] = ab;
                    animated = true;
                    color.Value = "Black";
                }
                else if (param != null)
                    color.Value = param.InnerText;
            }
            string xaml = copy.OuterXml;
            if (copy.NamespaceURI == "")
                xaml = xaml.Insert(copy.Name.Length + 1, " xmlns=\"" + WpfNs + "\"");
            GradientBrush gb = (GradientBrush)XamlReader.Parse(xaml);
            if (animated)
                _animatedbrushes[name] = new AnimatedBrush(name, gb, stops, this);
            return gb;
        }

        public void UpdateAnimatedGradient(AnimatedBrush brush, bool run)
        {
            // Iterates over a snapshot of the values, so entries added or removed during the calls
            // do not disturb the loop.
            foreach (AnimatedBrush ab in new List<AnimatedBrush>(_animatedbrushes.Values))
                ab.UpdateFromChild(brush, run);
        }

        //
        // A Gradient parameter (base, color1, color2) changed: rebuild its definition and refill.
        //
        public void UpdateDerivedGradient(XmlNode param)
        {
            // The base gradient is named by the parameter's base attribute; without it nothing is
            // made, and AddParameter then offers no Fill item.
            XmlNode basenode = _gradientsnode.SelectSingleNode("y:Gradient[@name='" + param.Attributes["base"].Value + "']", _nsmgr);
            if (basenode == null)
                return;
            XmlDocument doc = new XmlDocument();
            // The stored CDATA text of the base definition.
            doc.LoadXml(basenode.FirstChild.InnerText);
            XmlNodeList stops = doc.SelectNodes("//*[local-name()='GradientStop']");
            // Only the first and last stops change; middle stops keep the base colours, and with a
            // single stop color2 overwrites color1.
            stops[0].Attributes["Color"].Value = param.Attributes["color1"].Value;
            stops[stops.Count - 1].Attributes["Color"].Value = param.Attributes["color2"].Value;
            // Stored under the parameter's name, replacing an older definition.
            SetGradient(param.Name, doc.DocumentElement.OuterXml);
            // A cached brush of this name is dropped so the next CreateGradientBrush builds it
            // from the new definition.
            _animatedbrushes.Remove(param.Name);
            // During the first Load the layer does not exist yet when parameters are added, so
            // there is nothing to refill.
            if (_layer != null)
                foreach (Element element in AllElements())
                    element.UpdateGradientBrush(param.Name, _gradientsnode, _nsmgr);
        }

        //
        // Double animations reach the groups' angle maps and the anchors' parameters.
        //
        public void ToggleAnimation(bool run, string name)
        {
            // Only top-level groups are called; their members are left to them.
            foreach (Element element in Elements)
                if (element is Group)
                    ((Group)element).Run(run, name);
            foreach (Anchor anchor in _anchors)
                anchor.Run(run, name);
        }

        public void UpdateAnimation(XmlNode node)
        {
            foreach (Element element in Elements)
                if (element is Group)
                    ((Group)element).UpdateAnimation(node);
            foreach (Anchor anchor in _anchors)
                anchor.UpdateAnimation(node);
        }

        public void AddLocalColor(string color)
        {
            XmlNode attributes = _wholelist.DocumentElement.SelectSingleNode("Attributes");
            // The same colour joins both lists, each without duplicates.
            AddChoice(attributes, "Stroke", color);
            AddChoice(attributes, "Fill", color);
        }

        // An item of a choice list, unless the list has it
        private void AddChoice(XmlNode attributes, string list, string text)
        {
            // Compares item text exactly, so "#FF000000" and "Black" count as different entries.
            foreach (XmlNode item in attributes.SelectNodes(list))
                if (item.InnerText == text)
                    return;
            AddItem(attributes, list, text);
        }

        //
        // The text between 'from' and the next 'to'.
        //
        public string ExtractSubstring(string s, char from, char to)
        {
            // For s "Gradient (g1)", from '(' and to ')' this gives "g1"; when 'from' is absent
            // the search starts at the beginning.
            int start = s.IndexOf(from) + 1;
            int end = s.IndexOf(to, start);
            return s.Substring(start, end - start);
        }

        public string GetAttribValue(string name, string conversion)
        {
            XmlNode param = Param(name);
            // An unknown parameter reads as "0".
            string value = param == null ? "0" : param.InnerText;
            // an animation parameter's current value is its 'from' value
            if (param != null && param.Attributes["type"].Value.EndsWith("Animation"))
                value = param.Attributes["from"].Value;
            if (!string.IsNullOrEmpty(conversion))
                value = (string)new Calc().Convert(value, null, conversion, null);
            return value;
        }

        //
        // Element id: the top-level index (plus offset), then member indexes inside groups.
        //
        public Element FindElement(string id, int offset)
        {
            // An id such as "3.1" means top-level element 3 plus offset, then member "1" inside
            // it; with id "2" and offset 1 the result is Elements[3].
            int dot = id.IndexOf('.');
            Element element = Elements[int.Parse(dot < 0 ? id : id.Substring(0, dot)) + offset];
            return dot < 0 ? element : ((Group)element).FindMember(id.Substring(dot + 1));
        }

        public string GetElementIndex(Element element)
        {
            // Inverse of FindElement: a top-level element gives its index, a member gives the
            // group's index, a dot, then the group's own member id; "" when not found.
            for (int i = 0; i < Elements.Count; i++)
            {
                if (Elements[i] == element)
                    return i.ToString();
                string ids = Elements[i] is Group ? ((Group)Elements[i]).GetMemberIndex(element) : "";
                if (!string.IsNullOrEmpty(ids))
                    return i + "." + ids;
            }
            return "";
        }

        public Port FindPort(string name)
        {
            foreach (Port port in _ports)
                if (port.Name == name)
                    return port;
            return null;
        }

        public Anchor FindAnchor(string name)
        {
            foreach (Anchor anchor in _anchors)
                if (anchor.Name == name)
                    return anchor;
            return null;
        }

        public string PortTypeDisplayName(string type)
        {
            string name;
            // Falls back to the key itself when there is no table or no entry.
            if (type != null && _porttypes != null && _porttypes.TryGetValue(type, out name))
                return name;
            return type;
        }

        //
        // Recomputes group bounds and the drawing's extent; the port outline is made anew.
        //
        public void RecalcSize()
        {
            // Group bounds are refreshed before the layer measures its extent.
            foreach (Element element in AllElements())
                if (element is Group)
                    ((Group)element).CalcSize(false);
            // Extreme start values; if the layer reports nothing, min stays above max and the
            // extent becomes all zero.
            _minx = _miny = 1e10;
            _maxx = _maxy = -1e10;
            _layer.GetField(ref _minx, ref _miny, ref _maxx, ref _maxy);
            if (_minx > _maxx)
                _minx = _miny = _maxx = _maxy = 0;
            // Keeps the drawing at least 50 units from the panel's left and top: min x -20 gives a
            // left margin of 70, min x 80 gives 0.
            IconPanel.Margin = new Thickness(Math.Max(0, 50 - _minx), Math.Max(0, 50 - _miny), 0, 0);
            // Null before Load creates it.
            if (_locator != null)
                _locator.Reset();
        }

        public void RefreshElements()
        {
            // Removing then reinserting at 0..n-1 makes the canvas order match Elements, with
            // ports, anchors and the label left after them, drawn on top.
            foreach (Element element in Elements)
                _layer.Children.Remove(element);
            for (int i = 0; i < Elements.Count; i++)
                _layer.Children.Insert(i, Elements[i]);
        }

        public XmlNode NextElementNode(XmlNode node)
        {
            // Neighbouring nodes in the tree's Elements list, used by MoveZ to put a node back.
            return node.NextSibling;
        }

        public XmlNode PreviousElementNode(XmlNode node)
        {
            return node.PreviousSibling;
        }

        public void RemoveLabel()
        {
            // The label's canvas child and field are cleared together; RestoreLabel reverses both.
            IconPanel.Children.Remove(_labelat);
            _labelat = null;
        }

        public void RestoreLabel(LabelAt labelat)
        {
            _labelat = labelat;
            IconPanel.Children.Add(labelat);
        }

        //
        // Tagging a handle or a port to an anchor.
        //
        public void HandleQuery(Element element, string id)
        {
            // The target is recorded before the popup opens; AnchorSelected reads it.
            _queryelement = element;
            _queryport = null;
            _queryid = id;
            ShowAnchorSelector();
        }

        public void HandleQuery(Port port, string id)
        {
            _queryelement = null;
            _queryport = port;
            _queryid = id;
            ShowAnchorSelector();
        }

        private void ShowAnchorSelector()
        {
            // Nothing opens in read-only mode or when there is no anchor to pick.
            if (OnPfs || _anchors.Count == 0)
                return;
            AnchorSelector selector = new AnchorSelector(this);
            // Listed in _anchors order, so the picked index maps straight back into _anchors.
            foreach (Anchor anchor in _anchors)
                selector.AnchorList.Items.Add(anchor.Name);
            _querypopup = new Popup();
            _querypopup.Child = selector;
            _querypopup.Placement = PlacementMode.MousePoint;
            // Not staying open, a click elsewhere closes it with nothing tagged.
            _querypopup.StaysOpen = false;
            _querypopup.IsOpen = true;
        }

        public void AnchorSelected(int index)
        {
            // The popup closes first; the pick is applied to whichever target HandleQuery set.
            _querypopup.IsOpen = false;
            if (_queryelement != null)
                _queryelement.TagAnchor(_queryid, _anchors[index]);
            else if (_queryport != null)
                _queryport.TagAnchor(_queryid, _anchors[index]);
        }

        //
        // The tool for the caller's toolbar: Select, Line, Arrow, Rectangle, Ellipse, Arc,
        // Polygon, Polyline, Curve, Cloud, Text, Port, Anchor or Label.
        //
        public string Tool
        {
            get { return _tool; }
            set
            {
                // Changing tool drops an unfinished preview; setting the current tool again is how
                // a drawing is cancelled.
                if (_jig != null)
                    _layer.Children.Remove(_jig);
                _jig = null;
                _tool = value;
            }
        }

        //
        // Drags: the mouse-down handlers start them, the mouse handlers below carry them.
        //
        public Port DragPort
        {
            get { return _dragport; }
            set
            {
                // Cleared first, so a refused set leaves no port drag.
                _dragport = null;
                if (OnPfs || _tool != "Select")
                    return;
                // The Move entry is recorded at the press; the release handler removes it again
                // when the port did not move.
                AddToHistory(HistoryCode.Port, HistorySubcode.Move, value, null);
                _locator.Selected(value);
                _dragport = _selectedport = value;
                _selectedanchor = null;         // Delete acts on the last pressed port or anchor
            }
        }

        public bool DragElement(Element element)
        {
            if (OnPfs || _tool != "Select")
                return false;
            // a group hooks no handler: a press on a member drags its top-level group
            while (element.Parent is Group)
                element = (Group)element.Parent;
            _dragelement = element;
            return true;
        }

        // Anchor and LabelAt hook MouseDown: only a left press starts their drag
        public bool DragAnchor(Anchor anchor)
        {
            if (OnPfs || _tool != "Select" || Mouse.LeftButton != MouseButtonState.Pressed)
                return false;
            // Recorded at the press, like a port's; a release at the press point takes it back.
            AddToHistory(HistoryCode.Anchor, HistorySubcode.Move, anchor, null);
            _draganchor = _selectedanchor = anchor;
            _selectedport = null;
            return true;
        }

        public bool DragLabelAt(LabelAt labelat)
        {
            if (OnPfs || _tool != "Select" || Mouse.LeftButton != MouseButtonState.Pressed)
                return false;
            AddToHistory(HistoryCode.Label, HistorySubcode.Move, labelat, null);
            _draglabel = labelat;
            return true;
        }

        public void ResizeElement(Element element, string handle)
        {
            if (OnPfs || _tool != "Select")
                return;
            // The handle named "scale" records a Scale entry, every other handle a Resize.
            AddToHistory(HistoryCode.Move, handle == "scale" ? HistorySubcode.Scale : HistorySubcode.Resize, element, null);
            element.StartResize(handle);
            _resizeelement = element;
            _resizehandle = handle;
        }

        private void Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens before Load or in read-only mode.
            if (_layer == null || OnPfs)
                return;
            _start = _last = e.GetPosition(IconPanel);
            // Capture keeps moves and the release coming here even when the mouse leaves the
            // viewport.
            Viewport.CaptureMouse();
            if (_tool != "Select")
                Draw(_start, e.ClickCount);
            else if (_dragport != null || _draganchor != null)
                ClearSelection();
            else
            {
                // A press on an element or empty canvas deselects the port and anchor, so Delete
                // acts on elements.
                _selectedport = null;
                _selectedanchor = null;
                if (_dragelement != null)
                {
                    // A press on an unselected element replaces the selection, or adds to it with
                    // Ctrl held; a press on a selected one keeps the selection so all of it moves.
                    if (!_selection.Contains(_dragelement))
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                            ClearSelection();
                        Select(_dragelement);
                    }
                    foreach (Element el in AllOf(_dragelement))
                        if (el != _dragelement)
                            el.ShowHandles(false);      // the pressed member showed its own
                }
                else if (_resizeelement == null && _draglabel == null)
                {
                    ClearSelection();
                    _band = new System.Windows.Shapes.Rectangle();
                    _band.Stroke = Brushes.Blue;
                    _band.StrokeDashArray = new DoubleCollection();
                    _band.StrokeDashArray.Add(2);
                    _band.StrokeDashArray.Add(2);
                    _band.Width = _band.Height = 0;      // an empty band until the mouse moves
                    Canvas.SetLeft(_band, _start.X);
                    Canvas.SetTop(_band, _start.Y);
                    IconPanel.Children.Add(_band);
                }
            }
        }

        private void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(IconPanel);
            double dx = p.X - _start.X;
            double dy = p.Y - _start.Y;
            if (p == _last)
                return;         // nothing moved
            // The preview follows the mouse even without capture, because clicked-point tools
            // release capture between clicks.
            if (_jig != null)
                MoveJig(p);
            else if (!Viewport.IsMouseCaptured)
                return;
            else if (_dragport != null)
                _locator.MovePort(p);
            else if (_resizeelement != null)
            {
                _resizeelement.HandleMove(_resizehandle, p.X, p.Y);
                // e.g. "i3" becomes "3" after the first move.
                if (_resizehandle.StartsWith("i"))
                    _resizehandle = _resizehandle.Substring(1);     // the inserted point goes on as its own handle
            }
            else if (_draganchor != null)
            {
                // The anchor moves by the step since the last position, while Drag is given the
                // total from the press.
                _draganchor.Move(p.X - _last.X, p.Y - _last.Y);
                _draganchor.Drag(dx, dy);
            }
            else if (_draglabel != null)
                _draglabel.Move(p.X - _last.X, p.Y - _last.Y);
            else if (_dragelement != null)
            {
                // During the drag only the render offsets change, set to the total from the press;
                // the elements are moved for real at release.
                foreach (Element element in MovedElements())
                {
                    // the element's own offset, the one BaseObj.Move resets
                    var offset = (TranslateTransform)((TransformGroup)element.RenderTransform).Children[element is Group ? 2 : 0];
                    offset.X = dx;
                    offset.Y = dy;
                }
            }
            else if (_band != null)
            {
                // Normalised for drags up or left: from (50,50) to (30,70) the band is at (30,50),
                // 20 by 20.
                Canvas.SetLeft(_band, Math.Min(p.X, _start.X));
                Canvas.SetTop(_band, Math.Min(p.Y, _start.Y));
                _band.Width = Math.Abs(dx);
                _band.Height = Math.Abs(dy);
            }
            _last = p;
        }

        private void Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(IconPanel);
            double dx = p.X - _start.X;
            double dy = p.Y - _start.Y;
            // The one entry DragPort, DragAnchor or DragLabelAt recorded at this press is the top
            // of _undo.
            if ((_dragport != null || _draganchor != null || _draglabel != null) && dx == 0 && dy == 0)
                _undo.RemoveAt(_undo.Count - 1);        // a press without a move leaves no Move entry
            if (_jig != null)
            {
                // Clicked-point tools keep the preview and go on to the next click.
                if (PolygonalTool)
                {
                    Viewport.ReleaseMouseCapture();     // clicked points go on until a double-click; the buttons stay reachable
                    return;
                }
                bool drawn;
                // Two points are a line, drawn by any movement; five are a box, which needs
                // movement on both axes, so a drag from (10,10) to (40,10) draws a line but no
                // rectangle.
                if (_jig.Points.Count == 2)
                    drawn = dx != 0 || dy != 0;         // a line: a drag
                else
                    drawn = dx != 0 && dy != 0;         // a box: a drag on both axes
                if (drawn)
                    EndDraw(_jig.Points);
                else
                    Tool = _tool;           // a click without a drag draws nothing
            }
            else if (_dragport != null)
            {
                // The port is no longer dragged; DragPort sets it again on the next press.
                _dragport.Highlight(false, false);
                _dragport = null;
            }
            else if (_resizeelement != null)
            {
                // The resize ends in this order: handle move end, end of resize, handles refreshed
                // and shown, extent recalculated.
                _resizeelement.HandleMoveEnd(_resizehandle);
                _resizeelement.EndResize(_resizehandle);
                _resizeelement.RefreshHandles();
                _resizeelement.ShowHandles(true);
                _resizeelement = null;
                RecalcSize();
            }
            else if (_draganchor != null)
            {
                _draganchor.EndMove();
                _draganchor = null;
            }
            else if (_draglabel != null)
            {
                _draglabel.EndMove();
                _draglabel = null;
            }
            else if (_dragelement != null)
            {
                // Each moved element gets its own Move entry before moving, in one history group
                // when there are several; a release at the press point records nothing.
                List<Element> moved = MovedElements();
                if (dx != 0 || dy != 0)
                {
                    BeginHistoryGroup(moved.Count, "Move");
                    foreach (Element element in moved)
                    {
                        AddToHistory(HistoryCode.Move, HistorySubcode.Move, element, null);
                        element.Move(dx, dy);
                    }
                    EndHistoryGroup(moved.Count);
                }
                _dragelement = null;
            }
            else if (_band != null)
            {
                // Converted to integer bounds: left and top truncated, width and height rounded
                // up.
                var rect = new System.Drawing.Rectangle((int)Canvas.GetLeft(_band), (int)Canvas.GetTop(_band),
                    (int)Math.Ceiling(_band.Width), (int)Math.Ceiling(_band.Height));
                IconPanel.Children.Remove(_band);
                _band = null;
                // Only top-level elements are tested against the band.
                foreach (Element element in Elements)
                    if ((rect.Width > 0 || rect.Height > 0) && element.Contained(rect))     // a band with an extent
                        Select(element);
            }
            // the selection's handles shown again
            foreach (Element element in _selection)
                element.ShowHandles(true);
            // The capture taken at the press ends here, whichever drag it was.
            Viewport.ReleaseMouseCapture();
        }

        // The selection, and the text of each cloud in it (also inside a selected group) that is
        // a top-level element and not selected itself: the text follows its cloud once
        private List<Element> MovedElements()
        {
            List<Element> moved = new List<Element>(_selection);
            foreach (Element element in _selection)
            {
                foreach (Element el in AllOf(element))
                {
                    Text text = el is Cloud ? ((Cloud)el).Text : null;
                    // Only a text that is itself top-level is added, and once however many clouds
                    // lead to it.
                    if (text != null && Elements.Contains(text) && !moved.Contains(text))
                        moved.Add(text);
                }
            }
            return moved;
        }

        //
        // Drawing with a tool: a rubber line or rectangle, or clicked points ended by a double-click.
        //
        private void Draw(Point p, int clicks)
        {
            if (PolygonalTool)
            {
                // The first click starts a fixed point and a point that follows the mouse.
                if (_jig == null)
                    StartJig(p, 2);
                else if (clicks == 2)
                {
                    // A double-click's first press already added its point, so removing the
                    // follower leaves it: clicks at p0, p1 and a double-click at p2 give p0, p1,
                    // p2.
                    _jig.Points.RemoveAt(_jig.Points.Count - 1);        // the point that follows the mouse
                    // A polyline needs two points, a polygon or curve three; with fewer, nothing
                    // is drawn and the preview goes on.
                    if (_jig.Points.Count >= (_tool == "Polyline" ? 2 : 3))
                        EndDraw(_jig.Points);
                    Viewport.ReleaseMouseCapture();
                }
                else
                    _jig.Points.Add(p);
            }
            else if (_tool == "Line" || _tool == "Arrow")
                StartJig(p, 2);
            else if (_tool == "Rectangle" || _tool == "Ellipse" || _tool == "Arc")
                StartJig(p, 5);
            else
                AddAt(p);
        }

        // The tools whose points are clicked
        private bool PolygonalTool
        {
            get { return _tool == "Polygon" || _tool == "Polyline" || _tool == "Curve"; }
        }

        private void StartJig(Point p, int count)
        {
            _jig = new System.Windows.Shapes.Polyline();
            _jig.Stroke = Brushes.Gray;
            _jig.StrokeDashArray = new DoubleCollection();
            _jig.StrokeDashArray.Add(2);
            _jig.StrokeDashArray.Add(2);
            for (int i = 0; i < count; i++)
                _jig.Points.Add(p);
            _layer.Children.Add(_jig);
        }

        private void MoveJig(Point p)
        {
            PointCollection points = _jig.Points;
            // For a box the press corner stays in points 0 and 4: press (0,0), mouse (30,20) gives
            // (0,0), (30,0), (30,20), (0,20), (0,0).
            if (points.Count == 5 && !PolygonalTool)
            {
                points[1] = new Point(p.X, points[0].Y);
                points[2] = p;
                points[3] = new Point(points[0].X, p.Y);
            }
            else
                points[points.Count - 1] = p;
        }

        private void EndDraw(PointCollection points)
        {
            Element element = null;
            if (_tool == "Line" || _tool == "Arrow")
            {
                var line = new System.Windows.Shapes.Line();
                line.X1 = points[0].X;
                line.Y1 = points[0].Y;
                line.X2 = points[1].X;
                line.Y2 = points[1].Y;
                if (_tool == "Line")
                    element = new Line(line, true);
                else
                {
                    line.Stroke = Brushes.Black;
                    // The arrow head goes at the line's end; the stroke is set to black.
                    line.Tag = "EndArrow";
                    element = new Arrow(line);
                    element.ExtractProperty();          // the property strings that Line.Refresh parses
                    element.ChangeProperty("Stroke", element.Stroke, null, null);
                }
            }
            else if (_tool == "Rectangle")
                element = new Rectangle(_jig);
            else if (_tool == "Ellipse")
                element = new Ellipse(_jig);
            else if (_tool == "Arc")
                element = new Path(_jig, false);
            else if (_tool == "Polygon")
            {
                var polygon = new System.Windows.Shapes.Polygon();
                // Cloned, so the new shape does not share the preview's point collection.
                polygon.Points = points.Clone();
                element = new Polygon(polygon, true);
            }
            else if (_tool == "Polyline" || _tool == "Curve")
            {
                var polyline = new System.Windows.Shapes.Polyline();
                polyline.Points = points.Clone();
                if (_tool == "Polyline")
                    element = new Polyline(polyline, true);
                else
                    element = new PolyCurve(polyline);
            }
            // Switching back to Select removes the preview from the layer before the new element
            // goes in.
            Tool = "Select";
            AddNew(element);
            if (element is PolyCurve)
                element.ChangeProperty("Stroke", element.Stroke, null, null);     // the stroke GetXml chose
        }

        // One click adds a cloud, a text, a port, an anchor or the label position
        private void AddAt(Point p)
        {
            // Kept, because setting Tool below resets the tool to Select.
            string tool = _tool;
            Tool = "Select";
            if (tool == "Cloud")
            {
                Cloud cloud = new Cloud(p.X, p.Y);
                cloud.ExtractProperty();                // the property strings that Cloud.Refresh parses
                // The text starts 12 left and 8 above the click, and the cloud and its text go in
                // as one "Add Cloud" history group.
                Text text = new Text(p.X - 12, p.Y - 8, "Text");
                cloud.AddText(text);
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Add Cloud");
                AddNew(cloud);
                AddNew(text);
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null);
            }
            else if (tool == "Text")
                AddNew(new Text(p.X, p.Y, "Text"));
            else if (tool == "Port")
            {
                // The first free name from count+1 upward: with P1 and P3 present the count is 2,
                // P3 is taken, so the port is P4.
                int n = _ports.Count + 1;
                while (FindPort("P" + n) != null)
                    n++;
                // The new port's index is its place at the end of _ports.
                Port port = new Port(p.X, p.Y, this, "P" + n, _ports.Count);
                port.Render(OnPfs, true);
                _portlist.AppendChild(port.GetXml(_wholelist));
                _ports.Add(port);
                IconPanel.Children.Add(port);
                AddToHistory(HistoryCode.Port, HistorySubcode.Add, port, null);
            }
            else if (tool == "Anchor")
            {
                // Anchors are named the same way with the letter A.
                int n = _anchors.Count + 1;
                while (FindAnchor("A" + n) != null)
                    n++;
                Anchor anchor = new Anchor(p.X, p.Y, this, "A" + n);
                anchor.Render(true);
                _anchorlist.AppendChild(anchor.GetXml(_wholelist));
                _anchors.Add(anchor);
                IconPanel.Children.Add(anchor);
                AddToHistory(HistoryCode.Anchor, HistorySubcode.Add, anchor, null);
            }
            else if (tool == "Label" && _labelat == null)
            {
                LabelAt labelat = new LabelAt(p.X, p.Y, this);
                labelat.Render(true);
                RestoreLabel(labelat);
                AddToHistory(HistoryCode.Label, HistorySubcode.Add, labelat, null);
            }
            // A single-click placement needs no capture once done.
            Viewport.ReleaseMouseCapture();
        }

        private void AddNew(Element element)
        {
            element.Control = this;
            // Added at the top of the z-order, after every existing element.
            _layer.Children.Add(element);
            _layer.Elements.Add(element);
            if (element.Stroke != null && element.Stroke.StartsWith("#"))
                AddLocalColor(element.Stroke);      // an Arrow's or a Cloud's #FF000000
            _elementlist.AppendChild(element.GetXml(_wholelist));
            // Recorded after the tree node is in place, then the extent recalculated.
            AddToHistory(HistoryCode.Add, HistorySubcode.Add, element, null);
            RecalcSize();
        }

        //
        // Commands on the selection, for the caller's buttons.
        //
        public void Delete()
        {
            // Selected elements plus the last pressed port and anchor, gathered before the
            // selection is cleared.
            List<BaseObj> objects = new List<BaseObj>(_selection);
            if (_selectedport != null)
                objects.Add(_selectedport);
            if (_selectedanchor != null)
                objects.Add(_selectedanchor);
            ClearSelection();
            _selectedport = null;
            _selectedanchor = null;
            // Several objects make one history group, so one Undo restores them all.
            BeginHistoryGroup(objects.Count, "Delete");
            foreach (BaseObj obj in objects)
            {
                if (obj is Port)
                {
                    Port port = (Port)obj;
                    // Each entry is recorded before its object leaves the lists.
                    AddToHistory(HistoryCode.Port, HistorySubcode.Delete, port, null);
                    _ports.Remove(port);
                    _portlist.RemoveChild(port.DataNode);
                    IconPanel.Children.Remove(port);
                }
                else if (obj is Anchor)
                {
                    Anchor anchor = (Anchor)obj;
                    AddToHistory(HistoryCode.Anchor, HistorySubcode.Delete, anchor, null);
                    anchor.Delete();
                    _anchors.Remove(anchor);
                    _anchorlist.RemoveChild(anchor.DataNode);
                    IconPanel.Children.Remove(anchor);
                }
                else if (!MemberCommand((Element)obj, "Delete"))
                {
                    Element element = (Element)obj;
                    AddToHistory(HistoryCode.Delete, HistorySubcode.Delete, element, null);
                    _layer.Children.Remove(element);
                    Elements.Remove(element);
                    _elementlist.RemoveChild(element.DataNode);
                    element.Delete();
                }
            }
            EndHistoryGroup(objects.Count);
        }

        // A member picked in the tree: Delete, Up or Down through its group, which records its own history
        private bool MemberCommand(Element element, string command)
        {
            Group group = element.Parent as Group;
            // The group's command acts on the member's tree node.
            if (group != null)
                group.ButtonCommand(command, element.DataNode);
            return group != null;
        }

        //
        // One place up (raise) or down in z-order; the recorded subcode is the one whose undo puts it back.
        //
        public void Raise(bool raise)
        {
            // Acts only when exactly one element is selected.
            if (_selection.Count != 1)
                return;
            Element element = _selection[0];
            element.SetSelected(false);     // the tree selection leaves the node while it moves
            if (!MemberCommand(element, raise ? "Down" : "Up"))        // a member's later place is its upper one
                MoveZ(element, raise);
            element.SetSelected(true);
        }

        private void MoveZ(Element element, bool raise)
        {
            int index = Elements.IndexOf(element);
            // The frontmost element cannot go up nor the backmost down; nothing is recorded then.
            if (raise ? index == Elements.Count - 1 : index == 0)
                return;
            AddToHistory(HistoryCode.ZIndex, raise ? HistorySubcode.Lower : HistorySubcode.Raise, element, null);
            Elements.RemoveAt(index);
            Elements.Insert(raise ? index + 1 : index - 1, element);
            // The neighbouring tree node is taken before removal, and the node goes back after or
            // before it, so the tree order follows Elements.
            XmlNode sibling = raise ? NextElementNode(element.DataNode) : PreviousElementNode(element.DataNode);
            _elementlist.RemoveChild(element.DataNode);
            if (raise)
                _elementlist.InsertAfter(element.DataNode, sibling);
            else
                _elementlist.InsertBefore(element.DataNode, sibling);
            RefreshElements();
        }

        //
        // RotateLeft, RotateRight, Rotate180, FlipX or FlipY about each element's centre.
        //
        public void RotateFlip(HistorySubcode subcode)
        {
            // RotateLeft and Rotate180 both use the default "RotLeft".
            string command = "RotLeft";
            switch (subcode)
            {
                case HistorySubcode.RotateRight:
                    command = "RotRight";
                    break;
                case HistorySubcode.FlipX:
                    command = "FlipX";
                    break;
                case HistorySubcode.FlipY:
                    command = "FlipY";
                    break;
            }
            // A half turn is two left turns.
            int times = subcode == HistorySubcode.Rotate180 ? 2 : 1;
            double cx, cy;
            List<Element> elements = new List<Element>();
            foreach (Element element in _selection)
                if (element is Group || element.GetCenterPoint(out cx, out cy))
                    elements.Add(element);
            BeginHistoryGroup(elements.Count, "Rotate");
            foreach (Element element in elements)
            {
                AddToHistory(HistoryCode.Move, subcode, element, null);
                for (int i = 0; i < times; i++)
                {
                    if (element is Group && command.StartsWith("Rot"))
                    {
                        // a group flipped on one axis turns the other way
                        ScaleTransform scale = ((Group)element)._sform;
                        ((Group)element).Rotate((command == "RotLeft") == (scale.ScaleX * scale.ScaleY > 0));
                    }
                    else if (element is Group)
                        ((Group)element).Flip(command == "FlipY");
                    else if (element.GetCenterPoint(out cx, out cy))
                        element.Modify(command, cx, cy);
                }
            }
            EndHistoryGroup(elements.Count);
            foreach (Element element in _selection)
                element.ShowHandles(true);      // shown again
        }

        public void GroupSelection()
        {
            List<Element> members = new List<Element>();
            // Members are taken in z-order, not selection order, and only top-level selected
            // elements count.
            foreach (Element element in Elements)
                if (_selection.Contains(element))
                    members.Add(element);
            // Grouping needs at least two.
            if (members.Count < 2)
                return;
            ClearSelection();
            int index = Elements.IndexOf(members[0]);
            // Tracks the tree node that will follow the group: with A, B, C, D and members A and C
            // it moves from A to B and stays there, so the group node goes before B.
            XmlNode next = members[0].DataNode;
            Group group = new Group(++_groupid);
            group.Control = this;
            foreach (Element element in members)
            {
                _layer.Children.Remove(element);
                Elements.Remove(element);
                if (next == element.DataNode)
                    next = next.NextSibling;
                _elementlist.RemoveChild(element.DataNode);
                group.Add(element);
            }
            // Sized from its new members before it goes into the list.
            group.CalcSize(true);
            // The group takes the back-most member's place in the z-order.
            Elements.Insert(index, group);
            RefreshElements();          // on the canvas too at its first member's place
            _elementlist.InsertBefore(group.GetXml(_wholelist), next);
            // Recorded after the group is built and in place, then selected.
            AddToHistory(HistoryCode.Grouping, HistorySubcode.Group, group, null);
            Select(group);
        }

        public void Ungroup()
        {
            List<Group> groups = new List<Group>();
            foreach (Element element in _selection)
                if (element is Group && Elements.Contains(element))
                    groups.Add((Group)element);
            ClearSelection();
            BeginHistoryGroup(groups.Count, "Ungroup");
            foreach (Group group in groups)
            {
                AddToHistory(HistoryCode.Grouping, HistorySubcode.Ungroup, group, null);
                group.Ungroup(_layer, Elements, group.DataNode);
            }
            EndHistoryGroup(groups.Count);
        }

        // An action on several objects is one history group
        private void BeginHistoryGroup(int count, string description)
        {
            // One object needs no group; its entry goes straight onto the stack.
            if (count > 1)
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, description);
        }

        private void EndHistoryGroup(int count)
        {
            if (count > 1)
                AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null);
            // The extent is recalculated whether or not a group was made.
            RecalcSize();
        }

        //
        // The model tree: an edit in a tree control goes to its object, its history entry first.
        //
        private void Edit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The box's Tag names the node attribute being edited.
                Edit((FrameworkElement)sender, ((TextBox)sender).Text, -1);
                ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();     // the attribute holds the applied text
            }
        }

        // leaving a tree box for another control applies a text that its attribute does not hold, as Enter does
        private void Edit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            // Text equal to the attribute was already applied; a focus moving outside the
            // application (NewFocus null) applies nothing.
            XmlElement node = box.DataContext as XmlElement;
            if (node != null && e.NewFocus != null && box.Text != node.GetAttribute((string)box.Tag))
                Edit(box, box.Text, -1);
        }

        private void Edit_Closed(object sender, EventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            object item = combo.SelectedItem;
            // Items are tree nodes for bound lists such as the colour choices, or fixed
            // ComboBoxItems; closing with nothing picked does nothing.
            if (item is XmlNode)
                Edit(combo, ((XmlNode)item).InnerText, combo.SelectedIndex);
            else if (item is ComboBoxItem)
                Edit(combo, (string)((ComboBoxItem)item).Content, combo.SelectedIndex);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton toggle = sender as ToggleButton;
            // A check box or radio sends "True" or "False"; other buttons send an empty string.
            Edit((FrameworkElement)sender, toggle == null ? "" : toggle.IsChecked.ToString(), -1);
        }

        private void Edit(FrameworkElement control, string value, int index)
        {
            // The control's DataContext is the tree node it edits.
            XmlNode node = (XmlNode)control.DataContext;
            string attr = (string)control.Tag;
            // A position or point node belongs to its parent, the object's own node.
            XmlNode owner = node.Name == "position" || node.Name == "point" ? node.ParentNode : node;
            Port port = null;
            foreach (Port p in _ports)
                if (p.DataNode == owner)
                    port = p;
            Anchor anchor = null;
            foreach (Anchor a in _anchors)
                if (a.DataNode == owner)
                    anchor = a;
            Element element = ElementOfNode(owner);
            // The owner is looked up as a port first, then an anchor, then an element.
            if (port != null)
                EditPort(port, attr, value, index);
            else if (anchor != null)
                EditAnchor(anchor, attr, value, index);
            else if (element != null)
                EditElement(element, node, attr, value, index);
            // The extent is recalculated after any edit.
            RecalcSize();
        }

        private void EditElement(Element element, XmlNode node, string attr, string value, int index)
        {
            string message = "";
            string name = null;
            // Stroke is the subcode unless the attribute names another brush property.
            HistorySubcode change = HistorySubcode.Stroke;
            switch (attr)
            {
                case "stroke":
                    name = "Stroke";
                    break;
                case "fill":
                    name = "Fill";
                    change = HistorySubcode.Fill;
                    break;
                case "thickness":
                    name = "StrokeThickness";
                    change = HistorySubcode.Thickness;
                    break;
                case "dash":
                    name = "StrokeDash";
                    change = HistorySubcode.Dash;
                    break;
            }
            if (name != null)
            {
                // An unchanged value records nothing.
                if (element.GetProperty(name) == value)
                    return;
                AddToHistory(HistoryCode.Change, change, element, null);
                element.ChangeProperty(name, value, _gradientsnode, _nsmgr);
            }
            else if (attr == "atstart" || attr == "atend")
            {
                string location = attr == "atstart" ? "ArrowAtStart" : "ArrowAtEnd";
                // The arrow's end goes in as the entry's description.
                AddToHistory(HistoryCode.Change, value == "True" ? HistorySubcode.ArrowAdd : HistorySubcode.ArrowRemove, element, location);
                element.AddArrow(location, value == "True");
            }
            else if (attr.EndsWith("arrowsize"))
                element.ChangeArrowSize(attr == "startarrowsize", (index + 1).ToString(), false);
            else if (attr.StartsWith("value") || attr == "x" || attr == "y")
            {
                AddToHistory(HistoryCode.Move, HistorySubcode.Resize, element, null);
                if (attr.StartsWith("value"))
                    message = element.ChangeValue("Value" + attr.Substring(5), value);
                else
                {
                    XmlNodeList points = node.ParentNode.SelectNodes("point");
                    int k = 0;
                    // The point's place among its siblings: the third point of an element gives
                    // "PointX.2" or "PointY.2".
                    while (points[k] != node)
                        k++;
                    message = element.ChangeValue((attr == "x" ? "PointX." : "PointY.") + k, value);
                }
            }
            else if (attr == "delete")
            {
                AddToHistory(HistoryCode.Move, HistorySubcode.Resize, element, null);
                element.DeletePoint(node);
            }
            else if (element is Text && attr != "visibility")
            {
                Text text = (Text)element;
                HistorySubcode subcode = HistorySubcode.TextType;
                // Any attribute not named in the switch is recorded as TextType and taken as the
                // underline style.
                string style = "UnderText";
                switch (attr)
                {
                    case "text":
                        subcode = HistorySubcode.TextContents;
                        break;
                    case "size":
                        subcode = HistorySubcode.TextSize;
                        break;
                    case "alignment":
                        subcode = HistorySubcode.Align;
                        break;
                    case "bold":
                        style = "BoldText";
                        break;
                    case "italic":
                        style = "ItalicText";
                        break;
                }
                AddToHistory(HistoryCode.Change, subcode, text, null);
                if (attr == "text")
                    text.TextContent(value);
                else if (attr == "size")
                    message = text.TextSize(value);
                else if (attr == "alignment")
                    text.ChangeProperty("Alignment", value, null, null);
                else
                    text.TextStyle(style, value == "True");
            }
            else if (attr == "visibility")
                element.ChangeVisibility(index == 0 ? "----" : value);
            else if (attr == "anglemapindex")
                element.ChangeProperty("AngleMap", index == 0 ? "----" : value, null, null);
            else if (attr == "angleconverter")
                ((Group)element).SetAngleConverter(value);
            // Only the value, point and text size branches can produce a message.
            if (message != "")
            {
                // the entry recorded for a refused value goes, and the old value stands
                _undo.RemoveAt(_undo.Count - 1);
                // The tree's values are refreshed from the element, which kept its old value.
                element.UpdateValues(0, 0);
                MessageBox.Show(message);
            }
        }

        private void EditPort(Port port, string attr, string value, int index)
        {
            // Renamed only when the name differs.
            if (attr == "name" && value != port.Name)
                port.ChangeName(value, true);
            else if (attr == "porttype")
            {
                // the type whose display name was picked
                string key = value;
                // The display name is matched back to its key; a value with no match is taken as
                // the key itself.
                if (_porttypes != null)
                    foreach (KeyValuePair<string, string> pair in _porttypes)
                        if (pair.Value == value)
                        {
                            key = pair.Key;
                            break;
                        }
                port.ChangePortType(key, true);
            }
            else if (attr.EndsWith("port"))
            {
                // inport gives type "0", outport "1", and any other attribute ending in "port"
                // gives "-1".
                string type = "-1";
                if (attr == "inport")
                    type = "0";
                else if (attr == "outport")
                    type = "1";
                if (type == "-1" && port.DataNode.Attributes["biport"] == null)
                {
                    // bi ports are KBase's and ABE's (Port.GetXml): the radios go back to the port's type
                    port.UpdateData("inport", port.IOtype == "0" ? "True" : "False");
                    port.UpdateData("outport", port.IOtype == "1" ? "True" : "False");
                    return;
                }
                // Picking the current type records nothing.
                if (type == port.IOtype)
                    return;
                AddToHistory(HistoryCode.Port, HistorySubcode.IOtype, port, null);
                port.ChangeIOType(type);
            }
            else if (attr == "direction")
            {
                AddToHistory(HistoryCode.Port, HistorySubcode.AutoStream, port, null);
                // The picked index is the direction.
                port.StreamDirection = index;
            }
            else if (attr == "visibility")
                port.ChangeVisibility(index == 0 ? "----" : value);
        }

        private void EditAnchor(Anchor anchor, string attr, string value, int index)
        {
            if (attr == "direction")
            {
                AddToHistory(HistoryCode.Anchor, HistorySubcode.Motion, anchor, null);
                // The picked index is the direction.
                anchor.Direction = index;
            }
            else if (attr == "handle")
            {
                AddToHistory(HistoryCode.Anchor, HistorySubcode.Handle, anchor, null);
                anchor.AsHandle = value == "True";
            }
            else if (anchor.GetParam(attr) != value)
            {
                // xparam, xconv, yparam or yconv
                AddToHistory(HistoryCode.Anchor, HistorySubcode.Param, anchor, attr);
                // Only a value differing from the current one is recorded and set.
                anchor.SetParam(attr, value);       // rebinds the side as its parameters name
            }
        }

        // Delete, Up and Down on a group member; on a top-level element the toolbar's Delete() and
        // Raise() on it alone (Up one place earlier in the list, as in a group, is Raise(false))
        private void Member_Click(object sender, RoutedEventArgs e)
        {
            XmlNode node = (XmlNode)((FrameworkElement)sender).DataContext;
            // A member's node sits under its group's node; a top-level element's sits under the
            // Elements list, which is no element.
            Group group = ElementOfNode(node.ParentNode) as Group;
            if (group == null)
            {
                string command = (string)((FrameworkElement)sender).Tag;
                ClearSelection();
                _selectedport = null;
                _selectedanchor = null;
                // The element is put in the selection directly, without highlight, so Delete and
                // Raise act on it alone; the selection is emptied again afterwards.
                foreach (Element element in Elements)
                    if (element.DataNode == node)
                        _selection.Add(element);
                if (command == "Delete")
                    Delete();
                else
                    Raise(command == "Down");
                ClearSelection();
                return;
            }
            ClearSelection();
            // The group records its own history for the member command.
            group.ButtonCommand((string)((FrameworkElement)sender).Tag, node);
            RecalcSize();
        }

        private void ElementTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            XmlNode node = e.NewValue as XmlNode;
            Element element = node == null ? null : ElementOfNode(node);
            // Nodes that are not elements, and elements already selected, are ignored.
            if (element == null || _selection.Contains(element))
                return;
            ClearSelection();
            _selectedport = null;           // Delete acts on the element picked now
            _selectedanchor = null;
            Select(element);
        }

        // A pick in a ColorSelection went through its own history call: the data node follows
        private void Color_Selected(object sender, EventArgs e)
        {
            string color = ((ColorSelection)sender).Color;
            if (color.StartsWith("#"))
                AddLocalColor(color);           // a picked literal colour joins the choice lists
            // Iterates over a copy of the selection, and each element's tree node is swapped for a
            // freshly generated one.
            foreach (Element element in new List<Element>(_selection))
            {
                element.SetSelected(false);     // the tree selection leaves the node while it is replaced
                XmlNode old = element.DataNode;
                old.ParentNode.ReplaceChild(element.GetXml(_wholelist), old);
                element.SetSelected(true);
            }
        }

        private void Select(Element element)
        {
            element.Highlight(true, null);
            element.RefreshHandles();
            element.ShowHandles(true);
            _selection.Add(element);        // in the selection before its tree node
            element.SetSelected(true);
            // The pickers follow an element only when it is first in the selection and not a
            // group; selecting a second element disables them again.
            ColorBoxes(_selection[0] == element && !(element is Group) ? element : null);     // it alone is selected
        }

        private void ClearSelection()
        {
            foreach (Element element in _selection)
            {
                element.Highlight(false, null);
                element.SetSelected(false);
            }
            // Handles are hidden on every element, members included, not only the selected ones.
            foreach (Element element in AllElements())
                element.ShowHandles(false);
            _selection.Clear();
            ColorBoxes(null);
        }

        // The colour boxes act on a lone selected element (the fill box only when it has a fill), or on none
        private void ColorBoxes(Element element)
        {
            // A Line never gets the fill picker; other elements get it only when they have a fill.
            bool fill = element != null && element.Fill != null && !(element is Line);
            _strokeselection.IsEnabled = element != null;      // a pick with no element does nothing
            _fillselection.IsEnabled = fill;
            // Before the picker is loaded only enabling changes; its shown colour is set once it
            // is loaded.
            if (!_strokeselection.IsLoaded)
                return;
            _strokeselection.SetColor(element == null || element.Stroke == null ? "None" : element.Stroke, element);
            if (fill)
                _fillselection.SetColor(element.Fill, element);
            else
                _fillselection.SetColor("None", null);
        }
    }
}
