/*
 * Derives, stores and writes back the bounding range and rectangular fields of an icon described
 * under one XML node. Load reads the Range and Field children and the Xaml text, negating Y on the
 * way in. FieldNodes and SaveFields negate Y again on the way out, as text or as replacement Field
 * elements. CalcFields instead rebuilds the fields from the XAML shapes: GenPathGeometry turns
 * them into one geometry, and GetIntersection crosses its outline with horizontal scan lines whose
 * x extents are grouped into bands. Load must run first, since CalcFields rereads the Range node
 * that Load finds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
  public class IconField
  {
    /// <summary>
    /// When true, CalcFields negates the Range Y values as Load does; when false it takes them as
    /// stored.
    /// </summary>
    bool _kbase;
    string _xaml;
    XmlNode _rootnode;
    XmlNamespaceManager _nsmgr;
    /// <summary>
    /// The Range element found by Load; SaveFields writes into its attributes and CalcFields
    /// rereads it.
    /// </summary>
    XmlNode _rangenode;
    
    /// <summary>
    /// CalcFields sets _path and _pen and GetIntersection reads them, so GetIntersection works only
    /// inside or after a CalcFields call.
    /// </summary>
    System.Windows.Shapes.Path _path;
    Pen _pen;
    List<Rect> _rects;

    /// <summary>
    /// Range bounds in the Y-negated system: _maxy comes from the stored MinY and _miny from the
    /// stored MaxY.
    /// </summary>
    double _minx, _maxx, _miny, _maxy;

    public IconField(bool kbase, XmlNode rootnode, XmlNamespaceManager nsmgr)
    {
      _kbase = kbase;
      _rootnode = rootnode;
      _nsmgr = nsmgr;
      _rects = new List<Rect>();
    }

    public List<Rect> Rects
    {
      get { return _rects; }
    }

    public string Xaml
    {
      get { return _xaml; }
    }

    public void Load()
    {
      // Load needs a Range child; with none, _rangenode is null and GetDouble throws on it.
      _rangenode = _rootnode.SelectSingleNode("y:Range", _nsmgr);
      _minx = GetDouble(_rangenode, "MinX");
      _maxy = -GetDouble(_rangenode, "MinY");   // AQ->WC
      _maxx = GetDouble(_rangenode, "MaxX");
      _miny = -GetDouble(_rangenode, "MaxY");   // AQ->WC

      XmlNodeList fieldcol = _rootnode.SelectNodes("y:Field", _nsmgr);
      if (fieldcol.Count > 0)
      {
        foreach (XmlNode node in fieldcol)
        {
          double minx = GetDouble(node, "MinX");
          double maxy = -GetDouble(node, "MinY");   // AQ->WC
          double maxx = GetDouble(node, "MaxX");
          double miny = -GetDouble(node, "MaxY");   // AQ->WC
          // Example: stored MinX=1 MinY=2 MaxX=4 MaxY=5 gives a Rect at (1,-5) of size 3 by 3; its
          // Bottom -2 and Top -5 negate back to MinY 2 and MaxY 5 when saved.
          Rect rect = new Rect(minx, miny, maxx - minx, maxy - miny);
          _rects.Add(rect);
        }
      }

      XmlNode xamlnode = _rootnode.SelectSingleNode("y:Xaml", _nsmgr);
      if (xamlnode != null)
      {
        _xaml = xamlnode.InnerText;

        // Gradient Brushチェンジコメントを“未定義”に置換
        while (_xaml.IndexOf("<!-- Gradient") >= 0)
        {
          // Each pass replaces the first "<!-- Gradient" marker, through the first "-->" after it
          // (jth+3 skips those three characters), with a LightGray solid brush; the loop ends when
          // no marker is left.
          int ith = _xaml.IndexOf("<!-- Gradient");
          int jth = _xaml.Substring(ith).IndexOf("-->") + ith;
          string subst = "<SolidColorBrush Color=\"LightGray\"/>";
          _xaml = _xaml.Substring(0, ith) + subst + _xaml.Substring(jth+3);
        }
      }
    }

    public string FieldNodes()
    {
      string nodestring = "";
      // Writes the same values SaveFields does, but as unprefixed element text with one
      // CRLF-terminated element per line, Range first.
      nodestring += "<Range " + "MinX=\"" + _minx.ToString(CultureInfo.InvariantCulture.NumberFormat)
        + "\" " + "MinY=\"" + ((-_maxy).ToString(CultureInfo.InvariantCulture.NumberFormat))     // WC -> AQ 
        + "\" " + "MaxX=\"" + _maxx.ToString(CultureInfo.InvariantCulture.NumberFormat)
        + "\" " + "MaxY=\"" + ((-_miny).ToString(CultureInfo.InvariantCulture.NumberFormat))      // WC -> AQ
        + "\"/>\r\n";

      foreach (Rect rect in _rects)
      {
        nodestring += "<Field " + "MinX=\"" + rect.Left.ToString(CultureInfo.InvariantCulture.NumberFormat)
        + "\" " + "MinY=\"" + ((-rect.Bottom).ToString(CultureInfo.InvariantCulture.NumberFormat))   // WC -> AQ 
        + "\" " + "MaxX=\"" + rect.Right.ToString(CultureInfo.InvariantCulture.NumberFormat)
        + "\" " + "MaxY=\"" + ((-rect.Top).ToString(CultureInfo.InvariantCulture.NumberFormat))    // WC -> AQ
        + "\"/>\r\n";
      }
      return nodestring;
    }
    
    public void SaveFields(XmlDocument doc, string ns)
    {
      // いったんフィールドノードを削除する。
      XmlNodeList nodelist = _rootnode.SelectNodes("y:Field", _nsmgr);
      // Removing from last to first keeps the earlier entries of the list at their indexes while
      // nodes are being taken out.
      for (int i = nodelist.Count - 1; i >= 0; i--)
      {
        _rootnode.RemoveChild(nodelist[i]);
      }

      // The Range element must already carry all four attributes, because they are overwritten
      // here, not created.
      _rangenode.Attributes["MinX"].Value = _minx.ToString(CultureInfo.InvariantCulture.NumberFormat);
      _rangenode.Attributes["MinY"].Value = ((-_maxy).ToString(CultureInfo.InvariantCulture.NumberFormat));     // WC -> AQ 
      _rangenode.Attributes["MaxX"].Value = _maxx.ToString(CultureInfo.InvariantCulture.NumberFormat);
      _rangenode.Attributes["MaxY"].Value = ((-_miny).ToString(CultureInfo.InvariantCulture.NumberFormat));      // WC -> AQ

      XmlNode itr = _rangenode;
      foreach (Rect rect in _rects)
      {
        XmlElement newnode = doc.CreateElement("Field", ns);
        XmlAttribute attrib = doc.CreateAttribute("MinX");
        attrib.Value = rect.Left.ToString(CultureInfo.InvariantCulture.NumberFormat);
        newnode.Attributes.Append(attrib);
        attrib = doc.CreateAttribute("MinY");
        attrib.Value = ((-rect.Bottom).ToString(CultureInfo.InvariantCulture.NumberFormat));    // WC -> AQ 
        newnode.Attributes.Append(attrib);
        attrib = doc.CreateAttribute("MaxX");
        attrib.Value = rect.Right.ToString(CultureInfo.InvariantCulture.NumberFormat);
        newnode.Attributes.Append(attrib);
        attrib = doc.CreateAttribute("MaxY");
        attrib.Value = ((-rect.Top).ToString(CultureInfo.InvariantCulture.NumberFormat));     // WC -> AQ
        newnode.Attributes.Append(attrib);

        // itr follows the last inserted node, so the new Field elements sit directly after Range
        // in the order of _rects.
        _rootnode.InsertAfter(newnode, itr);
        itr = newnode;
      }
    }


    /// <summary>
    /// A missing attribute counts as 0. Values are parsed with the invariant culture, so the
    /// decimal separator is a point whatever the system locale.
    /// </summary>
    private double GetDouble(XmlNode node, string attrib)
    {
      if (node.Attributes[attrib] == null)
      {
        return 0;
      }
      return Double.Parse(node.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
    }



    public void CalcFields()
    {
      // The fields are rebuilt from scratch, and the range is replaced by the scanned extents when
      // at least one scan line meets the shape.
      _rects.Clear();

      // The thin pen widens both the shape and each scan line, so intersections are taken with the
      // shape's outline, not its fill.
      _pen = new Pen(Brushes.Black, 0.01);

      double miny, maxy;
      if (_kbase)
      {
        maxy = -GetDouble(_rangenode, "MinY");
        miny = -GetDouble(_rangenode, "MaxY");
      }
      else
      {
        miny = GetDouble(_rangenode, "MinY");
        maxy = GetDouble(_rangenode, "MaxY");
      }

      GenPathGeometry(_xaml);

      double minx = 1.0E+20;
      double lowy = 1.0E+20;
      double maxx = -1.0E+20;
      double highy = -1.0E+20;

      double xmin = 0, xmax = 0;
      int row = 0;
      int fromrow = 0;
      double yfrom = 0;
      double yto = 0;
      double xmin1 = 0, xmax1 = 0;
      double yb = 1;
      // The scan step is one unit, or half a unit when the range is under 20 units tall; scanning
      // runs 20 units past each end of the range.
      if (maxy - miny < 20)
      {
        yb = 0.5;
      }
      int NUM_ROW = 6;
      for (double y = miny - 20; y <= maxy + 20; y += yb)
      {
        xmin1 = 1000;
        xmax1 = -1000;
        // The line runs from x=-1000 to 1000, and xmin1/xmax1 are seeded at the opposite ends, so
        // GetIntersection can only narrow them to the leftmost and rightmost crossings.
        if (GetIntersection(-1000, y, 1000, y, ref xmin1, ref xmax1, false))
        {
          if (xmin1 < minx)
          {
            minx = xmin1;
          }
          if (xmax1 > maxx)
          {
            maxx = xmax1;
          }
          if (y < lowy)
          {
            lowy = y;
          }
          if (y > highy)
          {
            highy = y;
          }
          // row counts only the scan lines that hit the shape; the first of these opens the first
          // band.
          if (row == 0)
          {
            xmin = xmin1;
            xmax = xmax1;
            yfrom = y;
            fromrow = row;
          }
          else if (xmin != xmin1 || xmax != xmax1)
          {
            if (Math.Abs((xmax - xmin) - (xmax1 - xmin1)) > yb * 10 || row - fromrow >= NUM_ROW)
            {
              Rect rect;
              if ((xmax1 - xmin1) > (xmax - xmin))
              {
                // 一つ前の行までの領域を矩形とする。
                if (row - fromrow > NUM_ROW)
                {
                  // A band longer than NUM_ROW rows keeps its own width and ends one row back; the
                  // next loop step then rescans this same line, which starts the new band with
                  // unchanged extents.
                  y -= yb;
                  rect = new Rect(xmin, yfrom, xmax - xmin, y - yfrom);
                }
                else
                {
                  // Otherwise the short band takes the wider extents of the new line, so it covers
                  // the place where the shape grows.
                  rect = new Rect(xmin1, yfrom, xmax1 - xmin1, y - yfrom);
                }
              }
              else
              {
                // When the new line is narrower, the band keeps its own wider extents up to this
                // line.
                rect = new Rect(xmin, yfrom, xmax - xmin, y - yfrom);
              }
              _rects.Add(rect);
              xmin = xmin1;
              xmax = xmax1;
              yfrom = y;
              fromrow = row;
            }
          }
          yto = y;
          row++;
        }
      }
      // Overall extents come from every hit line: x from the crossings, and y from the scan
      // positions themselves.
      if (row > 0)
      {
        _minx = minx;
        _maxx = maxx;
        _miny = lowy;
        _maxy = highy;
      }

      // Bottom
      if (Math.Abs(yto - yfrom) > 0.01)
      {
        // The last band is closed here, stretched down to at least the range's maxy.
        if (yto < maxy)
        {
          yto = maxy;
        }
        Rect rect;
        // xmin1/xmax1 hold the final scan line. When that line missed, they stay at 1000 and
        // -1000, a negative width, so the band's own extents are used.
        if ((xmax1 - xmin1) > (xmax - xmin))
        {
          rect = new Rect(xmin1, yfrom, xmax1 - xmin1, yto - yfrom);
        }
        else
        {
          rect = new Rect(xmin, yfrom, xmax - xmin, yto - yfrom);
        }
        _rects.Add(rect);
      }
    }

    /// <summary>
    /// Crosses the widened shape with a widened line and stretches minx/maxx in place to the bounds
    /// of every resulting piece; ypos picks the pieces' Top/Bottom instead of Left/Right. Returns
    /// false, leaving both values untouched, when nothing overlaps.
    /// </summary>
    bool GetIntersection(double x1, double y1, double x2, double y2, ref double minx, ref double maxx, bool ypos)
    {
      LineGeometry lines = new LineGeometry();
      lines.StartPoint = new Point(x1, y1);
      lines.EndPoint = new Point(x2, y2);

      PathGeometry geom1 = _path.Data.GetWidenedPathGeometry(_pen);
      PathGeometry geom2 = lines.GetWidenedPathGeometry(_pen);

      CombinedGeometry intersection = new CombinedGeometry(GeometryCombineMode.Intersect, geom1, geom2);
      var intersectionshape = intersection.GetFlattenedPathGeometry();
      if (intersectionshape.Figures.Count == 0) return false;
      
      // いくつかのフィギュアになることがある
      for (int ith = 0; ith < intersectionshape.Figures.Count; ith++)
      {
        PathGeometry geom = new PathGeometry(
          new PathFigure[] { intersectionshape.Figures[ith] });
        Rect rect = geom.Bounds;
        if (ypos)
        {
          if (rect.Top < minx)
          {
            minx = rect.Top;
          }
          if (rect.Bottom > maxx)
          {
            maxx = rect.Bottom;
          }
        }
        else
        {
          if (rect.Left < minx)
          {
            minx = rect.Left;
          }
          if (rect.Right > maxx)
          {
            maxx = rect.Right;
          }
        }
      }
      return true;
    }
    
    void GenPathGeometry(string xamlcode)
    {
      XmlDocument xmldoc = new XmlDocument();
      // Wrapping the text in <root> lets several top-level shape elements parse as one document;
      // elements with other names are ignored.
      xmldoc.LoadXml("<root>" + xamlcode + "</root>");
      var shape = new GeometryGroup();
      foreach (XmlNode rootnode in xmldoc.DocumentElement.ChildNodes)
      {
        switch (rootnode.Name)
        {
          // Polygon and Polyline both become chains of segments between consecutive points; only
          // their outlines matter for the scan.
          case "Polygon": AddPolygon(shape, rootnode); break;
          case "Polyline": AddPolygon(shape, rootnode); break;
          case "Rectangle": AddRectangle(shape, rootnode); break;
          case "Line": AddLine(shape, rootnode); break;
          case "Ellipse": AddEllipse(shape, rootnode); break;
          case "Path": AddPath(shape, rootnode); break;
        }
      }
      _path = new System.Windows.Shapes.Path();
      _path.Stroke = Brushes.Black;
      _path.StrokeThickness = 0.2;
      _path.Fill = Brushes.Gray;
      _path.Data = shape;
    }

    private void AddLine(GeometryGroup gg, XmlNode root)
    {
      LineGeometry geom = new LineGeometry();
      double x1 = Double.Parse(root.Attributes["X1"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double y1 = Double.Parse(root.Attributes["Y1"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double x2 = Double.Parse(root.Attributes["X2"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double y2 = Double.Parse(root.Attributes["Y2"].Value, CultureInfo.InvariantCulture.NumberFormat);
      geom.StartPoint = new Point(x1, y1);
      geom.EndPoint = new Point(x2, y2);
      gg.Children.Add(geom);
    }
    private void AddRectangle(GeometryGroup gg, XmlNode root)
    {
      RectangleGeometry geom = new RectangleGeometry();
      double x1 = Double.Parse(root.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double y1 = Double.Parse(root.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double w = Double.Parse(root.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double h = Double.Parse(root.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat);
      geom.Rect = new Rect(x1, y1, w, h);
      gg.Children.Add(geom);
    }
    private void AddEllipse(GeometryGroup gg, XmlNode root)
    {
      EllipseGeometry geom = new EllipseGeometry();
      double x1 = Double.Parse(root.Attributes["Canvas.Left"].Value, CultureInfo.InvariantCulture.NumberFormat);
      double y1 = Double.Parse(root.Attributes["Canvas.Top"].Value, CultureInfo.InvariantCulture.NumberFormat);
      // Example: Canvas.Left 2, Top 4, Width 6, Height 2 give radii 3 and 1 around the centre
      // (5,5).
      double w = Double.Parse(root.Attributes["Width"].Value, CultureInfo.InvariantCulture.NumberFormat) / 2;
      double h = Double.Parse(root.Attributes["Height"].Value, CultureInfo.InvariantCulture.NumberFormat) / 2;
      geom.Center = new Point(x1 + w, y1 + h);
      geom.RadiusX = w;
      geom.RadiusY = h;
      gg.Children.Add(geom);
    }

    private void AddPolygon(GeometryGroup gg, XmlNode root)
    {
      char[] delim = { ' ' };
      // Points holds space-separated "x,y" pairs, and empty entries from repeated spaces are
      // skipped. Example: "0,0 4,0 4,3" yields segments (0,0)-(4,0) and (4,0)-(4,3).
      string[] strpoints = root.Attributes["Points"].Value.Split(delim);

      char[] delip = { ',' };
      double x1, y1;
      double prevx = 0; double prevy = 0;
      int count = 0;
      foreach (string pxy in strpoints)
      {
        if (!string.IsNullOrEmpty(pxy))
        {
          string[] token = pxy.Split(delip);
          x1 = Double.Parse(token[0], CultureInfo.InvariantCulture.NumberFormat);
          y1 = Double.Parse(token[1], CultureInfo.InvariantCulture.NumberFormat);
          if (count++ > 0)
          {
            LineGeometry geom = new LineGeometry();
            geom.StartPoint = new Point(prevx, prevy);
            geom.EndPoint = new Point(x1, y1);
            gg.Children.Add(geom);
          }
          prevx = x1;
          prevy = y1;
        }
      }
    }

    private void AddPath(GeometryGroup gg, XmlNode root)
    {
      // The Path is wrapped in a Canvas carrying the WPF presentation namespace so XamlReader can
      // parse it, including its Data string; only the parsed Path's geometry is kept.
      string sxaml = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">";
      sxaml += root.OuterXml;
      sxaml += "</Canvas>";

      MemoryStream stream = new MemoryStream();
      StreamWriter writer = new StreamWriter(stream);
      writer.Write(sxaml);
      writer.Flush();
      stream.Position = 0;

      Canvas canvas = XamlReader.Load(stream) as Canvas;
      System.Windows.Shapes.Path path = canvas.Children[0] as System.Windows.Shapes.Path;
      Geometry geom = path.Data;
      gg.Children.Add(geom);
    }


  }
}
