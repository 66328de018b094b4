/*
 * Draws an arrowhead as a filled four-point polygon placed by a rotate, scale and translate
 * transform group, and turns it to and from XAML and XML text. Both constructors leave the group
 * in exactly that order, because Move, ChangeSize, GenXaml, GenXmlText and Update reach its parts
 * by index 0, 1 and 2. The first constructor builds the head from a segment's two endpoints. The
 * second takes over the polygon and transform of a Canvas laid out the way GenXaml writes it.
 * Colour strings starting with '@' become XPath data bindings, and others are read as #AARRGGBB.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Xml;
using System.Globalization;
using System.Windows.Data;

namespace IconCtrl
{
    public class ArrowHead : BaseObj
    {
        /// <summary>
        /// The only child: its tip is at local (0,0) and its wings at x=10, so the rotation swings
        /// the body toward the second point.
        /// </summary>
        System.Windows.Shapes.Polygon         _polygon;
        /// <summary>
        /// True for the head at a line's start; it only decides the Tag and "at" values written
        /// out.
        /// </summary>
        bool            _start;
        string          _color;
        /// <summary>
        /// The scale is kept as the text written to XAML and XML, and it is parsed with the
        /// invariant culture when applied.
        /// </summary>
        string          _scale;

        public ArrowHead( double x, double y, double x2, double y2, string color, bool bStart )
        {
            // _color keeps the caller's string, so "Default" survives here even though the brush
            // below is drawn black; GenXaml later emits it through PropertyXaml as a binding.
            _start = bStart;
            _color = color;
            _polygon = new System.Windows.Shapes.Polygon();
            _polygon.Points.Add( new Point( 0, 0 ) );
            _polygon.Points.Add( new Point( 10, -5 ) );
            _polygon.Points.Add( new Point( 5, 0 ) );
            _polygon.Points.Add( new Point( 10, 5 ) );
            var brush = new SolidColorBrush();
            if ( color[0] == '@' )
            {
                var binding = new Binding();                                            //データバインディング
                binding.XPath = color.Substring(1);
                BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, binding);
            }
            else
            {
                if ( color == "Default" ) color = "Black";
                brush.Color = ColorFromString( color );
            }
            _polygon.Fill = brush;
            Children.Add( _polygon );
            // This is the angle in degrees of the vector from (x,y) to (x2,y2). For example, (0,0)
            // to (10,10) gives 45, so the tip sits at (x,y) and the body trails toward the other
            // end.
            double ang = Math.Atan2( y2 - y, x2 - x ) * 180 / Math.PI;
            var tg = new TransformGroup();
            tg.Children.Add( new RotateTransform( ang ) );
            tg.Children.Add( new ScaleTransform( 1, 1 ) );
            tg.Children.Add( new TranslateTransform( x, y ) );
            // Replaces the single-translate group set by BaseObj and fixes the
            // rotate/scale/translate order.
            RenderTransform = tg;
            _scale = "1";
        }
        public ArrowHead(Canvas cv, bool bStart)
        {
            _start = bStart;
            // The polygon must be the Canvas's first child. It is removed there first because a
            // WPF element can have only one visual parent.
            _polygon = (System.Windows.Shapes.Polygon)cv.Children[0];
            cv.Children.Remove( _polygon );
            Children.Add( _polygon );
            RenderTransform = cv.RenderTransform;
            // For a SolidColorBrush this is its #AARRGGBB text.
            _color = _polygon.Fill.ToString();
            var tg = (TransformGroup)RenderTransform;
            if ( tg.Children[1] is ScaleTransform )
                _scale = ((ScaleTransform)tg.Children[1]).ScaleX.ToString(NumberFormatInfo.InvariantInfo);
            else
            {
                _scale = "1";
            }
        }
        public string Scale
        {
            get { return _scale; }
        }
        /// <summary>
        /// Re-aims and repositions the head for new endpoints, using the same angle rule as the
        /// first constructor; the scale is left untouched.
        /// </summary>
        public void Move( double x, double y, double x2, double y2 )
        {
            double ang = Math.Atan2( y2 - y, x2 - x ) * 180 / Math.PI;
            var tg = (TransformGroup)RenderTransform;
            ((RotateTransform)tg.Children[0]).Angle = ang;
            ((TranslateTransform)tg.Children[2]).X = x;
            ((TranslateTransform)tg.Children[2]).Y = y;
        }
        public void ChangeColor( Brush color )
        {
            _polygon.Fill = color;
        }
        /// <summary>
        /// Unlike the constructor, this does not rename "Default", but ColorFromString draws any
        /// non-'#' string black anyway.
        /// </summary>
        public void ChangeColor(string color)
        {
            _color = color;
            var brush = new SolidColorBrush();
            if ( color[0] == '@' )
            {
                var binding = new Binding();                                            //データバインディング
                binding.XPath = color.Substring(1);
                BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, binding);
            }
            else
            {
                brush.Color = ColorFromString( color );
            }
            _polygon.Fill = brush;
        }
        /// <summary>
        /// Sets both axes to the same factor and keeps the text as given for output.
        /// </summary>
        public void ChangeSize( string value )
        {
            _scale = value;
            double v = double.Parse(_scale, NumberFormatInfo.InvariantInfo);
            var tg = (TransformGroup)RenderTransform;
            ((ScaleTransform)tg.Children[1]).ScaleX = v;
            ((ScaleTransform)tg.Children[1]).ScaleY = v;
        }
        /// <summary>
        /// Adds 0.1 and then rounds down, so "2.95" gives 3 and "1.5" gives 1.
        /// </summary>
        public int GetSize()
        {
            return (int)(double.Parse(_scale, NumberFormatInfo.InvariantInfo)+0.1);
        }
        /// <summary>
        /// With bCurrent, the supplied line colour replaces the head's own; "None" and "----" omit
        /// the Fill attribute. The Canvas, TransformGroup and Polygon layout written here is the
        /// one the Canvas constructor and Update read back.
        /// </summary>
        public string GenXaml(bool bCurrent, string linecolor)
        {
            var tg = (TransformGroup)RenderTransform;
            string color = "";
            if ( bCurrent ) color = linecolor;
            else
            {
                if ( _color.StartsWith( "@" ) ) color = "{Binding XPath=" + _color.Substring(1) + "}";
                else color = _color;
            }
            string ret = "<Canvas Tag=\"" + (_start ? "ArrowAtStart" : "ArrowAtEnd") +"\">";
            ret += "<Canvas.RenderTransform>";
            ret += "<TransformGroup>";
            ret += "<RotateTransform Angle=\"" + ((RotateTransform)tg.Children[0]).Angle.ToString(NumberFormatInfo.InvariantInfo) + "\"/>";
            ret += "<ScaleTransform ScaleX=\"" + _scale + "\" ScaleY=\"" + _scale + "\"/>";
            ret += "<TranslateTransform X=\"" + ((TranslateTransform)tg.Children[2]).X.ToString(NumberFormatInfo.InvariantInfo) +
                    "\" Y=\"" + ((TranslateTransform)tg.Children[2]).Y.ToString(NumberFormatInfo.InvariantInfo) +"\"/>";
            ret += "</TransformGroup>";
            ret += "</Canvas.RenderTransform>";
            string fill = "";
            if ( color != "None" && color != "----" ) fill = " Fill=\"" + PropertyXaml(color) + "\"";
            ret += "<Polygon" + fill + " Points=\"0,0 10,-5 5,0 10,5\" />";
            ret += "</Canvas>";
            return ret;
        }
        /// <summary>
        /// Writes only the end, angle and scale; the position is not part of this record.
        /// </summary>
        public string GenXmlText()
        {
            var tg = (TransformGroup)RenderTransform;
            string ret = "<Arrow at=\"" + (_start ? "Start" : "End") + "\" " +
                    "angle=\"" + ((RotateTransform)tg.Children[0]).Angle.ToString(NumberFormatInfo.InvariantInfo) + "\" " +
                    "scale=\"" + _scale + "\" " +
                    "/>";
            return ret;
        }
        /// <summary>
        /// Expects the Canvas element that GenXaml writes. Transforms missing from it keep their
        /// values, and a missing Angle, X or Y reads as 0.
        /// </summary>
        public void Update(XmlNode root)
        {
            var tg = (TransformGroup)RenderTransform;
            foreach ( XmlNode node in root.SelectSingleNode("Canvas.RenderTransform/TransformGroup").ChildNodes )
            {
                switch ( node.Name )
                {
                case "RotateTransform":
                    ((RotateTransform)tg.Children[0]).Angle = GetDouble( node, "Angle" );
                    break;
                case "ScaleTransform":
                    // Goes through ChangeSize so that _scale and both scale axes stay in step.
                    ChangeSize( GetString( node, "ScaleX" ) );
                    break;
                case "TranslateTransform":
                    ((TranslateTransform)tg.Children[2]).X = GetDouble( node, "X" );
                    ((TranslateTransform)tg.Children[2]).Y = GetDouble( node, "Y" );
                    break;
                }
            }
        }
    }
}
