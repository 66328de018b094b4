/*
 * Undoes and redoes geometric edits of a drawing element (move, resize, scale, flip, rotate) by
 * swapping snapshots. m_supplement holds an earlier snapshot whose class must match the element:
 * HistoryLine for Line, HistoryRectangle for Rectangle, and so on. Undo takes a fresh snapshot of
 * the current state, writes the held one back, and keeps the fresh one in its place, so Redo is
 * the very same swap. The snapshot classes only copy raw fields; each Undo branch then calls the
 * element's own Move with a zero offset, and a parent Group recomputes its size.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace IconCtrl
  {
  public class HistoryMove : HistoryItem
    {
    private HistorySubcode m_subcode;
    private string m_description;

    public HistoryMove( BaseObj obj, HistorySubcode subcode, string description ) : base(obj)
      {
      m_subcode = subcode;
      m_description = description;
      }

    /// <summary>
    /// Move and any unlisted subcode yield "Move"; Resize prefers the description given to the
    /// constructor. With m_name "Rectangle", a Resize with a null description reads "Resize
    /// Rectangle".
    /// </summary>
    public override string Description
      {
      get
        {
        string description = "Move";
        switch (m_subcode)
          {
          case HistorySubcode.Resize:
            if (m_description != null)
              description = m_description;
            else
              description = "Resize";
            break;
          case HistorySubcode.Scale: description = "Scale"; break;
          case HistorySubcode.FlipX: description = "Flip X"; break;
          case HistorySubcode.FlipY: description = "Flip Y"; break;
          case HistorySubcode.RotateLeft: description = "Rotate Left"; break;
          case HistorySubcode.RotateRight: description = "Rotate Right"; break;
          case HistorySubcode.Rotate180: description = "Rotate 180 Degrees"; break;
          }
        return description + " " + m_name;
        }
      }

    public override void Commit( IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode )
      {
      base.Commit(iconctrl, obj, subcode);
      }

    public override void Undo( IconCtrl iconctrl, ref List<string> modified )
      {
      // The cast of m_supplement in each branch throws if its snapshot class does not match the
      // element's type.
      if (m_obj is Line)
        {
        HistoryLine temp = new HistoryLine();
        temp.Save((Line)m_obj);
        ((HistoryLine)m_supplement).Restore((Line)m_obj);
        m_supplement = temp;
        ((Line)m_obj).Move(0, 0);
        }
      else if (m_obj is Rectangle)
        {
        HistoryRectangle temp = new HistoryRectangle();
        temp.Save((Rectangle)m_obj);
        ((HistoryRectangle)m_supplement).Restore((Rectangle)m_obj);
        m_supplement = temp;
        ((Rectangle)m_obj).Move(0, 0);
        }
      else if (m_obj is Ellipse )
        {
        HistoryEllipse temp = new HistoryEllipse();
        temp.Save((Ellipse)m_obj);
        ((HistoryEllipse)m_supplement).Restore((Ellipse)m_obj);
        m_supplement = temp;
        ((Ellipse)m_obj).Move(0, 0);
        }
      else if (m_obj is PolyElement)
        {
        HistoryPolygon temp = new HistoryPolygon();
        temp.Save((PolyElement)m_obj);
        ((HistoryPolygon)m_supplement).Restore((PolyElement)m_obj);
        m_supplement = temp;
        ((PolyElement)m_obj).Move(0, 0);
        ((PolyElement)m_obj).RestoreTags();
        }
      else if (m_obj is Path)
        {
        HistoryPath temp = new HistoryPath();
        temp.Save((Path)m_obj);
        ((HistoryPath)m_supplement).Restore((Path)m_obj);
        m_supplement = temp;
        ((Path)m_obj).Move(0, 0);
        }
      else if (m_obj is Text)
        {
        RestoreText();
        }
      else if (m_obj is Group)
        {
        Group group = (Group)m_obj;
        HistoryGroupObj temp = new HistoryGroupObj();
        temp.Save(group);
        ((HistoryGroupObj)m_supplement).Restore(group);
        m_supplement = temp;
        group.Move(0, 0);
        // For a scale, flip or rotate, the restored angle and scale are pushed into the rotate and
        // scale transforms and the handles are rebuilt. A plain move needs none of this, since it
        // leaves angle and scale unchanged.
        if (m_subcode != HistorySubcode.Move)
          {
          group._rform.Angle = group._angle;
          group._sform.ScaleX = group._scalex;
          group._sform.ScaleY = group._scaley;
          group.AddHandles();
          }
        }

      // A child's geometry changed, so its enclosing group recalculates its size.
      if (m_obj.Parent is Group)
        ((Group)m_obj.Parent).CalcSize(false);
      }

    public override void Redo( IconCtrl iconctrl, ref List<string> modified )
      {
      // The snapshot swap is symmetric, so redoing is the same operation as undoing.
      Undo(iconctrl, ref modified);
      }
    }

  public class HistoryObj
    {
    /// <summary>
    /// Keeps the list free of duplicates: adding "a" twice leaves it once.
    /// </summary>
    protected void AddToModified( ref List<string> modified, string spec )
      {
      if (!modified.Contains(spec))
        modified.Add(spec);
      }
    }

  public class HistoryLine : HistoryObj
    {
    private double _x1;
    private double _y1;
    private double _x2;
    private double _y2;

    public void Save( Line line )
      {
      _x1 = line._x1;
      _y1 = line._y1;
      _x2 = line._x2;
      _y2 = line._y2;
      }

    public void Restore( Line line )
      {
      line._x1 = _x1;
      line._y1 = _y1;
      line._x2 = _x2;
      line._y2 = _y2;
      }
    }

  public class HistoryRectangle : HistoryObj
    {
    private double _x;
    private double _y;
    private double _width;
    private double _height;

    public void Save( Rectangle rect )
      {
      _x = rect._x;
      _y = rect._y;
      _width = rect._width;
      _height = rect._height;
      }

    public void Restore( Rectangle rect )
      {
      rect._x = _x;
      rect._y = _y;
      rect._width = _width;
      rect._height = _height;
      }
    }

  public class HistoryEllipse : HistoryObj
    {
    private double _cx;
    private double _cy;
    private double _rx;
    private double _ry;

    public void Save( Ellipse ellipse )
      {
      _cx = ellipse._cx;
      _cy = ellipse._cy;
      _rx = ellipse._rx;
      _ry = ellipse._ry;
      }

    public void Restore( Ellipse ellipse )
      {
      ellipse._cx = _cx;
      ellipse._cy = _cy;
      ellipse._rx = _rx;
      ellipse._ry = _ry;
      }
    }

  public class HistoryPolygon : HistoryObj
    {
    private List<Point> _points;
    private List<string> _anchored;

    public void Save( PolyElement polygon )
      {
      // Copies into new lists, so later edits to the polygon's lists do not reach the snapshot.
      _anchored = new List<string>(polygon.Anchored);
      _points = new List<Point>();
      for (int cnt = 0; cnt < polygon._points.Count; cnt++)
        _points.Add(new Point(polygon._points[cnt].X, polygon._points[cnt].Y));
      }

    /// <summary>
    /// Here saved is the polygon's current point count, not the snapshot's. With 5 current points
    /// and a 3-point snapshot, two trailing points are deleted, the first three are overwritten and
    /// the nodes are refreshed. With 3 current and 5 saved, three are overwritten and two are added
    /// with AddPoint.
    /// </summary>
    public void Restore( PolyElement polygon )
      {
      int saved = polygon._points.Count;
      if (_points.Count != saved)
        polygon.Delete();         // other points, other handles: they leave their anchors, the marks retag them
      for (int cnt = _points.Count; cnt < saved; cnt++)
        polygon.DeletePoint(polygon._points[polygon._points.Count - 1]);
      for (int cnt = 0; cnt < _points.Count; cnt++)
        {
        // This skips indexes past the current count; those points are appended by AddPoint below.
        if (cnt < polygon._points.Count )
          {
          // Point is a value type, so the element is copied, changed and stored back into the
          // list.
          Point p = polygon._points[cnt];
          p.X = _points[cnt].X;
          p.Y = _points[cnt].Y;
          polygon._points[cnt] = p;
          }
        }
      if (_points.Count > saved)
        {
        for (int cnt = saved; cnt < _points.Count; cnt++)
          polygon.AddPoint(_points[cnt]);
        }
      else
        polygon.RefreshPointNodes();
      // Anchors are put back only when the count changed, because only then did Delete drop them.
      if (_points.Count != saved)
        polygon.Anchored = new List<string>(_anchored);     // the marks of the other point count
      }
    }

  public class HistoryPath : HistoryObj
    {
    private Point[] _points;
    private double _rx;
    private double _ry;
    private double _angle;
    private int _startangle;
    private int _endangle;

    public void Save( Path path )
      {
      _points = new Point[path._points.Length];
      for (int cnt = 0; cnt < path._points.Length; cnt++)
        _points[cnt] = new Point(path._points[cnt].X, path._points[cnt].Y);
      _rx = path._rx;
      _ry = path._ry;
      _angle = path._angle;
      _startangle = path._startangle;
      _endangle = path._endangle;
      }

    public void Restore( Path path )
      {
      // Loops over the path's current length, so the path must have as many points as when it was
      // saved. Array elements can be changed in place, unlike the list elements in HistoryPolygon.
      for (int cnt = 0; cnt < path._points.Length; cnt++)
        {
        path._points[cnt].X = _points[cnt].X;
        path._points[cnt].Y = _points[cnt].Y;
        }
      path._rx = _rx;
      path._ry = _ry;
      path._angle = _angle;
      path._startangle = _startangle;
      path._endangle = _endangle;
      }
    }

  public class HistoryText : HistoryObj
    {
    private double _x;
    private double _y;
    private string _text;
    private double _size;
    private double _width;
    private double _height;
    private int _alignment;
    private bool _bold;
    private bool _italic;
    private bool _underline;

    public void Save( Text text )
      {
      _x = text._x;
      _y = text._y;
      _text = text._text;
      _size = text._size;
      _width = text._width;
      _height = text._height;
      _alignment = text._alignment;
      _bold = text._bold;
      _italic = text._italic;
      _underline = text._underline;
      }

    /// <summary>
    /// Position and size fields are written directly. Content, font size, alignment and the styles
    /// go through the Text's own setters, and only when they differ from the current value.
    /// </summary>
    public void Restore( Text text )
      {
      text._x = _x;
      text._y = _y;
      if (text._text != _text)
        text.TextContent(_text);
      if (text._size != _size)
        text.TextSize(_size.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
      text._width = _width;
      text._height = _height;
      if (text._alignment != _alignment)
        {
        text._alignment = _alignment;
        string value = "Left";
        // Alignment 1 maps to "Center", 2 to "Right", and any other value to "Left".
        if (_alignment == 1)
          value = "Center";
        else if (_alignment == 2)
          value = "Right";
        text.ChangeProperty("Alignment", value, null, null);
        }
      if (text._bold != _bold)
        text.TextStyle("BoldText", _bold);
      if (text._italic != _italic)
        text.TextStyle("ItalicText", _italic);
      if (text._underline != _underline)
        text.TextStyle("UnderText", _underline);
      }
    }
  }
