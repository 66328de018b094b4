/*
 * Builds a WPF grid of editing rows, one for each child element of a parameters XML document that
 * carries a "type" attribute, and writes edits straight back into those XML nodes or attributes.
 * Each control keeps its XmlNode or XmlAttribute in Tag (the delete button keeps it in
 * DataContext), so a handler needs only the sender to know what to update. Animation and gradient
 * edits also call the parent IconCtrl so it can refresh what it draws. Rows are indexed by a
 * running count: Reload resets it, Add continues it, and deletion removes the node from the
 * construction-time document and then rebuilds every row. An optional model combo box, bound to an
 * ADS map document, supplies the item lists of the per-row variable combo boxes kept in _adsmaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.Windows.Controls;

namespace IconCtrl
{
    public class ParameterEditor
    {
        /// <summary>
        /// Parameters document given at construction; new adsmap attributes are created from it,
        /// and deletions remove from its root and rebuild from it.
        /// </summary>
        private XmlDocument _context;
        private XmlDocument _adsmap;
        private Grid _field;
        private ComboBox _modelmap;
        /// <summary>
        /// Grid row index the next Add will use; it equals the number of rows built so far.
        /// </summary>
        private int _count;
        private IconCtrl _parent;
        /// <summary>
        /// Variable-map combo boxes of the current rows, so that a model change can rebind them all
        /// and Reload can drop them.
        /// </summary>
        private List<ComboBox> _adsmaps;

        public ParameterEditor(Grid field, ComboBox modelmap, XmlDocument attribdoc, XmlDocument adsmap, IconCtrl parent)
        {
            _field = field;
            _modelmap = modelmap;
            _context = attribdoc;
            _adsmap = adsmap;
            _parent = parent;
            // Keeping track of variable maps
            _adsmaps = new List<ComboBox>();
            // The model combo lists every Model name attribute of the ADS map through an XPath
            // binding against its DataContext.
            if (_modelmap != null)
            {
                _modelmap.SelectionChanged += new SelectionChangedEventHandler(_modelmap_SelectionChanged);
                _modelmap.DataContext = _adsmap;
                System.Windows.Data.Binding b = new System.Windows.Data.Binding();
                b.XPath = @"/ADSMap/Model/@name";
                System.Windows.Data.BindingOperations.SetBinding(
                    _modelmap,
                    System.Windows.Controls.ComboBox.ItemsSourceProperty,
                    b);
            }

            // Only children with a type attribute get a row, and k counts only those, so grid rows
            // stay contiguous even when other nodes are skipped.
            if (attribdoc != null && field != null)
            {
                int k = 0;
                foreach (XmlNode node in attribdoc.DocumentElement.ChildNodes)
                {
                    if (node.Attributes["type"] != null)
                        AddItem(k++, node);
                }
                _count = k;
            }
        }

        void _modelmap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string model = (string)((ComboBox)sender).SelectedValue;
            foreach (ComboBox c in _adsmaps)
            {
                System.Windows.Data.Binding b = new System.Windows.Data.Binding();
                b.XPath = string.Format("/ADSMap/Model[@name='{0}']/Variable/@id", model);
                System.Windows.Data.BindingOperations.SetBinding(c, ComboBox.ItemsSourceProperty, b);
            }
        }

        /// <summary>
        /// Rebuilds the whole grid from doc, discarding every row control and its handlers.
        /// </summary>
        public void Reload(XmlDocument doc)
        {
            _field.Children.Clear();
            _field.RowDefinitions.Clear();
            _adsmaps.Clear();
            if (_modelmap != null)
                _modelmap.SelectedIndex = -1;
            _count = 0;
            int k = 0;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.Attributes["type"] != null)
                    AddItem(k++, node);
            }
            _count = k;
        }

        // A parameter the caller appended to the parameters document: its row, and in IconCtrl
        // what Load gives a loaded one (animated brush, gradient, tree list item)
        public void Add(XmlNode node)
        {
            // The parent must register the parameter before its row exists, so that row handlers
            // that look up animated brushes by name can find them.
            _parent.AddParameter((XmlElement)node);
            // Post-increment puts the new row right after the last existing one.
            AddItem(_count++, node);
        }

        // Add for Create Icon
        // Add icon parameter for Edit Icon
        private void AddItem(int ith, XmlNode node)
        {
            RowDefinition rd = new RowDefinition();
            // Every row is a fixed 30 pixels high.
            rd.Height = new System.Windows.GridLength(30.0);
            _field.RowDefinitions.Add(rd);
            
            string[] mv = null;
            // adsmap holds "model.variable", e.g. "M1.speed" splits into mv[0] "M1" and mv[1]
            // "speed".
            if (node.Attributes["adsmap"] != null)
            {
                mv = node.Attributes["adsmap"].Value.Split('.');
                // Only the first mapped row seen while no model is selected chooses the model;
                // later rows keep that choice.
                if (_modelmap != null && _modelmap.SelectedIndex < 0)
                    _modelmap.SelectedValue = mv[0];
            }

            // A parameter is global unless global is exactly "False"; global rows get a red label,
            // no variable map and no delete button.
            bool global = true;
            if (node.Attributes["global"] != null && node.Attributes["global"].Value == "False")
                global = false;
            // Set only for string, boolean/Visibility and double/int rows; COLOR, Gradient and
            // animation rows never get a variable map.
            bool run_mode = false;

            TextBlock label = new TextBlock();
            label.Text = node.Name;
            if (global)
                label.Foreground = System.Windows.Media.Brushes.Red;
            Grid.SetColumn(label, 0);
            Grid.SetRow(label, ith);
            _field.Children.Add(label);

            StackPanel attrib = new StackPanel();
            attrib.Orientation = System.Windows.Controls.Orientation.Horizontal;
            Grid.SetColumn(attrib, 1);
            Grid.SetRow(attrib, ith);

            // Callers only pass nodes that have a type attribute, so this read does not meet a
            // missing attribute.
            string type = node.Attributes["type"].Value;
            if (type == "string" || type == "COLOR")
            {
                // Text edits reach the node only when Return is pressed in tb_KeyUp.
                TextBox tb = new TextBox();
                tb.Width = 200;
                tb.Text = node.InnerText;
                tb.Tag = node;
                tb.KeyUp += new System.Windows.Input.KeyEventHandler(tb_KeyUp);
                attrib.Children.Add(tb);

                if (type == "string")
                    run_mode = true;
            }
            else if (type == "boolean" || type == "Visibility")
            {
                // Two comma-separated labels: fixed for Visibility, otherwise the value attribute
                // (e.g. "Yes,No") or "On,Off".
                string choice;
                if (type == "Visibility")
                    choice = "Visible,Hidden";
                else
                {
                    if (node.Attributes["value"] == null)
                        choice = "On,Off";
                    else
                        choice = node.Attributes["value"].Value;
                }

                String[] booleanChoice = choice.Split(',');

                RadioButton rb = new RadioButton();
                rb.Margin = new System.Windows.Thickness(5);
                // A group name per row index keeps each row's pair of radio buttons independent of
                // other rows.
                rb.GroupName = "radio" + ith.ToString();
                rb.Content = booleanChoice[0];
                // An empty value checks the first choice, so a new boolean parameter shows as on
                // or visible.
                if (booleanChoice[0] == node.InnerText || string.IsNullOrEmpty(node.InnerText))
                    rb.IsChecked = true;
                rb.Tag = node;
                // The handler is attached after IsChecked is set, so building the row does not
                // write back to the node.
                rb.Checked += new System.Windows.RoutedEventHandler(rb_Checked);
                attrib.Children.Add(rb);
                RadioButton rb2 = new RadioButton();
                rb2.Margin = new System.Windows.Thickness(5);
                rb2.GroupName = "radio" + ith.ToString();
                rb2.Content = booleanChoice[1];
                if (booleanChoice[1] == node.InnerText)
                    rb2.IsChecked = true;
                rb2.Tag = node;
                rb2.Checked += new System.Windows.RoutedEventHandler(rb_Checked);
                attrib.Children.Add(rb2);

                run_mode = true;
            }
            else if (type == "double" || type == "int")
            {
                // Bounds default to 0 and 1, but a present yet unparsable bound becomes 0, because
                // TryParse sets its out value to 0 on failure.
                double min = 0.0;
                if (node.Attributes["min"] != null)
                    double.TryParse(node.Attributes["min"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out min);
                double max = 1.0;
                if (node.Attributes["max"] != null)
                    double.TryParse(node.Attributes["max"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out max);

                TextBlock minLbl = new TextBlock();
                minLbl.Width = 30;
                minLbl.TextAlignment = System.Windows.TextAlignment.Center;
                minLbl.Text = min.ToString();
                attrib.Children.Add(minLbl);

                Slider s = new Slider();
                s.Width = 250;
                s.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
                s.Minimum = min;
                s.Maximum = max;
                double val = 0.0;
                // Values are stored with the invariant culture, so "0.5" parses the same
                // everywhere; empty or bad text gives 0.
                double.TryParse(node.InnerText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
                s.Value = val;
                attrib.Children.Add(s);
                s.Tag = node;
                // ValueChanged is hooked after the initial value is set, so loading the row does
                // not rewrite the node text.
                s.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);

                TextBlock maxLbl = new TextBlock();
                maxLbl.Width = 30;
                maxLbl.TextAlignment = System.Windows.TextAlignment.Center;
                maxLbl.Text = max.ToString();
                attrib.Children.Add(maxLbl);
                run_mode = true;
            }
            else if (type == "Gradient")
            {
                // Gradient rows need base, color1 and color2 attributes; the two boxes edit the
                // attributes themselves.
                TextBlock baseLbl = new TextBlock();
                baseLbl.FontWeight = System.Windows.FontWeights.Bold;
                baseLbl.Width = 50;
                baseLbl.Text = node.Attributes["base"].Value;
                attrib.Children.Add(baseLbl);
                TextBlock color1Lbl = new TextBlock();
                color1Lbl.Text = "Color1";
                attrib.Children.Add(color1Lbl);

                XmlAttribute attribute = node.Attributes["color1"];

                TextBox color1Tb = new TextBox();
                color1Tb.Width = 100;
                color1Tb.Text = attribute.InnerText;
                color1Tb.Tag = attribute;
                color1Tb.KeyUp += new System.Windows.Input.KeyEventHandler(Gradient_KeyUp);
                attrib.Children.Add(color1Tb);

                TextBlock color2Lbl = new TextBlock();
                color2Lbl.Text = "Color2";
                attrib.Children.Add(color2Lbl);

                attribute = node.Attributes["color2"];
                TextBox color2Tb = new TextBox();
                color2Tb.Width = 100;
                color2Tb.Text = attribute.InnerText;

                color2Tb.Tag = attribute;
                color2Tb.KeyUp += new System.Windows.Input.KeyEventHandler(Gradient_KeyUp);
                attrib.Children.Add(color2Tb);
            }
            else if (type == "ColorAnimation" || type == "DoubleAnimation")
            {
                TextBlock fromLbl = new TextBlock();
                attrib.Children.Add(fromLbl);

                // Animation rows need from, to, duration and autoreverse attributes, and each box
                // edits its attribute directly.
                XmlAttribute attribute = node.Attributes["from"];

                TextBox fromTb = new TextBox();
                fromTb.Width = 60;
                fromTb.Text = attribute.InnerText;
                fromTb.Tag = attribute;
                attrib.Children.Add(fromTb);

                TextBlock toLbl = new TextBlock();
                attrib.Children.Add(toLbl);

                attribute = node.Attributes["to"];
                TextBox toTb = new TextBox();
                toTb.Width = 60;
                toTb.Text = attribute.InnerText;
                toTb.Tag = attribute;
                attrib.Children.Add(toTb);

                TextBlock durationLbl = new TextBlock();
                durationLbl.Text = "Duration\n(msec)";
                attrib.Children.Add(durationLbl);

                attribute = node.Attributes["duration"];
                TextBox durationTb = new TextBox();
                durationTb.Width = 40;
                durationTb.Text = attribute.InnerText;
                durationTb.Tag = attribute;
                attrib.Children.Add(durationTb);

                attribute = node.Attributes["autoreverse"];
                CheckBox reverseCb = new CheckBox();
                reverseCb.Content = "Auto\nReverse";
                // bool.Parse accepts only "True" or "False" in any casing; the reverse handlers
                // write back one of these.
                reverseCb.IsChecked = bool.Parse(attribute.Value);
                reverseCb.Tag = attribute;
                attrib.Children.Add(reverseCb);

                CheckBox runCb = new CheckBox();
                runCb.Content = "Run";
                // The Run box is tagged with the element, not an attribute, because its handlers
                // look animations up by element name; it always starts unchecked.
                runCb.Tag = node;
                attrib.Children.Add(runCb);

                // Labels and handlers are chosen after the controls exist so both animation types
                // share one layout.
                if (type == "ColorAnimation")
                {
                    fromLbl.Text = "Color1";
                    toLbl.Text = "Color2";
                    fromTb.KeyUp += new System.Windows.Input.KeyEventHandler(ColorAnim_KeyUp);
                    toTb.KeyUp += new System.Windows.Input.KeyEventHandler(ColorAnim_KeyUp);
                    durationTb.KeyUp += new System.Windows.Input.KeyEventHandler(ColorAnim_KeyUp);
                    runCb.Click += new System.Windows.RoutedEventHandler(ColorAnim_Click);
                    reverseCb.Click += new System.Windows.RoutedEventHandler(ColorAnimReverse_Click);
                }
                else
                {
                    fromLbl.Text = "From";
                    toLbl.Text = "To";
                    fromTb.KeyUp += new System.Windows.Input.KeyEventHandler(DoubleAnim_KeyUp);
                    toTb.KeyUp += new System.Windows.Input.KeyEventHandler(DoubleAnim_KeyUp);
                    durationTb.KeyUp += new System.Windows.Input.KeyEventHandler(DoubleAnim_KeyUp);
                    runCb.Click += new System.Windows.RoutedEventHandler(DoubleAnim_Click);
                    reverseCb.Click += new System.Windows.RoutedEventHandler(DoubleAnimReverse_Click);
                }
            }

            // Mappable non-global rows get a variable combo in column 2; all other rows let the
            // editing panel span columns 1 and 2.
            if (!global && run_mode)
            {
                ComboBox varmap = new ComboBox();
                varmap.Width = 75;
                varmap.Height = 25;
                // The ADS map as DataContext makes the XPath below resolve against it.
                varmap.DataContext = _adsmap;
                if (mv != null)
                {
                    System.Windows.Data.Binding b = new System.Windows.Data.Binding();
                    // Lists only the variables of the model saved on this node, not of the model
                    // combo's current choice.
                    b.XPath = string.Format("/ADSMap/Model[@name='{0}']/Variable/@id", mv[0]);
                    System.Windows.Data.BindingOperations.SetBinding(
                        varmap,
                        System.Windows.Controls.ComboBox.ItemsSourceProperty,
                        b);
                    varmap.SelectedValue = mv[1];
                }
                varmap.ToolTip = "ADS vaiable map";
                Grid.SetColumn(varmap, 2);
                Grid.SetRow(varmap, ith);
                _field.Children.Add(varmap);
                _adsmaps.Add(varmap); // Keeping track of variable maps
                varmap.Tag = node;
                varmap.SelectionChanged += new SelectionChangedEventHandler(adsmap_SelectionChanged);
            }
            else
            {
                Grid.SetColumnSpan(attrib, 2);
            }

            // Delete buttons go in column 3 and carry the node in DataContext for
            // deletebutton_Click.
            if (!global)
            {
                Button deletebutton = new Button();
                deletebutton.Template = _parent.Resources["DeleteButton"] as ControlTemplate;
                deletebutton.Width = 16;
                deletebutton.Height = 16;
                deletebutton.DataContext = node;
                deletebutton.Click += new System.Windows.RoutedEventHandler(deletebutton_Click);

                Grid.SetColumn(deletebutton, 3);
                Grid.SetRow(deletebutton, ith);
                _field.Children.Add(deletebutton);
            }

            // The panel is added last, after the label and the optional combo and button.
            _field.Children.Add(attrib);
        }

        /// <summary>
        /// Saves the chosen variable as "model.variable", e.g. model "M1" and variable "speed" give
        /// "M1.speed".
        /// </summary>
        private void adsmap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox adsmap = (ComboBox)sender;
            XmlNode node = (XmlNode)adsmap.Tag;

            XmlAttribute attr = node.Attributes["adsmap"];
            if (attr == null)
            {
                // The attribute is created by _context, so this expects the row's node to belong
                // to that document.
                attr = _context.CreateAttribute("adsmap");
                node.Attributes.Append(attr);
            }
            // Without a model combo the model part comes from the existing value; a just-created
            // attribute is empty, so that part would be empty.
            string model = (_modelmap != null) ? (string)_modelmap.SelectedValue : attr.Value.Split('.')[0];
            attr.Value = model + "." + adsmap.SelectedValue;
        }

        /// <summary>
        /// Starts or stops the element's animated brush by its checked state, then has the parent
        /// refresh the animated gradient.
        /// </summary>
        void ColorAnim_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox tmp = (CheckBox)sender;
            XmlNode node = (XmlNode)tmp.Tag;
            AnimatedBrush ab = _parent.AnimatedBrush(node.Name);
            ab.Run(tmp.IsChecked.Value);
            _parent.UpdateAnimatedGradient(ab,true);
        }
        /// <summary>
        /// Stores the checkbox state as "True"/"False", then has the brush reread every attribute
        /// of its element.
        /// </summary>
        void ColorAnimReverse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox tmp = (CheckBox)sender;
            XmlAttribute attr = (XmlAttribute)tmp.Tag;
            attr.InnerText = tmp.IsChecked.ToString();
            AnimatedBrush ab = _parent.AnimatedBrush(attr.OwnerElement.Name);
            ab.Update(attr.OwnerElement);
            _parent.UpdateAnimatedGradient(ab, false);
        }
        /// <summary>
        /// Edits are committed only on Return; other keystrokes leave the attribute unchanged.
        /// </summary>
        void ColorAnim_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                TextBox tmp = (TextBox)sender;
                XmlAttribute attr = (XmlAttribute)tmp.Tag;
                attr.InnerText = tmp.Text;
                AnimatedBrush ab = _parent.AnimatedBrush(attr.OwnerElement.Name);
                ab.Update(attr.OwnerElement);
                _parent.UpdateAnimatedGradient(ab, false);
            }
        }
        /// <summary>
        /// Unlike color animations, double animations are run or stopped by the parent directly
        /// through the element name.
        /// </summary>
        void DoubleAnim_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox tmp = (CheckBox)sender;
            XmlNode node = (XmlNode)tmp.Tag;
            _parent.ToggleAnimation(tmp.IsChecked.Value, node.Name);
        }
        /// <summary>
        /// Saves the auto-reverse state and lets the parent rebuild the animation from the
        /// element's attributes.
        /// </summary>
        void DoubleAnimReverse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox tmp = (CheckBox)sender;
            XmlAttribute attr = (XmlAttribute)tmp.Tag;
            attr.InnerText = tmp.IsChecked.ToString();
            _parent.UpdateAnimation(attr.OwnerElement);
        }
        /// <summary>
        /// On Return the text is stored and the parent rebuilds the animation from the whole
        /// element.
        /// </summary>
        void DoubleAnim_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                TextBox tmp = (TextBox)sender;
                XmlAttribute attr = (XmlAttribute)tmp.Tag;
                attr.InnerText = tmp.Text;
                _parent.UpdateAnimation(attr.OwnerElement);
            }
        }
	
	    /// <summary>
	    /// Removes the parameter from the document's root, then rebuilds every row, which renumbers
	    /// those below it.
	    /// </summary>
	    private void deletebutton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Button b = sender as Button;
            XmlNode node = b.DataContext as XmlNode;
            _context.DocumentElement.RemoveChild(node);
            Reload(_context);
        }

        void tb_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                TextBox tmp = (TextBox)sender;
                XmlNode node = (XmlNode)tmp.Tag;
                node.InnerText = tmp.Text;
            }
        }

        /// <summary>
        /// On Return the color is stored on its attribute and the parent recomputes the gradient
        /// from the owning element.
        /// </summary>
        void Gradient_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                TextBox tmp = (TextBox)sender;
                XmlAttribute attri = (XmlAttribute)tmp.Tag;
                attri.InnerText = tmp.Text;
                XmlNode node = attri.OwnerElement;
                _parent.UpdateDerivedGradient(node);
            }
        }

        /// <summary>
        /// Int parameters round by adding 0.4 and truncating, e.g. 2.6 gives 3 and 2.5 gives 2;
        /// doubles are written with the invariant culture.
        /// </summary>
        void slider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            Slider tmp = (Slider)sender;
            XmlNode node = (XmlNode)tmp.Tag;
            if (node.Attributes["type"].Value == "int")
            {
                int i = (int)(tmp.Value + 0.4);
                node.InnerText = i.ToString();
            }
            else
                node.InnerText = tmp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// Stores the button's label, e.g. "Off" or "Hidden", as the parameter value; only the
        /// button that becomes checked fires this.
        /// </summary>
        void rb_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            RadioButton tmp = sender as RadioButton;
            XmlNode node = (XmlNode)tmp.Tag;
            node.InnerText = (string)tmp.Content;
        }
    }
}
