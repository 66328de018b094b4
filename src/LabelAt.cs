/*
 * A draggable marker for where a label sits on the icon. XML coordinates are multiplied by 100, or
 * 2500 with KBase, and y is negated unless HysysIcon; Save does the inverse. Render must run
 * before Move or SetLocation, because it creates _tform. A drag starts when MouseDown gets
 * approval from DragLabelAt, Move adds offsets into _x0/_y0, and EndMove commits them to _x/_y.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
  {
  public class LabelAt : BaseObj
    {
    private double _x;
    private double _y;
    private TranslateTransform _tform;
    private IconCtrl _parent;
    private System.Windows.Shapes.Rectangle _back;
    private bool _indrag;
    private double _x0;
    private double _y0;

    public LabelAt( XmlNode node, IconCtrl parent )
      {
      _parent = parent;
      double base_scale = 100;
      if (_parent.KBase)
        base_scale = 2500;
      // An x of 0.5 becomes 1250 with KBase, otherwise 50.
      _x = GetDouble(node, "x") * base_scale;
      _y = GetDouble(node, "y") * base_scale;
      // Unlike most coordinates, labelat coordinates go down as up and vice-versa.
      if (!_parent.HysysIcon)
        _y = -_y;
      MouseDown += new MouseButtonEventHandler(LabelAt_MouseDown);
      }

    public LabelAt( double x, double y, IconCtrl parent )
      {
      _parent = parent;
      _x = x;
      _y = y;
      MouseDown += new MouseButtonEventHandler(LabelAt_MouseDown);
      }

    private void LabelAt_MouseDown( object sender, MouseButtonEventArgs e )
      {
      // Mouse downs during a drag are ignored, and a drag starts only if the IconCtrl accepts it.
      if (_indrag) return;
      if (_parent.DragLabelAt(this))
        {
        _x0 = _x;
        _y0 = _y;
        _indrag = true;
        }
      }

    public void Render( bool visible )
      {
      ToolTip = "Label Position";
      TransformGroup Transforms = new TransformGroup();
      Transforms.Children.Add(new TranslateTransform(0, 0));
      Transforms.Children.Add(new ScaleTransform(1, 1));
      // Only this last translate carries the position; the first translate and the scale are
      // identity.
      Transforms.Children.Add(_tform = new TranslateTransform(_x, _y));
      RenderTransform = Transforms;

      // Backstop with transparent fill.
      _back = new System.Windows.Shapes.Rectangle();
      // In WPF a transparent fill, unlike no fill, takes mouse hits, so the whole 12x12 square
      // centred on the origin is clickable.
      Canvas.SetTop(_back, -6);
      Canvas.SetLeft(_back, -6);
      _back.Width = 12;
      _back.Height = 12;
      _back.Fill = Brushes.Transparent;
      Children.Add(_back);

      // Bowtie icon.
      System.Windows.Shapes.Polyline poly = new System.Windows.Shapes.Polyline();
      poly.Stroke = Brushes.Blue;
      poly.StrokeThickness = 0.5;
      poly.Points.Add(new Point(-6, 0));
      poly.Points.Add(new Point(0, -6));
      poly.Points.Add(new Point(6, 0));
      poly.Points.Add(new Point(0, 6));
      poly.Points.Add(new Point(-6, 0));
      poly.Points.Add(new Point(6, 0));
      poly.Points.Add(new Point(0, -6));
      poly.Points.Add(new Point(0, 6));
      Children.Add(poly);

      if (!visible) Visibility = Visibility.Hidden;
      Panel.SetZIndex(this, 100);
      }

    /// <summary>
    /// Offsets add onto the drag start. From (50,-30), moves of (5,0) and then (3,2) place the
    /// marker at (58,-28), while _x and _y stay unchanged until EndMove.
    /// </summary>
    public override void Move( double dx, double dy )
      {
      _x0 += dx;
      _y0 += dy;
      _tform.X = _x0;
      _tform.Y = _y0;
      base.Move(dx, dy);
      }

    public void EndMove()
      {
      _indrag = false;
      _x = _x0;
      _y = _y0;
      // The offsets are cleared so that a Move outside a drag starts from zero.
      _x0 = 0;
      _y0 = 0;
      }

    public void Save( XmlNode root, XmlNamespaceManager nsmgr )
      {
      // Get rid of any labelat info that's already there.
      XmlNode node = root.SelectSingleNode("y:LabelAt", nsmgr);
      if (node != null)
        node.ParentNode.RemoveChild(node);

      // nsmgr must map the "y" prefix, both for the lookup above and for this namespace.
      node = root.OwnerDocument.CreateElement("LabelAt", nsmgr.LookupNamespace("y"));
      root.AppendChild(node);
      double base_scale = 100;
      if (_parent.KBase)
        base_scale = 2500;
      // The invariant culture keeps a dot decimal: _x 1250 with KBase saves as "0.5".
      AddAttribute(node, "x", (_x / base_scale).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
      // Unlike most coordinates, labelat coordinates go down as up and vice-versa.
      if (!_parent.HysysIcon)
        AddAttribute(node, "y", (-_y / base_scale).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
      else
        AddAttribute(node, "y", (_y / base_scale).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
      }

    public void GetLocation( out double x, out double y )
      {
      x = _x;
      y = _y;
      }

    /// <summary>
    /// Updates the stored position and the transform together; HistoryLabel uses this to swap
    /// locations.
    /// </summary>
    public void SetLocation( double x, double y )
      {
      _x = x;
      _y = y;
      _tform.X = _x;
      _tform.Y = _y;
      }
    }
  }
