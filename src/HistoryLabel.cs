/*
 * Undo/redo record for the LabelAt marker, covering its addition or a move. Commit stores the
 * marker object and its current location. For a move, Undo and Redo both swap the stored location
 * with the marker's present one, so one entry toggles back and forth. For an add, Undo removes the
 * label through IconCtrl and Redo restores that same object.
 */
using System.Collections.Generic;

namespace IconCtrl
  {
  public class HistoryLabel : HistoryItem
    {
    private HistorySubcode m_subcode;
    private double m_x;
    private double m_y;

    public HistoryLabel( BaseObj obj, HistorySubcode subcode ) : base(obj)
      {
      m_subcode = subcode;
      }

    public override string Description
      {
      get
        {
        // Subcodes other than Add and Move give an empty description.
        string description = "";
        switch (m_subcode)
          {
          case HistorySubcode.Add: description = "Add LabelAt"; break;
          case HistorySubcode.Move: description = "Move LabelAt"; break;
          }
        return description;
        }
      }

    /// <summary>
    /// The subcode argument is ignored; the constructor's subcode decides how Undo and Redo act.
    /// </summary>
    public override void Commit( IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode )
      {
      m_obj = obj;
      ((LabelAt)m_obj).GetLocation(out m_x, out m_y);
      }

    public override void Undo( IconCtrl iconctrl, ref List<string> modified )
      {
      LabelAt labelat = (LabelAt)m_obj;
      switch (m_subcode)
        {
        case HistorySubcode.Add:
          iconctrl.RemoveLabel();
          break;

        // If the stored location is (10,20) and the marker sits at (30,40), Undo moves it to
        // (10,20) and stores (30,40), so Redo moves it back.
        case HistorySubcode.Move:
          double x, y;
          labelat.GetLocation(out x, out y);
          labelat.SetLocation(m_x, m_y);
          m_x = x;
          m_y = y;
          break;
        }
      }

    public override void Redo( IconCtrl iconctrl, ref List<string> modified )
      {
      LabelAt labelat = (LabelAt)m_obj;
      switch (m_subcode)
        {
        case HistorySubcode.Add:
          iconctrl.RestoreLabel(labelat);
          break;

        case HistorySubcode.Move:
          double x, y;
          labelat.GetLocation(out x, out y);
          labelat.SetLocation(m_x, m_y);
          m_x = x;
          m_y = y;
          break;
        }
      }
    }
  }
