/*
 * Wraps a WPF ellipse as an editable element and stores its geometry as a center and two radii, in
 * both device coordinates (_cx, _cy, _rx, _ry) and world coordinates (the _w fields).
 * Constructors, Update, ChangeValue, Modify, Move and Resize change the device fields. Refresh
 * then pushes those fields into the shape, into the transparent back ellipse used for
 * highlighting, and into the position node values. WcToDvc and DvcToWc convert between the two
 * sets through a ViewCoeff. GenXmlText and LoadXmlText touch only the world set, while GetXml,
 * GenXaml and GenSvg write the device set.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Globalization;

namespace IconCtrl
{
  public class Ellipse : Element
  {
    /// <summary>
    /// Device-space center and radii; the drawn box has its top-left at (_cx - _rx, _cy - _ry) and
    /// measures 2*_rx by 2*_ry.
    /// </summary>
    internal double _cx;
    internal double _cy;
    internal double _rx;
    internal double _ry;
    /// <summary>
    /// World-space counterparts, where the edge with the larger Y is _wcy + _wry (see SetCoordinate
    /// and GenXmlText).
    /// </summary>
    internal double _wcx;
    internal double _wcy;
    internal double _wrx;
    internal double _wry;
    /// <summary>
    /// Outline drawn behind the shape whose stroke color Highlight toggles between gold and
    /// transparent.
    /// </summary>
    private System.Windows.Shapes.Ellipse _back;
    /// <summary>
    /// Example: left 10, top 20, width 40, height 30 gives rx 20, ry 15 and center (30, 35); the
    /// five anchored slots match the five handles in AddHandles.
    /// </summary>
    public Ellipse(System.Windows.Shapes.Ellipse ellipse) : base(ellipse)
    {
      double x = Canvas.GetLeft(ellipse);
      double y = Canvas.GetTop(ellipse);
      double w = ellipse.Width;
      double h = ellipse.Height;
      _rx = w / 2.0;
      _ry = h / 2.0;
      _cx = x + _rx;
      _cy = y + _ry;
      AddBack();
      InitializeAnchored(5);
    }
    /// <summary>
    /// Point 0 is one corner, point 1 supplies the width through its X and point 2 the height
    /// through its Y, so the polyline needs at least three points; e.g. (50,10), (20,10), (50,40)
    /// gives w = -30, then x = 20, w = 30, h = 30, center (35, 25), radii 15 and 15.
    /// </summary>
    public Ellipse(System.Windows.Shapes.Polyline poly, bool nomap = false)
    {
      System.Windows.Shapes.Ellipse ellipse = new System.Windows.Shapes.Ellipse();
      double x = poly.Points[0].X;
      double y = poly.Points[0].Y;
      double w = poly.Points[1].X - x;
      double h = poly.Points[2].Y - y;
      if(w < 0)
      {
        x = poly.Points[1].X;
        w = -w;
      }
      if(h < 0)
      {
        y = poly.Points[2].Y;
        h = -h;
      }
      _rx = w / 2.0;
      _ry = h / 2.0;
      _cx = x + _rx;
      _cy = y + _ry;
      Canvas.SetLeft(ellipse, x);
      Canvas.SetTop(ellipse, y);
      ellipse.Width = w;
      ellipse.Height = h;
      if(nomap)
      {
        ellipse.Stroke = Brushes.Black;
      }
      else
      {
        ellipse.Stroke = MappedBrush("Color");
      }
      SetElement(ellipse);
      AddBack();
      InitializeAnchored(5);
    }
    /// <summary>
    /// The back ellipse is grown by half the stroke thickness on every side so its stroke band
    /// surrounds the shape's outline; inserting at index 0 draws it beneath later children.
    /// </summary>
    protected override void AddBack()
    {
      _back = new System.Windows.Shapes.Ellipse();
      Canvas.SetLeft(_back, _cx - _rx - _thickness/2.0);
      Canvas.SetTop(_back, _cy - _ry - _thickness / 2.0);
      _back.Width = _rx * 2.0 + _thickness;
      _back.Height = _ry * 2.0 + _thickness;
      _back.StrokeThickness = _thickness;
      _back.Stroke = Brushes.Transparent;
      Children.Insert(0, _back);
    }
    /// <summary>
    /// Uses the smaller X and the larger Y of two points; e.g. x = [10, 30], y = [5, 25] gives _wrx
    /// 10, _wry 10, _wcx 20, _wcy 15.
    /// </summary>
    public override void SetCoordinate(ref List<double> x, ref List<double> y)
    {
      double minx = x[0] < x[1] ? x[0] : x[1];
      double maxy = y[0] > y[1] ? y[0] : y[1];
      double w = System.Math.Abs(x[0] - x[1]);
      double h = System.Math.Abs(y[0] - y[1]);
      _wrx = w / 2;
      _wry = h / 2;
      _wcx = minx + _wrx;
      _wcy = maxy - _wry;
    }
    public override void Highlight(bool bOn, Handle handle)
    {
      if (bOn)
      {
        _back.Stroke = Brushes.Gold;
      }
      else
      {
        _back.Stroke = Brushes.Transparent;
      } 
    }
    public override bool GetCenterPoint(out double x, out double y)
    {
      x = _cx;
      y = _cy;
      return true;
    }
    /// <summary>
    /// Rotations turn the center and the corner (cx + rx, cy + ry) by 90 degrees about (cx, cy) and
    /// rebuild the radii from the turned offsets, which swaps them. Example: RotLeft with pivot
    /// (0,0), center (10,0), rx 4, ry 2 maps the center to (0,-10) and the corner (14,2) to
    /// (2,-14), giving rx 2 and ry 4. Flips move only the center because the ellipse is symmetric.
    /// Other commands change nothing but still refresh.
    /// </summary>
    public override void Modify(string command, double cx, double cy)
    {
      double x1 = _cx;
      double y1 = _cy;
      double x2 = _cx + _rx;
      double y2 = _cy + _ry;
      switch (command)
      {
        case "RotLeft":
          {
            double dx1 = x1 - cx;
            double dy1 = y1 - cy;
            double dx2 = x2 - cx;
            double dy2 = y2 - cy;
            x1 = cx + dy1;
            y1 = cy - dx1;
            x2 = cx + dy2;
            y2 = cy - dx2;
            _cx = x1;
            _cy = y1;
            _rx = System.Math.Abs(x2 - x1);
            _ry = System.Math.Abs(y2 - y1);
            break;
          }
        case "RotRight":
          {
            double dx1 = x1 - cx;
            double dy1 = y1 - cy;
            double dx2 = x2 - cx;
            double dy2 = y2 - cy;
            x1 = cx - dy1;
            y1 = cy + dx1;
            x2 = cx - dy2;
            y2 = cy + dx2;
            _cx = x1;
            _cy = y1;
            _rx = System.Math.Abs(x2 - x1);
            _ry = System.Math.Abs(y2 - y1);
            break;
          }
        case "FlipX":
          double new_cx = cx - (_cx - cx);
          _cx = new_cx;
          break;
        case "FlipY":
          double new_cy = cy - (_cy - cy);
          _cy = new_cy;
          break;
      };
      Refresh();
      RefreshHandles();
      UpdateValues(0, 0);
    }
    /// <summary>
    /// Handle order must match the _anchored indexes 0 to 4.
    /// </summary>
    public override void AddHandles()
    {
      AddHandle("Top", _cx, _cy - _ry, _anchored[0]);
      AddHandle("Bottom", _cx, _cy + _ry, _anchored[1]);
      AddHandle("Left", _cx - _rx, _cy, _anchored[2]);
      AddHandle("Right", _cx + _rx, _cy, _anchored[3]);
      AddHandle("Center", _cx, _cy, _anchored[4]);
    }
    /// <summary>
    /// Stroke and fill are stored as indexes returned by MatchProperty; the position node holds CX,
    /// CY, RX, RY as value1 to value4, which UpdateValues later overwrites in place.
    /// </summary>
    public override XmlNode GetXml(XmlDocument doc)
    {
      string stroke = GetStroke();
      string fill = GetFill("Ellipse");
      XmlNode node = base.GetXml(doc);
      AddAttribute(node, "type", "Ellipse");
      int s_n = MatchProperty(doc, "Stroke", stroke);
      int f_n = MatchProperty(doc, "Fill", fill);
      AddAttribute(node, "stroke", s_n.ToString());
      AddAttribute(node, "fill", f_n.ToString());
      AddAttribute(node, "arrowactive", "Collapsed");
      AddAttribute(node, "angleactive", "Collapsed");
      AddAttribute(node, "pointactive", "Collapsed");
      AddPositionNode();
      AddAttribute(_positionnode, "var1", "CX");
      AddAttribute(_positionnode, "value1", _cx.ToString());
      AddAttribute(_positionnode, "var2", "CY");
      AddAttribute(_positionnode, "value2", _cy.ToString());
      AddAttribute(_positionnode, "var3", "RX");
      AddAttribute(_positionnode, "value3", _rx.ToString());
      AddAttribute(_positionnode, "var4", "RY");
      AddAttribute(_positionnode, "value4", _ry.ToString());
      return node;
    }
    /// <summary>
    /// Rebuilds center and radii from the node's box attributes before the base class applies the
    /// rest of the node.
    /// </summary>
    public override void Update(XmlNode node)
    {
      double width = GetDouble(node, "Width");
      double height = GetDouble(node, "Height");
      double left = GetDouble(node, "Canvas.Left");
      double top = GetDouble(node, "Canvas.Top");
      _rx = width / 2.0;
      _ry = height / 2.0;
      _cx = left + _rx;
      _cy = top + _ry;
      Refresh();
      base.Update(node);
    }
    /// <summary>
    /// Requires _element to be a WPF Ellipse and _back to exist, so AddBack must have run first.
    /// </summary>
    private void Refresh()
    {
      System.Windows.Shapes.Ellipse ellipse = (System.Windows.Shapes.Ellipse)_element;
      Canvas.SetLeft(ellipse, _cx - _rx);
      Canvas.SetTop(ellipse, _cy - _ry);
      ellipse.Width = _rx * 2.0;
      ellipse.Height = _ry * 2.0;
      UpdateBack();
      UpdateValues(0,0);
    }
    /// <summary>
    /// Does nothing until GetXml has created the position node; dx and dy offset only the displayed
    /// center, never the radii.
    /// </summary>
    public override void UpdateValues(double dx, double dy)
    {
      if (_positionnode == null)
        return;
      _positionnode.Attributes["value1"].Value = (_cx + dx).ToString();
      _positionnode.Attributes["value2"].Value = (_cy + dy).ToString();
      _positionnode.Attributes["value3"].Value = _rx.ToString();
      _positionnode.Attributes["value4"].Value = _ry.ToString();
    }
    /// <summary>
    /// Value1 to Value4 stand for CX, CY, RX and RY. A non-numeric value returns a message and
    /// leaves all fields unchanged. A radius of zero or less also leaves them unchanged,
    /// re-displays the current values and returns a message. An empty string means the change was
    /// applied.
    /// </summary>
    public override string ChangeValue(string name, string value)
    {
      double val = 0;
      if (!double.TryParse(value, out val))
        return value + " is not a number.";
      if(name == "Value3" || name == "Value4")
      {
        if(val <= 0)
        {
          string tt = name == "Value3" ? "RX" : "RY";
          UpdateValues(0, 0);
          return tt + " must be positive.";
        }
      }
      if(name == "Value1")
      {
        _cx = val;
      }
      else if(name == "Value2")
      {
        _cy = val;
      }
      else if(name == "Value3")
      {
        _rx = val;
      }
      else if(name == "Value4")
      {
        _ry = val;
      }
      Refresh();
      RefreshHandles();
      return "";
    }
    /// <summary>
    /// Numbers are written with the invariant culture so the XAML always uses '.' as the decimal
    /// separator.
    /// </summary>
    public override string GenXaml(bool bCurrent, bool ResolveAnchor)
    {
      string xaml = "<Ellipse" +
        " Width=\"" + (_rx*2.0).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " Height=\"" + (_ry*2.0).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " Canvas.Top=\"" + (_cy-_ry).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " Canvas.Left=\"" + (_cx-_rx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        SimpleProperty() +
        ">";
      xaml += GradientFill("Ellipse");
      xaml += "</Ellipse>";
      return xaml;
    }
    /// <summary>
    /// A fill containing "Sphere" points at the gradient with id radial and sets stroke to none; a
    /// style stroke is still appended afterwards if _stroke is set and is neither "----" nor
    /// "None".
    /// </summary>
    public override string GenSvg()
    {
      string xml = "";
      bool grad = _fill.Contains("Sphere");
      xml += "<ellipse ";
      xml += "cx=\"" + _cx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      xml += "cy=\"" + _cy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      xml += "rx=\"" + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      xml += "ry=\"" + _ry.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
      if (grad)
      {
        xml += "stroke=\"none\" ";
        xml += "fill=\"url(#radial)\" ";
      }
      if (_stroke != null && _stroke != "----" && _stroke != "None")
      {
        xml += "style=\"stroke:" + _stroke + ";\" ";
      }
      xml += "/>";
      return xml;
    }
    /// <summary>
    /// X is the left edge and Y the edge with the larger Y; e.g. _wcx 20, _wcy 15, _wrx 10, _wry 10
    /// give X 10, Y 25, Width 20, Height 20.
    /// </summary>
    public override string GenXmlText()
    {
      string text = "<Ellipse" +
        " Width=\"" + (_wrx * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " Height=\"" + (_wry * 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " X=\"" + (_wcx - _wrx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        " Y=\"" + (_wcy + _wry).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"" +
        SimpleProperty() +
        ">";
      text += "</Ellipse>";
      return text;
    }
    /// <summary>
    /// Reverses GenXmlText: Y 25 with height 20 gives _wry 10 and _wcy 15.
    /// </summary>
    public override void LoadXmlText(string xml)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);
      XmlNode node = doc.DocumentElement;
      double x = GetDouble(node, "X");
      double y = GetDouble(node, "Y");
      double width = GetDouble(node, "Width");
      double height = GetDouble(node, "Height");
      _wrx = width / 2.0;
      _wry = height / 2.0;
      _wcx = x + _wrx;
      _wcy = y - _wry;
    }
    public override void GetBasePoint(out double x, out double y)
    {
      x = _cx;
      y = _cy;
    }
    /// <summary>
    /// Only widens the bounds the caller passes in, so the caller must seed them before calling
    /// this for each element.
    /// </summary>
    public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
    {
      if (_cx - _rx < minx) minx = _cx - _rx;
      if (_cx + _rx > maxx) maxx = _cx + _rx;
      if (_cy - _ry < miny) miny = _cy - _ry;
      if (_cy + _ry > maxy) maxy = _cy + _ry;
    }
    public override void Move(double dx, double dy)
    {
      _cx += dx;
      _cy += dy;
      base.Move(dx, dy);
      Refresh();
    }
    /// <summary>
    /// The pointer is first converted by RevConvCoord, then one radius becomes its distance from
    /// the fixed center along one axis, so the opposite edge moves symmetrically. The Center handle
    /// is ignored here because HandleMove treats it as a move.
    /// </summary>
    public override void Resize(ref string handle, double x, double y)
    {
      if(handle == "Center")
      {
        return;
      }
      RevConvCoord(ref x, ref y);
      System.Windows.Shapes.Ellipse ellipse = (System.Windows.Shapes.Ellipse)_element;
      if (handle == "Top" || handle == "Bottom")
      {
        _ry = System.Math.Abs(y - _cy);
      }
      else if (handle == "Left" || handle == "Right")
      {
        _rx = System.Math.Abs(x - _cx);
      }
      Canvas.SetLeft(ellipse, _cx - _rx);
      Canvas.SetTop(ellipse, _cy - _ry);
      ellipse.Width = _rx * 2.0;
      ellipse.Height = _ry * 2.0;
      UpdateBack();
      UpdateValues(0, 0);
    }
    private void UpdateBack()
    {
      Canvas.SetLeft(_back, _cx - _rx - _thickness / 2.0);
      Canvas.SetTop(_back, _cy - _ry - _thickness / 2.0);
      _back.Width = _rx * 2.0 + _thickness;
      _back.Height = _ry * 2.0 + _thickness;
    }
    /// <summary>
    /// A center drag only sets the first translate of the render transform as a preview; the stored
    /// geometry is unchanged until HandleMoveEnd.
    /// </summary>
    public override void HandleMove(string handle, double x, double y)
    {
      if(handle == "Center")
      {
        TransformGroup group = ((TransformGroup) RenderTransform);
        TranslateTransform move = (TranslateTransform) group.Children[0];
        move.X = x - _cx;
        move.Y = y - _cy;
        return;
      }
      Resize(ref handle, x, y);
    }
    /// <summary>
    /// Commits the preview offset through Move and zeroes the translate, so the shape is not
    /// shifted twice.
    /// </summary>
    public override void HandleMoveEnd(string handle)
    {
      if (handle == "Center")
      {
        TransformGroup group = ((TransformGroup) RenderTransform);
        TranslateTransform move = (TranslateTransform) group.Children[0];
        Move(move.X, move.Y);
        move.X = 0;
        move.Y = 0;
      }
    }
    /// <summary>
    /// Radii use the delta conversion, which carries no origin offset, while the center uses the
    /// full point conversion.
    /// </summary>
    public override void WcToDvc(ViewCoeff coeff)
    {
      coeff.WcToDvc(_wcx, _wcy, out _cx, out _cy);
      coeff.WcToDvcDelta(_wrx, out _rx);
      coeff.WcToDvcDelta(_wry, out _ry);
      Refresh();
      RefreshHandles();
    }
    public override void DvcToWc(ViewCoeff coeff)
    {
      coeff.DvcToWc(_cx, _cy, out _wcx, out _wcy);
      coeff.DvcToWcDelta(_rx, out _wrx);
      coeff.DvcToWcDelta(_ry, out _wry);
    }
  }
}
