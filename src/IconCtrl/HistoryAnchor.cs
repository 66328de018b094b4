/*
 * Undoes and redoes changes to an Anchor. Commit saves only the value the subcode changes. Each
 * DoAnchor call swaps the saved value with the current one, so one entry moves back and forth on
 * repeated Undo and Redo. For Add and Delete, the branch named by the subcode reverses that
 * action, and Redo flips the subcode to reverse the reversal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
 
namespace IconCtrl
{
	//
	// Anchor history
	//
	public class HistoryAnchor : HistoryItem
	{
		//
		// Fields.
		//
		private HistorySubcode	m_subcode;
		private double	m_x;
		private double	m_y;
		private int		m_direction;
		private bool	m_ashandle;
		/// <summary>
		/// The parameter name, taken from the description; it is both the label and the key for
		/// GetParam/SetParam.
		/// </summary>
		private string	m_param;
		private string	m_value;

		//
		// Constructor.
		//
		public HistoryAnchor(BaseObj obj, HistorySubcode subcode, string description)
				: base(obj)
		{
			m_subcode = subcode;
			m_param = description;
		}

		//
		// Description property.
		//
		public override string Description
		{
			get
			{
				string	s = "";
				switch (m_subcode)
				{
				case HistorySubcode.Add:
					s = "Add Anchor";
					break;
				case HistorySubcode.Delete:
					s = "Delete Anchor";
					break;
				case HistorySubcode.Move:
					s = "Move Anchor";
					break;
				case HistorySubcode.Motion:
					s = "Set Anchor Direction";
					break;
				case HistorySubcode.Handle:
					s = "Set Anchor Handle";
					break;
				case HistorySubcode.Param:
					s = "Change Anchor " + m_param;
					break;
				case HistorySubcode.Insert:
					break;
				}
				return s;
			}
		}

		//
		// Commit.
		//
		public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
		{
			m_obj = obj;
			Anchor	anchor = m_obj as Anchor;
			// The base Commit is not called, so no type name or snapshot is stored, and Add and
			// Delete capture nothing here.
			if (subcode == HistorySubcode.Move)
			{
				m_x = anchor.X;
				m_y = anchor.Y;
			}
			else if (subcode == HistorySubcode.Motion)
			{
				m_direction = anchor.Direction;
			}
			else if (subcode == HistorySubcode.Handle)
			{
				m_ashandle = anchor.AsHandle;
			}
			else if (subcode == HistorySubcode.Param)
			{
				// Saves the position along with the value, because clearing a parameter may need
				// the position put back.
				m_value = anchor.GetParam(m_param);
				m_x = anchor.X;
				m_y = anchor.Y;
			}
		}

		//
		// Undo.
		//
		public override void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
			DoAnchor(iconctrl, m_subcode);
		}

		//
		// Redo.
		//
		public override void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
			HistorySubcode	subcode = m_subcode;
			// Flipping Add and Delete lets the same branches serve both directions.
			if (m_subcode == HistorySubcode.Add)
			{
				subcode = HistorySubcode.Delete;
			}
			else if (m_subcode == HistorySubcode.Delete)
			{
				subcode = HistorySubcode.Add;
			}
			DoAnchor(iconctrl, subcode);
		}

		//
		// Performs an anchor history.
		//
		private void DoAnchor(IconCtrl iconctrl, HistorySubcode subcode)
		{
			Anchor	anchor = m_obj as Anchor;
			// Branch that removes an anchor: Delete drops its tags first, then it leaves the list,
			// the XML and the panel.
			if (subcode == HistorySubcode.Add)
			{
				// the tags go off before the anchor leaves the canvas
				anchor.Delete();
				iconctrl.Anchors.Remove(anchor);
				iconctrl.AnchorList.RemoveChild(anchor.DataNode);
				iconctrl.IconPanel.Children.Remove(anchor);
				anchor.UpdateData("directinit", "false");
			}
			else if (subcode == HistorySubcode.Delete)
			{
				iconctrl.Anchors.Add(anchor);
				iconctrl.AnchorList.AppendChild(anchor.DataNode);
				iconctrl.IconPanel.Children.Add(anchor);
				anchor.RestoreTags();		// back on the canvas
			}
			else if (subcode == HistorySubcode.Move)
			{
				// Moves by the difference, then saves the current position for the next toggle;
				// saved (10,10) with the anchor at (15,12) moves it by (-5,-2) and saves (15,12).
				double	tmpx = anchor.X;
				double	tmpy = anchor.Y;
				anchor.Move(m_x - tmpx, m_y - tmpy);
				anchor.Drag(m_x - tmpx, m_y - tmpy);
				anchor.EndMove();
				m_x = tmpx;
				m_y = tmpy;
			}
			else if (subcode == HistorySubcode.Motion)
			{
				// The direction is swapped, and "directinit" is set to false in the data.
				int	tmpint = anchor.Direction;
				anchor.Direction = m_direction;
				anchor.UpdateData("directinit", "false");
				anchor.UpdateData("direction", m_direction.ToString());
				m_direction = tmpint;
			}
			else if (subcode == HistorySubcode.Handle)
			{
				bool	tmpbool = anchor.AsHandle;
				anchor.AsHandle = m_ashandle;
				anchor.UpdateData("handle", m_ashandle.ToString());
				m_ashandle = tmpbool;
			}
			else if (subcode == HistorySubcode.Param)
			{
				string	tmpstring = anchor.GetParam(m_param);
				double	tmpx = anchor.X;
				double	tmpy = anchor.Y;
				anchor.SetParam(m_param, m_value);
				anchor.UpdateData(m_param, m_value);
				// a side left without a parameter goes back to where it stood
				if (string.IsNullOrEmpty(anchor.GetParam(m_param.Substring(0, 1) + "param")))
				{
					if (m_param.StartsWith("x"))
					{
						anchor.AnchorX = m_x;
					}
					else
					{
						anchor.AnchorY = m_y;
					}
				}
				m_value = tmpstring;
				m_x = tmpx;
				m_y = tmpy;
			}
		}
	}
}
