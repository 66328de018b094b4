/*
 * Base class for undo steps. Commit stores the object, its short type name, and a snapshot of its
 * shape kept in m_supplement. Undo, Redo and Append do nothing here; subclasses override them.
 * RestoreText swaps the stored text snapshot with the current state, so calling it again goes
 * back.
 */
using System;
using System.Windows;
using System.Collections.Generic;
 
namespace IconCtrl
{
	//
	// Base class for history items.
	//
	public class HistoryItem : HistoryObj
	{
		//
		// Fields.
		//
		protected int			m_class;
		protected string		m_name;
		protected BaseObj		m_obj;
		protected HistoryObj	m_supplement;

		//
		// Constructor.
		//
		public HistoryItem()
		{
		}

		//
		// Constructor.
		//	obj : Processed object.
		//
		public HistoryItem(BaseObj obj)
		{
			m_class = 0;
		}

		/// <summary>
		/// The base class has no description.
		/// </summary>
		public virtual string Description
		{
			get { return null; }
		}

		//
		// Commits the current state.
		//	obj : processed object.
		//	subcode : subcommand.
		//
		public virtual void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
		{
			if (obj == null)
			{
				return;
			}
			m_obj = obj;
			// The type name with the "IconCtrl." prefix removed, used in descriptions.
			m_name = obj.GetType().ToString();
			if (m_name.StartsWith("IconCtrl."))
			{
				m_name = m_name.Substring(9);
			}
			// The first matching type wins, so a class derived from an earlier one in this chain
			// gets that earlier snapshot.
			if (obj is Line)
			{
				HistoryLine	history = new HistoryLine();
				history.Save(obj as Line);
				m_supplement = history;
			}
			else if (obj is Rectangle)
			{
				HistoryRectangle	history = new HistoryRectangle();
				history.Save(obj as Rectangle);
				m_supplement = history;
			}
			else if (obj is Ellipse)
			{
				HistoryEllipse	history = new HistoryEllipse();
				history.Save(obj as Ellipse);
				m_supplement = history;
			}
			else if (obj is PolyElement)
			{
				HistoryPolygon	history = new HistoryPolygon();
				history.Save(obj as PolyElement);
				m_supplement = history;
			}
			else if (obj is Path)
			{
				HistoryPath	history = new HistoryPath();
				history.Save(obj as Path);
				m_supplement = history;
			}
			else if (obj is Text)
			{
				HistoryText	history = new HistoryText();
				history.Save(obj as Text);
				m_supplement = history;
			}
			else if (obj is Group)
			{
				HistoryGroupObj	history = new HistoryGroupObj();
				history.Save(obj as Group);
				m_supplement = history;
			}
		}

		//
		// Append multiple history items.
		//
		public virtual void Append(BaseObj obj, HistorySubcode subcode)
		{
		}

		//
		// Undoes the operation.
		//
		public virtual void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
		}

		//
		// redoes the cancelled operation.
		//
		public virtual void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
		}

		//
		// Restore text from history.
		//
		protected void RestoreText()
		{
			// The current state is saved before the old one is restored and then kept as the new
			// snapshot; m_supplement must hold a HistoryText.
			Text	text = m_obj as Text;
			HistoryText	history = new HistoryText();
			history.Save(text);
			(m_supplement as HistoryText).Restore(text);
			m_supplement = history;
			text.ResetPosition();
		}

		//
		// Swaps the arguments.
		//
		protected void Swap(ref float x, ref float y)
		{
			float	t = x;
			x = y;
			y = t;
		}
	}
}
