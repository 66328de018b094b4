/*
 * Represents an editable curve of quadratic Bezier segments, kept in _points as a start point
 * followed by control/end pairs, so a valid list has an odd count. The points come from a Path's
 * geometry string or a Polyline's points. PointsToPath turns them into a frozen StreamGeometry
 * shared by the visible path and the transparent selection outline _back. GetData writes the same
 * points as M/Q path data for XAML and SVG. GetXml and AddHandles treat on-curve points, at even
 * indexes, as deletable once there is more than one segment, and DeletePoint removes such a point
 * together with a neighbouring control point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
  // 二次ベジェ曲線
  // M 始点  Q 制御点 座標 座標 Q 制御点 座標 座標 ... Q 制御点 座標 座標 と繰り返す。
  // ベジェ曲線のポイント数は奇数、（表示上はハンドル操作点の数は偶数になる）
  public class PolyCurve :  PolyElement
  {
    // _data berzier pathの属性　表示ではなくxmlからイコンをロードするときに使う。
    private string _data;

    /// <summary>
    /// A transparent copy of the curve drawn at the selection thickness; Highlight turns its stroke
    /// gold to show selection.
    /// </summary>
    private System.Windows.Shapes.Path _back;

    private System.Windows.Shapes.Path _path;

    public PolyCurve()
    {}

    public PolyCurve(System.Windows.Shapes.Path path)
      : base(path)
    {
      // Points are parsed before InitializeAnchored so it can allocate one anchor slot per point.
      ExtractAnchors();

      InitializeAnchored(_points.Count);

      // 選択枠
      AddBack();
    }

    public PolyCurve(System.Windows.Shapes.Polyline elem)
    {
      Initialize(elem);
    }

    protected void Initialize(System.Windows.Shapes.Polyline elem)
    {
      _path = new System.Windows.Shapes.Path();
      int nn = elem.Points.Count;

      // An even count is cut by one to keep the start-plus-pairs shape. Example: 6 polyline points
      // keep the first 5, giving 2 segments.
      if ((nn % 2) == 0)
      {
        nn--;
      }
      _points = new List<Point>();
      for (int ith = 0; ith < nn; ith++)
      {
        Point xy = new Point();
        xy.X = elem.Points[ith].X;
        xy.Y = elem.Points[ith].Y;
        _points.Add(xy);
      }
      // _back is still null here, so PointsToPath sets only _path; AddBack then shares its
      // geometry.
      PointsToPath(_path);
      _path.Stroke = elem.Stroke;
      _path.Fill = elem.Fill;
      _path.StrokeThickness = elem.StrokeThickness;
      _path.StrokeDashArray = elem.StrokeDashArray;
      SetElement(_path);

      // anchoredは_pointsと同数の数量を生成する。
      InitializeAnchored(_points.Count);

      // 選択枠
      AddBack();
    }

    protected override void AddBack()
    {
      System.Windows.Shapes.Path target = (System.Windows.Shapes.Path)_element;

      _back = new System.Windows.Shapes.Path();
      // Sharing Data keeps the outline on the curve's geometry until PointsToPath replaces both.
      _back.Data = target.Data;
      
      _back.StrokeThickness = _thickness;
      _back.Stroke = Brushes.Transparent;

      Children.Insert(0, _back);
    }

    public override void Highlight(bool bOn, Handle handle)
    {
      if (bOn == true)
      {
        _back.Stroke = Brushes.Gold;
      }
      else
      {
        _back.Stroke = Brushes.Transparent;
      }
    }

    protected void PointsToPath(System.Windows.Shapes.Path path)
    {
      StreamGeometry geom = new StreamGeometry();
      geom.FillRule = FillRule.EvenOdd;

      using (StreamGeometryContext ctx = geom.Open())
      {
        List<Point> tmp = new List<Point>();
        for (int i = 1; i < _points.Count; i++)
        {
          tmp.Add(_points[i]);
        }
        // The figure is filled and is closed only for a Cloud instance, so other curves end at
        // their last point.
        ctx.BeginFigure(
          new Point(_points[0].X, _points[0].Y),  // 多角形開始点
          true,
          (this is Cloud) ? true : false);

        // The points after the first are consumed in control/end pairs.
        ctx.PolyQuadraticBezierTo(tmp, true, false);
        
      }
      // Frozen geometry cannot be edited, so every change builds a new geometry here.
      geom.Freeze();
      path.Data = geom;
      if (_back != null)
      {
        _back.Data = geom;
      }
    }

    private void ExtractAnchors()
    {
      StreamGeometry geom = (StreamGeometry)((System.Windows.Shapes.Path)_element).Data;
      // The geometry's invariant-culture string is split back into numbers, so the M and Q letters
      // act only as separators.
      _data = geom.ToString(CultureInfo.InvariantCulture.NumberFormat);
      DataToPoints(_data, false);
    }

    private void DataToPoints(string data, bool world)
    {
      // Adjacent separators leave empty tokens, which NextToken skips; each point takes the next
      // two nonempty numbers as x and y.
      char[] delim = { ',', 'M', 'Q', ' ' };
      string[] token = data.Split(delim);
      int nn = token.Length / 2;
      _points = new List<Point>();
      int itoken = 0;
      for (int ith = 0; ith < nn; ith++)
      {
        Point xy = new Point();
        xy.X = Double.Parse(NextToken(ref token, ref itoken), CultureInfo.InvariantCulture.NumberFormat);
        xy.Y = Double.Parse(NextToken(ref token, ref itoken), CultureInfo.InvariantCulture.NumberFormat);
        _points.Add(xy);
      }
    }

    private string NextToken(ref string[] token, ref int ith)
    {
      while (string.IsNullOrEmpty(token[ith]))
      {
        ith++;
      }
      return token[ith++];
    }

    public override XmlNode GetXml(XmlDocument doc)
    {
      string stroke = GetStroke();
      string fill = GetFill("Path");
      XmlNode node = base.GetXml(doc);
      AddAttribute(node, "type", "Curve");
      AddElement(node, "Stroke", "None");
      int istroke = MatchProperty(doc, "Stroke", stroke);
      AddAttribute(node, "stroke", istroke.ToString());
      int ifill = MatchProperty(doc, "Fill", fill);
      AddAttribute(node, "fill", ifill.ToString());
      AddAttribute(node, "arrowactive", "Collapsed");
      AddAttribute(node, "angleactive", "Collapsed");
      AddAttribute(node, "valueactive", "Collapsed");

      // The point nodes are kept in order so DeletePoint can match the chosen node against them.
      _pointnodes = new List<XmlNode>();
      for (int ith = 0; ith < _points.Count; ith++)
      {
        XmlElement pointnode = doc.CreateElement("point");
        AddAttribute(pointnode, "name", "P" + ith.ToString());
        AddAttribute(pointnode, "x", _points[ith].X.ToString());
        AddAttribute(pointnode, "y", _points[ith].Y.ToString());
        string visibility = "Visible";
        // Control points (odd indexes) are never deletable, and with three points or fewer (a
        // single segment) no point is.
        if (ith % 2 == 1 || _points.Count <= 3)
        {
          visibility = "Collapsed";
        }
        AddAttribute(pointnode, "delete", visibility);
        node.AppendChild(pointnode);
        _pointnodes.Add(pointnode);
      }
      return node;
    }

    public override string GenXaml(bool bCurrent, bool ResolveAnchor)
    {
      string xaml = "<Path" + " Data=\"" + GetData() + "\"";
      xaml += SimpleProperty();
      xaml += ">";
      xaml += GradientFill("Path");
      xaml += "</Path>";
      return xaml;
    }

    // SVG path of the same quadratic Bezier data
    public override string GenSvg()
    {
      string svg = "<path d=\"" + GetData() + "\" ";
      // The stroke attribute is left out when no stroke is set or the stroke is "----" or "None";
      // fill is always none.
      if (_stroke != null && _stroke != "----" && _stroke != "None")
        svg += "stroke=\"" + ConvBinding(_stroke) + "\" ";
      return svg + "fill=\"none\"/>";
    }

    private string GetData()
    {
      string gdat = "M " + _points[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat)
        + "," + _points[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
      // Example: 5 points give (5-1)/2 = 2 segments, written as "M p0 Q p1 p2 Q p3 p4"; with an
      // even count the last point is not written.
      int nn = (_points.Count - 1) / 2;
      int ip = 1;
      for (int ic = 0; ic < nn; ic++)
      {
        gdat += " Q " + _points[ip].X.ToString(CultureInfo.InvariantCulture.NumberFormat)
         + "," + _points[ip++].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
        gdat += " " + _points[ip].X.ToString(CultureInfo.InvariantCulture.NumberFormat)
         + "," + _points[ip++].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
      }
      return gdat;
    }


    protected override void Refresh()
    {
      System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
      PointsToPath(path);
      UpdateValues(0, 0);
    }

    protected override void GetDimension()
    {
      _minx = 1.0E+30;
      _miny = 1.0E+30;
      _maxx = -1.0E+30;
      _maxy = -1.0E+30;
      // Only on-curve points are measured, so a bulge pulled out by a control point can lie
      // outside these bounds.
      for (int ith = 0; ith < _points.Count; ith+=2)
      {
        if (_points[ith].X < _minx)
        {
          _minx = _points[ith].X;
        }
        if (_points[ith].Y < _miny)
        {
          _miny = _points[ith].Y;
        }
        if (_points[ith].X > _maxx)
        {
          _maxx = _points[ith].X;
        }
        if (_points[ith].Y > _maxy)
        {
          _maxy = _points[ith].Y;
        }
      }
    }

    public override void AddHandles()
    {
      double xx = 0;
      double yy = 0;
      double bx = 0;
      double by = 0;
      for (int ith = 0; ith < _points.Count; ith++)
      {
        if (ith > 0)
        {
          // 重複点は採用しない。
          if ((Math.Abs(_points[ith].X - xx) < 0.00001) && (Math.Abs(_points[ith].Y - yy) < 0.00001))
          {
            continue;
          }

          if (ith % 2 == 1)
          {
            bx = (xx + _points[ith].X) / 2.0;
            by = (yy + _points[ith].Y) / 2.0;
          }
          else
          {
            // The extra handle sits at the average of the two midpoints, (P0+2*P1+P2)/4, which is
            // the curve's point at t=0.5. Example: P0 (0,0), P1 (2,4) and P2 (4,0) give midpoints
            // (1,2) and (3,2), so the handle is at (2,2).
            AddHandle("i" + ith.ToString(), (bx + (xx + _points[ith].X) / 2.0) / 2, (by + (yy + _points[ith].Y) / 2.0) / 2, null, 2);
          }
        }
        int fl = 0;
        // The flag is 1 for exactly the points GetXml marks deletable.
        if (ith % 2 == 0 && _points.Count > 3)
        {
          fl = 1;
        }

        AddHandle(ith.ToString(), xx = _points[ith].X, yy = _points[ith].Y, _anchored[ith], fl);
      }
      base.AddHandles();
    }

    // A handle drag (the mouse or an anchor) reshapes the curve as a polygon's does: PolyElement.Resize
    public override void HandleMove(string handle, double x, double y)
    {
      Resize(ref handle, x, y);
    }

    public override void DeletePoint(XmlNode node0)
    {
      int ith = 0;
      foreach (XmlNode node in _pointnodes)
      {
        if (node == node0)
        {
          // The neighbour removed with the point is the following node or, for the last point, the
          // preceding one, which also moves the removal index back by one.
          XmlNode node1 = node.NextSibling;
          if (node1 == null)
          {
            node1 = node.PreviousSibling;
            ith--;
          }

          _pointnodes.Remove(node);
          node.ParentNode.RemoveChild(node);

          _pointnodes.Remove(node1);
          node1.ParentNode.RemoveChild(node1);
          break;
        }
        ith++;
      }

      // ポイント属性を更新
      for (int i = 0; i < _pointnodes.Count; i++)
      {
        XmlNode node = _pointnodes[i];
        node.Attributes["name"].Value = "P" + i;
        if (_pointnodes.Count <= 3)
        {
          node.Attributes["delete"].Value = "Collapsed";
        }
      }

      // Example: among P0..P6, deleting P2 drops P2 and P3, so P1 becomes the control point
      // towards P4; deleting P6 drops P5 and P6.
      RemovePoint(ith);
    }

    protected override void RemovePoint(int ith)
    {
      // Two entries are removed at the same index, the point and the one that shifts into its
      // place, in both lists so anchors stay aligned with points.
      _points.RemoveAt(ith);
      _anchored.RemoveAt(ith);
      _points.RemoveAt(ith);
      _anchored.RemoveAt(ith);

      Delete();           // the old handles leave their anchors; the new ones take the tags
      ClearHandles();
      Refresh();
      RefreshHandles();
      RestoreTags();
    }

    public override void WcToDvc(ViewCoeff coeff)
    {
      // Screen points are rebuilt from the world points in _wpoints on each call, and the geometry
      // is then redrawn from them.
      _points = new List<Point>();
      for (int ic = 0; ic < _wpoints.Count; ic++)
      {
        double x1, y1;
        coeff.WcToDvc(_wpoints[ic].X, _wpoints[ic].Y, out x1, out y1);
        _points.Add(new Point(x1, y1));
      }
      PointsToPath((System.Windows.Shapes.Path)_element);
    }
  }
}
