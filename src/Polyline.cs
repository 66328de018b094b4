/*
 * An open polyline with optional arrow heads at either end, built on Polygon's editing and
 * carrying its own transparent back outline for highlighting. Its XAML records which heads are
 * visible in the Tag that the Polygon(Polyline) constructor reads back.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IconCtrl
{
/// <summary>
/// Polyline
/// </summary>
    public class Polyline : Polygon
    {
        /// <summary>
        /// A separate field from Polygon's _back, typed for a polyline; Highlight here uses this
        /// one.
        /// </summary>
        System.Windows.Shapes.Polyline _back;

        public Polyline(System.Windows.Shapes.Polyline elem, bool created = false) :
            base(elem, created)
        {
            AddBack();
        }

        /// <summary>
        /// Same as Polygon.AddBack but for a WPF Polyline; run from the constructor because the
        /// base constructor it chains to skips it.
        /// </summary>
        void AddBack() {
            System.Windows.Shapes.Polyline eln = (System.Windows.Shapes.Polyline)_element;
            _back = new System.Windows.Shapes.Polyline();
            _back.Points = eln.Points;
            _back.StrokeThickness = _thickness;
            _back.Stroke = Brushes.Transparent;
            Children.Insert(0, _back);
        }

        public override void Highlight(bool bOn, Handle handle) {
            if (bOn) {
                _back.Stroke = Brushes.Gold;
            }
            else
                _back.Stroke = Brushes.Transparent;
        }

        /// <summary>
        /// Visible heads are written twice: as the Tag, read back by the constructor, and as their
        /// own XAML right after the element.
        /// </summary>
        public override string GenXaml(bool bCurrent, bool ResolveAnchor)
        {
            bool bStart = (_atstart != null && _atstart.Visibility == System.Windows.Visibility.Visible);
            bool bEnd = (_atend != null && _atend.Visibility == System.Windows.Visibility.Visible);
            string xaml = "<Polyline";
            xaml += " Points=\"" + GetPoints() + "\"";
            xaml += SimpleProperty();

            if (bStart && bEnd) xaml += " Tag=\"BothArrows\"";
            else if (bStart) xaml += " Tag=\"StartArrow\"";
            else if (bEnd) xaml += " Tag=\"EndArrow\"";

            xaml += ">";
            xaml += GradientFill("Polyline");
            xaml += "</Polyline>";
            if (bStart) xaml += _atstart.GenXaml(bCurrent, _stroke);
            if (bEnd) xaml += _atend.GenXaml(bCurrent, _stroke);

            return xaml;
        }
        public override string GenSvg()
        {
            string t = "<polyline ";
            t += "points=\"" + GetPoints() + "\" ";
            // A stroke holding a {Binding} is skipped; otherwise the stroke text goes into the
            // style as is, and only without one is the fill used.
            if (_stroke != null && _stroke != "----" && _stroke != "None" && !_stroke.Contains("{Binding"))
            {
                t += "style=\"stroke:" + _stroke + ";\" ";
            }
            else if (_fill != null)
            {
                t += "style=\"stroke:none;fill:" + _fill + ";\" ";
            }
            t += "/>";
            return t;
        }
    }
}
