/*
 * Keeps one undo step. Commit makes the HistoryItem subclass that matches the code and lets it
 * capture the state it needs, and Undo and Redo pass straight on to that item. With append set,
 * the object is added to the item already held, so a multi-part action is recorded as one step.
 */
using System.Collections.Generic;
 
namespace IconCtrl
{
	//
	// Class for Undo/Redo operations.
	//
	public class History
	{
		private HistoryCode	m_type;
		private HistoryItem	m_item;

		//
		// Constructor
		//
		public History()
		{
			m_item = null;
		}

		//
		// HistoryItem property.
		//
		public HistoryItem Item
		{
			get
			{
				return m_item;
			}
		}

		//
		// Commits the history item.
		//
		public bool Commit(HistoryCode type, HistorySubcode subcode, BaseObj obj, string description,
			IconCtrl iconctrl, bool append = false)
		{
			// Appending needs an earlier Commit to have set m_item; the type and the existing item
			// stay unchanged.
			if (append == true)
			{
				m_item.Append(obj, subcode);
				return true;
			}
			m_type = type;
			switch (type)
			{
			case HistoryCode.Group:
				m_item = new HistoryGroup(description, false);
				break;
			case HistoryCode.Grouping:
				m_item = new HistoryGrouping(obj, subcode);
				break;
			case HistoryCode.Add:
			// Adding and deleting share one item class, and the subcode tells them apart.
			case HistoryCode.Delete:
				m_item = new HistoryAdd(obj, subcode, description);
				break;
			case HistoryCode.Move:
				m_item = new HistoryMove(obj, subcode, description);
				break;
			case HistoryCode.Change:
				m_item = new HistoryChange(obj, subcode, description);
				break;
			case HistoryCode.ZIndex:
				m_item = new HistoryZIndex(obj, subcode);
				break;
			case HistoryCode.Port:
				m_item = new HistoryPort(obj, subcode);
				break;
			case HistoryCode.Label:
				m_item = new HistoryLabel(obj, subcode);
				break;
			case HistoryCode.Anchor:
				m_item = new HistoryAnchor(obj, subcode, description);
				break;
			}
			// The item captures its state right after it is created; the result tells whether an
			// item is now held.
			if (m_item != null)
				m_item.Commit(iconctrl, obj, subcode);
			return m_item != null;
		}

		//
		// Undoes the last history item.
		//
		public void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
			// With nothing committed, undo does nothing.
			if (m_item == null)
				return;
			m_item.Undo(iconctrl, ref modified);
		}

		//
		// Redoes the cancelled history item.
		//
		public void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
			if (m_item == null)
			{
				return;
			}
			m_item.Redo(iconctrl, ref modified);
		}

		//
		// Description property.
		//
		public string Description
		{
			get
			{
				if (m_item != null)
					return m_item.Description;
				// Empty text when no step is held.
				return "";
			}
		}
	}
}
