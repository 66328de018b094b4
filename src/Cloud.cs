/*
 * Builds a cloud outline as a PolyCurve from a fixed nine-point shape and ties it to a Text object
 * that is refreshed, converted and saved along with it. _text must be set through AddText before
 * Refresh, WcToDvc, DvcToWc, GenXmlText, LoadXmlText or UpdateText run, since each of them uses
 * it. The points kept in _wpoints are what gets saved. WcToDvc redraws from the converted points,
 * and DvcToWc rebuilds _wpoints from the device points. The saved text is a PolyCurve element
 * followed by the text's own element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
    public class Cloud : PolyCurve
    {
        /// <summary>
        /// Pairs of x,y offsets. The first and last pairs are equal, so the nine points close the
        /// outline.
        /// </summary>
        static double []    coords = 
            { 
                 -10, 0, -20,-20,
                   0,-10,  20,-20,
                  10,  0,  20, 20,
                   0, 10, -20, 20,
                 -10, 0
            };
        Text                _text;
        double              _x;
        double              _y;

        /// <summary>
        /// Each offset is tripled around (x,y). With x=100 and y=50, the first point is (70,50) and
        /// the second (40,-10).
        /// </summary>
        public Cloud( double x, double y )
        {
            double scale = 3;
            System.Windows.Shapes.Polyline pl = new System.Windows.Shapes.Polyline();
            for ( int i=0; i<coords.Length/2; i++ )
            {
                pl.Points.Add( new Point( x + scale * coords[i*2], y + scale * coords[i*2+1] ) );
            }
            pl.Stroke = Brushes.Black;
            base.Initialize(pl);
        }
        public Cloud(System.Windows.Shapes.Polyline polyline)
        {
            base.Initialize(polyline);
        }
        public Text Text
        {
            get { return _text; }
        }
        public void AddText(Text text)
        {
            _text = text;
        }
        /// <summary>
        /// Moves the text by the gap between (x,y) and the text's current position, passing that
        /// offset to EndMove.
        /// </summary>
        public void UpdateText(double x, double y)
        {
            _text.EndMove(x - _text._x, y - _text._y, 0, 0);
        }
        /// <summary>
        /// Keeps only the first coordinate pair.
        /// </summary>
        public override void SetCoordinate(ref List<double> x, ref List<double> y)
        {
            _x = x[0];
            _y = y[0];
        }
        public override void Move(double dx, double dy)
        {
            base.Move(dx, dy);
            // the text is an element of its own: IconCtrl moves it with a dragged cloud, once
        }
        /// <summary>
        /// The element must be a Polyline; the old children are cleared before the base rebuilds
        /// from it.
        /// </summary>
        public override void ReplaceElement(UIElement element)
        {
            Children.Clear();
            base.Initialize((System.Windows.Shapes.Polyline)element);
            RefreshHandles();
        }
        public override string GenXmlText()
        {
            string ret = "<PolyCurve " +
                        "Stroke=\"" + _stroke + "\" " +
                        "Fill=\"" + _fill + "\" " +
                        "StrokeThickness=\"" + _strokethickness + "\" " +
                        "StrokeDashArray=\"" + _strokedash + "\" " +
                        ">";
            // Writes _wpoints, the list that DvcToWc rebuilds from the device points.
            for ( int i = 0; i < _wpoints.Count; i++ )
                ret += "<point x=\"" + _wpoints[i].X.ToString(NumberFormatInfo.InvariantInfo) + "\" y=\"" + _wpoints[i].Y.ToString(NumberFormatInfo.InvariantInfo) + "\"/>";
            ret += "</PolyCurve>";
            ret += _text.GenXmlText();
            return ret;
        }
        public override void LoadXmlText( string xml )
        {
            XmlDocument doc = new XmlDocument();
            // GenXmlText produces two sibling elements, so a wrapper root is added before parsing.
            xml = "<Canvas>" + xml + "</Canvas>";
            doc.LoadXml(xml);
            XmlNode root = doc.DocumentElement.SelectSingleNode("PolyCurve");
            XmlNodeList plist = root.SelectNodes( "point" );
            // The points are replaced wholesale, and a missing x or y reads as 0.
            _wpoints = new List<Point>();
            foreach ( XmlNode node in plist )
            {
                double x = GetDouble( node, "x" );
                double y = GetDouble( node, "y" );
                _wpoints.Add( new Point( x, y ) );
            }
            // An absent Stroke, StrokeThickness or Fill keeps the current value, but an absent
            // StrokeDashArray clears the dash pattern to a solid line.
            string stroke = GetString( root, "Stroke" );
            if ( stroke != null ) _stroke = stroke;
            string strokethickness = GetString( root, "StrokeThickness" );
            if ( strokethickness != null ) _strokethickness = strokethickness;
            string strokedash = GetString( root, "StrokeDashArray" );
            if ( strokedash == null ) _strokedash = "";
            else _strokedash = strokedash;
            string fill = GetString( root, "Fill" );
            if(fill!=null) _fill = fill;
            var tnode = doc.DocumentElement.SelectSingleNode("Text");
            _text.UpdateXml(tnode);
        }
        protected override void Refresh()
        {
            // The drawn element is a Path, which PointsToPath rebuilds from the points.
            var path = (System.Windows.Shapes.Path)_element;
            PointsToPath( path );
            ChangeProperty("Stroke", _stroke, null, null);                                      //線色の設定 (a binding or a literal)
            path.StrokeThickness = double.Parse( _strokethickness, NumberFormatInfo.InvariantInfo );         //線の太さの設定
            // Splitting on both spaces and commas turns "4, 2" into "4", "" and "2". The loop
            // skips the empty token, giving dashes 4 and 2.
            string[] strokes = _strokedash.Split( new char[]{ ' ', ',' } );                          //点線距離
            var dc = new DoubleCollection();                                                    //配列を定義
            foreach ( string s in strokes )
            {
                if ( !string.IsNullOrEmpty( s ) )  dc.Add( double.Parse( s, NumberFormatInfo.InvariantInfo ) );
            }
            path.StrokeDashArray = dc;                                                          //配列を点線表示にセット
            ChangeProperty("Fill", _fill, null, null);                                          //塗りつぶし色の設定 (None, a binding, %literal or gradient)
            _text.Refresh();                                                                    //テキストのサイズと位置の更新
            UpdateValues(0, 0);
        }
        public override void WcToDvc(ViewCoeff coeff)
        {
            // The base and the text are converted first so that Refresh draws the new device
            // points; the handles are refreshed after that.
            base.WcToDvc(coeff);
            _text.WcToDvc( coeff );                                                     //テキストに倍率を適用
            Refresh();
            RefreshHandles();
        }
        /// <summary>
        /// Rebuilds _wpoints from the device points in _points one by one, then converts the text
        /// the same way.
        /// </summary>
        public override void DvcToWc(ViewCoeff coeff)
        {
            _wpoints = new List<Point>();
            for ( int i = 0; i < _points.Count; i++ )
            {
                double x;
                double y;
                coeff.DvcToWc( _points[i].X, _points[i].Y, out x, out y );                   //座標を逆変換する
                _wpoints.Add( new Point( x, y ) );
            }
            _text.DvcToWc( coeff );                                                     //テキストに倍率を適用
        }
    }
}
