/*
 * Bundles several History entries under one name so they undo and redo as a single step. Redo
 * replays them in the order they were added. Undo normally replays them last to first, but a group
 * built with reverse set undoes them first to last.
 */
using System.Collections.Generic;
using System.Windows;

namespace IconCtrl
  {
  public class HistoryGroup : HistoryItem
    {
    private List<History> m_list;
    private bool m_reverse;

    public HistoryGroup( string name, bool reverse )
      {
      m_name = name;
      m_reverse = reverse;
      m_list = new List<History>();
      }

    public override string Description
      {
      get
        {
        return m_name;
        }
      }

    public bool Empty { get { return (m_list.Count == 0); } }
    /// <summary>
    /// Returns null for an empty group rather than throwing.
    /// </summary>
    public History GetLast
      {
      get
        {
        if (m_list.Count == 0) return null;
        return m_list[m_list.Count - 1];
        }
      }

    public void SetDescription( string description )
      {
      m_name = description;
      }

    public void Add( History history )
      {
      m_list.Add(history);
      }

    /// <summary>
    /// With entries A then B, reverse true calls A.Undo then B.Undo; reverse false calls B.Undo
    /// then A.Undo.
    /// </summary>
    public override void Undo( IconCtrl iconctrl, ref List<string> modified )
      {
      if (m_reverse)
        {
        foreach (History history in m_list)
          history.Undo(iconctrl, ref modified);
        }
      else
        {
        for (int cnt = m_list.Count - 1; cnt >= 0; cnt--)
          m_list[cnt].Undo(iconctrl, ref modified);
        }
      }

    public override void Redo( IconCtrl iconctrl, ref List<string> modified )
      {
      foreach (History history in m_list)
        history.Redo(iconctrl, ref modified);
      }
    }
  }
