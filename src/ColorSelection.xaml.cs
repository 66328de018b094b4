/*
 * Shows a colour palette, and optionally gradient fill boxes, as grid cells whose data are
 * elements of a private XmlDocument. Each box's node carries color, tooltip and border attributes
 * and serves as the DataContext of a styled UserControl. Its border is switched between Red and
 * Transparent to mark the current box. Fill, NoNone and Color are read when the Loaded handler
 * builds the boxes, so they must be set before then. A click records history, applies the colour
 * as Fill or Stroke to the attached element, and raises ColorSelected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using System.Xml;
using System.Windows.Input;

namespace IconCtrl
{
    /// <summary>
    /// ColorSelection.xaml の相互作用ロジック
    /// </summary>
    public partial class ColorSelection : UserControl
    {
        public ColorSelection()
        {
            InitializeComponent();
            Loaded += (ColorSelection_Loaded);
        }
        /// <summary>
        /// Holds one element per box in creation order, which is also the order ScanColor searches.
        /// </summary>
        XmlDocument _doc;
        /// <summary>
        /// The box currently marked Red, or null when the colour matches none of the boxes.
        /// </summary>
        XmlNode _curcolor;
        /// <summary>
        /// True to offer gradient boxes and to apply picks as Fill rather than Stroke.
        /// </summary>
        bool _fill;
        /// <summary>
        /// True hides the None box.
        /// </summary>
        bool _nonone;
        public string Color
        {
            get { return _color; }
            set { _color = value; }
        }
        public bool Fill
        {
            set { _fill = value; }
        }
        public bool NoNone
        {
            set { _nonone = value; }
        }
        /// <summary>
        /// Holds a colour name, #AARRGGBB text, "None", "Default" or a gradient box name.
        /// </summary>
        string _color;
        Element _element;

        private void ColorSelection_Loaded(object sender, RoutedEventArgs e)
        {
            // Twelve columns 20 units wide and twelve rows 15 units high hold the plain colours.
            for ( int i = 0; i < 12; i++ )
            {
                var col = new ColumnDefinition();
                col.Width = new GridLength(20);
                ColorField.ColumnDefinitions.Add(col);
            }
            for ( int i = 0; i < 12; i++ )
            {
                var row = new RowDefinition();
                row.Height = new GridLength(15);
                ColorField.RowDefinitions.Add(row);
            }

            _doc = new XmlDocument();
            _doc.LoadXml("<root></root>");
            //色一覧のリストを作る
            PropertyInfo[] colors = typeof(System.Windows.Media.Colors).GetProperties();
            int col2 = 0;
            int row2 = 0;
            // None (if shown) and Default take the first cells of row 0, and the named colours
            // follow. With None shown, the first named colour lands at row 0, column 2, and the
            // rows wrap every 12 cells.
            if ( !_nonone ) CreateColorBox( 0, col2++, "#FFFFFFFF", "None" );
            CreateColorBox( 0, col2++, "#FF000000", "Default" );
            foreach ( PropertyInfo color in colors )
            {
                // Every public property of Colors is a static Color, so GetValue needs no
                // instance; its ToString gives the #AARRGGBB text that ScanColor matches.
                System.Windows.Media.Color c = (System.Windows.Media.Color)color.GetValue(null, null);
                CreateColorBox( row2, col2, c.ToString(), color.Name );
                if ( ++col2 == 12 )
                {
                    col2 = 0;
                    row2++;
                }
            }
            // The fill boxes go in their own grid, FillField, on row 0 in columns 0 to 7.
            if ( _fill )
            {
                CreateFillBox( 0, 0, "FillBox", "Transparent" );
                CreateFillBox( 0, 1, "LinearBox", "Horizontal" );
                CreateFillBox( 0, 2, "LinearBox", "Vertical" );
                CreateFillBox( 0, 3, "SphereBox", "Sphere" );
                CreateFillBox( 0, 4, "SphereBox", "Top Half Sphere" );
                CreateFillBox( 0, 5, "SphereBox", "Bottom Half Sphere" );
                CreateFillBox( 0, 6, "SphereBox", "Left Half Sphere" );
                CreateFillBox( 0, 7, "SphereBox", "Right Half Sphere" );
            }
        }
        public void SetColor(string color, Element element)
        {
            _element = element;
            if ( color == "@Color" ) color = "Default";
            Color = color;

            if ( _curcolor != null ) AddAttribute( _curcolor, "border", "Transparent" );
            _curcolor = null;                   // a colour that is none of the boxes: no box marked, an empty swatch
            ScanColor(color);
            if ( _curcolor != null && _curcolor.Name == "FillColor" )
            {
                ShowGradientDef();
            }
            else
            {
                ColorDef.DataContext = _curcolor;
                ColorDef.Visibility = Visibility.Visible;
                GradientDef.Visibility = Visibility.Hidden;
            }
        }
        public event EventHandler ColorSelected;
        /// <summary>
        /// Drops a leading '%'. Text starting with '#' matches a box's color attribute, and
        /// anything else matches its tooltip name. The first match in document order wins, so
        /// "#FFFFFFFF" marks the None box, when it is shown, before White. Fill boxes have no color
        /// attribute and match only by name.
        /// </summary>
        void ScanColor( string color )
        {
            if ( color[0] == '%' ) color = color.Substring(1);
            foreach ( XmlNode node in _doc.DocumentElement.ChildNodes )
            {
                if ( ((color[0] == '#') && node.Attributes["color"] != null && (node.Attributes["color"].Value == color)) || node.Attributes["tooltip"].Value == color )
                {
                    _curcolor = node;
                    AddAttribute( node, "border", "Red" );
                    break;
                }
            }
        }
        /// <summary>
        /// A box whose name equals Color at build time is marked at once. Only the None box is left
        /// without cross=Hidden.
        /// </summary>
        void CreateColorBox( int row, int col, string color, string tooltip )
        {
            XmlElement node = _doc.CreateElement( "Color" );
            AddAttribute( node, "color", color );
            AddAttribute( node, "tooltip", tooltip );
            if ( tooltip == Color )
            {
                _curcolor = node;
                AddAttribute(node, "border", "Red" );
            }
            else AddAttribute(node, "border", "Transparent" );
            if ( tooltip != "None" ) AddAttribute(node, "cross", "Hidden" );
            _doc.DocumentElement.AppendChild( node );

            var gr = new Grid();
            Grid.SetColumn(gr, col);
            Grid.SetRow(gr, row);
            var uc = new UserControl();
            uc.DataContext = node;
            uc.Style = Resources["ColorBox"] as Style;
            gr.Children.Add(uc);

            ColorField.Children.Add(gr);
        }
        void CreateFillBox(int row, int col, string style, string tooltip)
        {
            // Gradient parameters are fractions of the box: linear boxes get start and end points,
            // and sphere boxes get a centre and radii. The half spheres put the centre on an edge
            // with a radius of 1.0 across it; for example, Top uses centre (0.5,1) and ry 1.0.
            XmlElement node = _doc.CreateElement("FillColor");
            AddAttribute( node, "style", style );
            AddAttribute( node, "tooltip", tooltip );
            if(tooltip == Color)
            {
                _curcolor = node;
                AddAttribute(node, "border", "Red" );
            }
            else AddAttribute(node, "border", "Transparent" );
            if ( style == "LinearBox" )
            {
                if ( tooltip == "Horizontal" )
                {
                    AddAttribute(node, "startpoint", "0.5,0" );
                    AddAttribute(node, "endpoint", "0.5,1" );
                }
                else
                {
                    AddAttribute(node, "startpoint", "0,0.5" );
                    AddAttribute(node, "endpoint", "1,0.5" );
                }
            }
            else if ( style == "SphereBox" )
            {
                if ( tooltip == "Sphere" )
                {
                    AddAttribute(node, "center", "0.5,0.5");
                    AddAttribute(node, "rx", "0.5");
                    AddAttribute(node, "ry", "0.5");
                }
                else if ( tooltip.StartsWith( "Top" ) )
                {
                    AddAttribute(node, "center", "0.5,1" );
                    AddAttribute(node, "rx", "0.5");
                    AddAttribute(node, "ry", "1.0");
                }
                else if ( tooltip.StartsWith( "Bottom" ) )
                {
                    AddAttribute(node, "center", "0.5,0" );
                    AddAttribute(node, "rx", "0.5");
                    AddAttribute(node, "ry", "1.0");
                }
                else if ( tooltip.StartsWith( "Left" ) )
                {
                    AddAttribute(node, "center", "1,0.5" );
                    AddAttribute(node, "rx", "1.0");
                    AddAttribute(node, "ry", "0.5");
                }
                else if ( tooltip.StartsWith( "Right" ) )
                {
                    AddAttribute(node, "center", "0,0.5" );
                    AddAttribute(node, "rx", "1.0");
                    AddAttribute(node, "ry", "0.5");
                }
            }
            _doc.DocumentElement.AppendChild( node );

            var gr = new Grid();
            Grid.SetColumn(gr, col);
            Grid.SetRow(gr, row);
            var uc = new UserControl();
            uc.DataContext = node;
            uc.Style = Resources[style] as Style;
            gr.Children.Add(uc);

            FillField.Children.Add(gr);
        }
        /// <summary>
        /// XmlAttributeCollection.Append replaces any attribute with the same name, so setting
        /// border again does not duplicate it.
        /// </summary>
        private void AddAttribute(XmlNode node, string name, string value)
        {
            var attr = _doc.CreateAttribute(name);              //属性追加
            node.Attributes.Append(attr);                       //属性を追加
            attr.Value = value;
        }

        /// <summary>
        /// Clicking the swatch toggles the palette; the fill grid only opens when fill mode is on.
        /// </summary>
        private void ColorDef_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ColorField.Visibility = (ColorField.IsVisible) ? Visibility.Collapsed : Visibility.Visible;
            if ( _fill ) FillField.Visibility = (FillField.IsVisible) ? Visibility.Collapsed : Visibility.Visible;
            else FillField.Visibility = Visibility.Collapsed;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var node = (XmlNode)( (sender as Border).DataContext );
            Color = node.Attributes["color"].Value;
            // The None and Default boxes carry #AARRGGBB values too, so their names override the
            // value just read.
            if ( node.Attributes["tooltip"].Value == "None" ) Color = "None";
            if ( node.Attributes["tooltip"].Value == "Default" ) Color = "Default";
            // Unmarks the previous box before marking this one, which keeps a single Red border.
            if ( _curcolor != null ) AddAttribute( _curcolor, "border", "Transparent" );
            _curcolor = node;
            AddAttribute( _curcolor, "border", "Red" );
            ColorDef.DataContext = node;
            ColorDef.Visibility = Visibility.Visible;
            GradientDef.Visibility = Visibility.Hidden;
            ColorField.Visibility = Visibility.Collapsed;
            if(_fill) FillField.Visibility = Visibility.Collapsed;

            if ( _element != null)
            {
                // History is recorded before ChangeProperty, while the element still has its old
                // value.
                _element.Control.AddToHistory(HistoryCode.Change,(_fill) ? HistorySubcode.Fill : HistorySubcode.Stroke, _element, null, false);
                _element.ChangeProperty( (_fill)? "Fill" : "Stroke", Color, null, null);
            }
            if ( ColorSelected != null ) ColorSelected( this, new EventArgs() );                //色変更イベントを送信
        }

        private void FillBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var node = (XmlNode)((sender as Border).DataContext);
            // A fill box's colour is its name, such as "Horizontal" or "Sphere". Transparent
            // becomes #00FFFFFF, which ScanColor would later match against the plain Transparent
            // box.
            Color = node.Attributes["tooltip"].Value;
            if ( Color == "Transparent" ) Color = "#00FFFFFF";
            if ( _curcolor != null ) AddAttribute( _curcolor, "border", "Transparent" );
            _curcolor = node;
            AddAttribute( _curcolor, "border", "Red" );
            ShowGradientDef();
            ColorField.Visibility = Visibility.Collapsed;
            if ( _fill ) FillField.Visibility = Visibility.Collapsed;
            if ( _element != null )
            {
                // Always records a Fill change, whatever mode the control is in.
                _element.Control.AddToHistory(HistoryCode.Change, HistorySubcode.Fill, _element, null, false);
                _element.ChangeProperty("Fill", Color, null, null);
            }
            if ( ColorSelected != null ) ColorSelected(this, new EventArgs()); //色変更イベントを送信
        }
        /// <summary>
        /// _curcolor must be a FillColor node, because its style attribute picks the preview
        /// template.
        /// </summary>
        void ShowGradientDef()
        {
            var content = (Border)( GradientDef.Children[0] );
            UserControl src1 = new UserControl();
            // Importing into the same document gives a copy, so its border can be cleared for the
            // preview while the palette box stays marked Red.
            var node = _doc.ImportNode( _curcolor, true );
            node.Attributes["border"].Value = "Transparent";
            src1.DataContext = node;
            string style = _curcolor.Attributes["style"].Value;
            src1.Style = Resources[style] as Style;
            content.Child = src1;
            ColorDef.Visibility = Visibility.Hidden;
            GradientDef.Visibility = Visibility.Visible;
        }
    }
}
