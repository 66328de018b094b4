/*
 * Holds a snapshot of eleven numeric fields of a Group: the min/max extents, the _bx/_by and
 * _cx/_cy pairs, the two scale factors and the angle. Save copies them out of the group, and
 * Restore writes them back.
 */
namespace IconCtrl
  {
  public class HistoryGroupObj : HistoryObj
    {
    private double _minx;
    private double _miny;
    private double _maxx;
    private double _maxy;
    private double _bx;
    private double _by;
    private double _cx;
    private double _cy;
    private double _scalex;
    private double _scaley;
    private double _angle;

    public void Save( Group group )
      {
      _minx = group._minx;
      _miny = group._miny;
      _maxx = group._maxx;
      _maxy = group._maxy;
      _bx = group._bx;
      _by = group._by;
      _cx = group._cx;
      _cy = group._cy;
      _scalex = group._scalex;
      _scaley = group._scaley;
      _angle = group._angle;
      }

    /// <summary>
    /// Restore only assigns fields. The caller must bring the group's display in line, as
    /// HistoryMove.Undo does with Move(0, 0), the transforms and AddHandles.
    /// </summary>
    public void Restore( Group group )
      {
      group._minx = _minx;
      group._miny = _miny;
      group._maxx = _maxx;
      group._maxy = _maxy;
      group._bx = _bx;
      group._by = _by;
      group._cx = _cx;
      group._cy = _cy;
      group._scalex = _scalex;
      group._scaley = _scaley;
      group._angle = _angle;
      }
    }
  }
