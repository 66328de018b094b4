/*
 * Provides the Canvas base for drawn objects. It supplies a TransformGroup whose translate part
 * carries an offset, a builder for paused, endlessly repeating animations, and helpers that read
 * and write XML attributes, map colour strings to XAML and parse #AARRGGBB colours. Derived
 * classes may replace the group, but Move expects a TranslateTransform at index 0, or at index 2
 * for a Group.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    public class BaseObj : System.Windows.Controls.Canvas
    {
        public BaseObj()
        {
            var tg = new TransformGroup();
            tg.Children.Add( new TranslateTransform( 0, 0 ) );                      //平行移動量
            RenderTransform = tg;                                               //座標変換
        }
        /// <summary>
        /// The default base point is the origin.
        /// </summary>
        public virtual void GetBasePoint(out double x, out double y)
        {
            x = 0; y = 0;
        }
        /// <summary>
        /// Ignores dx and dy and only clears the translation offset to zero.
        /// </summary>
        public virtual void Move( double dx, double dy )
        {
            var tg = (TransformGroup)RenderTransform;
            int ix = (this is Group) ? 2 : 0;
            var tgg = (TranslateTransform)(tg.Children[ix]);                        //平行移動量
            tgg.X = 0;                                                              //X方向の移動量
            tgg.Y = 0;                                                              //Y方向の移動量
        }
        /// <summary>
        /// Reads from, to, duration (in milliseconds) and autoreverse from the node, and all four
        /// are required. When conversion is given, both ends first pass through Calc.Convert with
        /// it as the parameter. The storyboard is begun as controllable against parent and paused
        /// at once, so it waits until it is resumed.
        /// </summary>
        protected void SetAnimation( IconCtrl parent, string registername, System.Windows.Media.Animation.Storyboard storyboard, DependencyProperty property, XmlNode node, string conversion )
        {
            var animation = new DoubleAnimation();
            string from = node.Attributes["from"].Value;
            string to = node.Attributes["to"].Value;
            if ( !string.IsNullOrEmpty(conversion) )
            {
                Calc calc = new Calc();
                from = (string)calc.Convert(from, null, conversion, null);
                to = (string)calc.Convert(to, null, conversion, null);
            }
            animation.From = double.Parse(from, NumberFormatInfo.InvariantInfo);
            animation.To = double.Parse(to, NumberFormatInfo.InvariantInfo);
            animation.Duration = TimeSpan.FromMilliseconds(int.Parse(node.Attributes["duration"].Value));
            animation.AutoReverse = bool.Parse(node.Attributes["autoreverse"].Value);
            animation.RepeatBehavior = RepeatBehavior.Forever;                      //繰り返し
            Storyboard.SetTargetName(animation, registername);                     //アニメーションさせるパーツを決める
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));    //アニメーションさせるプロパティを決める
            storyboard.Children.Add(animation);
            storyboard.Begin( parent, true );
            storyboard.Pause( parent );                                             //アニメーションをポーズする
        }
        protected string PropertyXaml( string property )
        {
            string ret = "";
            if ( property.StartsWith( "@" ) ) ret = "{Binding XPath=" + property.Substring(1) + "}";
            else if ( property == "Default" ) ret = "{Binding XPath=Color}";
            else ret = property;
            return ret;
        }
        /// <summary>
        /// Reuses an attribute that is already present, so calling it twice just overwrites the
        /// value.
        /// </summary>
        protected void AddAttribute(XmlNode node, string name, string value)
        {
            var attr = node.Attributes[name];
            if ( attr == null )
            {
                attr = node.OwnerDocument.CreateAttribute(name);                        //属性追加
                node.Attributes.Append(attr);                                           //属性を追加
            }
            attr.Value = value;
        }
        /// <summary>
        /// Always appends a new element, even when one with that name already exists.
        /// </summary>
        protected void AddElement( XmlNode node, string name, string value )
        {
            XmlElement e = node.OwnerDocument.CreateElement(name);
            e.InnerText = value;
            node.AppendChild(e);
        }
        /// <summary>
        /// Returns null, not an empty string, when the attribute is absent; callers use that to
        /// keep their current value.
        /// </summary>
        protected string GetString( XmlNode node, string attrib )
        {
            if ( node.Attributes[attrib] != null )
            {
                return node.Attributes[attrib].Value;
            }
            return null;
        }
        /// <summary>
        /// An absent attribute gives 0; present text must be an invariant-culture number, or
        /// double.Parse throws.
        /// </summary>
        protected double GetDouble( XmlNode node, string attrib )
        {
            double v = 0;
            if ( node.Attributes[attrib] != null )
            {
                v = double.Parse( node.Attributes[attrib].Value, NumberFormatInfo.InvariantInfo );
            }
            return v;
        }
        /// <summary>
        /// Absent and unparsable text both give 0, since TryParse leaves 0 on failure.
        /// </summary>
        protected int GetInt( XmlNode node, string attrib )
        {
            int v=0;
            if ( node.Attributes[attrib] != null )
            {
                int.TryParse( node.Attributes[attrib].Value, out v );
            }
            return v;
        }
        /// <summary>
        /// Any string that does not start with '#' becomes black. Otherwise it must be #AARRGGBB;
        /// for example, "#800000FF" gives alpha 128, red 0, green 0 and blue 255.
        /// </summary>
        protected Color ColorFromString( string color )
        {
            if(color[0] !='#')
            {
                return Colors.Black;
            }
            var a = byte.Parse( color.Substring( 1, 2 ), System.Globalization.NumberStyles.HexNumber );
            var r = byte.Parse( color.Substring( 3, 2 ), System.Globalization.NumberStyles.HexNumber );
            var g = byte.Parse( color.Substring( 5, 2 ), System.Globalization.NumberStyles.HexNumber );
            var b = byte.Parse( color.Substring( 7, 2 ), System.Globalization.NumberStyles.HexNumber );
            return Color.FromArgb( a, r, g, b );
        }
    }
}
