/*
 * Undoes and redoes property changes on an Element. Commit saves the current value chosen by the
 * subcode: a named stroke or fill property, the arrow size of one end, or, for Text other than
 * Stroke, a full text snapshot. Undo swaps the saved and current values and then replaces the
 * element's XML node with a newly generated one. Because that swap works both ways, Redo calls
 * Undo again, except for adding and removing arrows, which save nothing and pass the opposite
 * flag.
 */
using System;
using System.Windows;
using System.Xml;
using System.Collections.Generic;
 
namespace IconCtrl
{
	//
	// History for changes of element properties.
	//
	public class HistoryChange : HistoryItem
	{
		//
		// Fields.
		//
		private HistorySubcode	m_subcode;
		/// <summary>
		/// Holds the property name for plain changes, or the saved arrow size for ArrowSize.
		/// </summary>
		private string			m_property;
		private string			m_value;
		private string			m_description;
		private bool			m_combo;

		//
		// Constructor.
		//
		public HistoryChange(BaseObj obj, HistorySubcode subcode, string description)
				: base(obj)
		{
			m_subcode = subcode;
			m_description = description;
			m_combo = false;
		}

		//
		// Description property.
		//
		public override string Description
		{
			get
			{
				string	s = "Change";
				switch (m_subcode)
				{
				case HistorySubcode.Stroke:
					s = "Change Stroke";
					m_combo = true;
					break;
				case HistorySubcode.Thickness:
					s = "Change Thickness";
					m_combo = true;
					break;
				case HistorySubcode.Dash:
					s = "Change Dash";
					break;
				case HistorySubcode.Fill:
					s = "Change Fill";
					m_combo = true;
					break;
				case HistorySubcode.Align:
					s = "Change Alignment";
					m_combo = true;
					break;
				case HistorySubcode.TextType:
					s = "Change Type";
					break;
				case HistorySubcode.TextContents:
					s = "Change Contents";
					break;
				case HistorySubcode.TextSize:
					s = "Change Size";
					break;
				case HistorySubcode.ArrowAdd:
					s = "Add Arrow";
					break;
				case HistorySubcode.ArrowRemove:
					s = "Remove Arrow";
					break;
				case HistorySubcode.ArrowSize:
					s = "Change Arrow Size";
					break;
				}
				return s + " " + base.m_name;
			}
		}

		public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
		{
			m_obj = obj;
			// Computes the short type name itself instead of calling the base Commit;
			// "IconCtrl.Line" loses its 9-character prefix and becomes "Line".
			base.m_name = obj.GetType().ToString();
			if (base.m_name.StartsWith("IconCtrl."))
			{
				base.m_name = base.m_name.Substring(9);
			}
			// Text uses the snapshot for every subcode except Stroke, which takes the property
			// path below.
			if (obj is Text && subcode != HistorySubcode.Stroke)
			{
				HistoryText	history = new HistoryText();
				history.Save(obj as Text);
				m_supplement = history;
			}
			else
			{
				Element	element = obj as Element;
				if (subcode == HistorySubcode.ArrowAdd ||
					subcode == HistorySubcode.ArrowRemove)
				{
				}
				else if (subcode == HistorySubcode.ArrowSize)
				{
					// m_description names the arrow end: "Start" selects the start, and any other
					// value the end.
					m_property = (m_obj as Element).GetArrowSize(
						(m_description == "Start") ? true : false);
				}
				else
				{
					switch (m_subcode)
					{
					case HistorySubcode.Stroke:
						m_property = "Stroke";
						break;
					case HistorySubcode.Thickness:
						m_property = "StrokeThickness";
						break;
					case HistorySubcode.Dash:
						m_property = "StrokeDash";
						break;
					case HistorySubcode.Fill:
						m_property = "Fill";
						break;
					}
					m_value = element.GetProperty(m_property);
				}
			}
		}

		//
		// Undo.
		//
		public override void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
			Element	element = m_obj as Element;
			if (element is Text && m_subcode != HistorySubcode.Stroke)
			{
				RestoreText();
			}
			else if (m_subcode == HistorySubcode.ArrowAdd ||
				m_subcode == HistorySubcode.ArrowRemove)
			{
				element.AddArrow(m_description, m_subcode == HistorySubcode.ArrowRemove);
			}
			else if (m_subcode == HistorySubcode.ArrowSize)
			{
				// Swaps the arrow size, so the next call restores the other one.
				string	temp = element.GetArrowSize(
						(m_description == "Start") ? true : false);
				element.ChangeArrowSize(m_description == "Start", m_property, true);
				m_property = temp;
			}
			else
			{
				// save current value.
				string	value = element.GetProperty(m_property);
				// restore the old value.
				element.ChangeProperty(m_property, m_value, iconctrl.GradientsNode, iconctrl.NSMGR);
				m_value = value;
			}
			// The XML is regenerated from the element and replaces the old node in its parent, so
			// the saved data matches the restored state.
			XmlNode	impnode = element.DataNode;
			XmlNode	outernode = element.GetXml(iconctrl.WholeList);
			impnode.ParentNode.ReplaceChild(outernode, impnode);
		}

		//
		// Redo.
		//
		public override void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
			if (m_subcode == HistorySubcode.ArrowAdd ||
				m_subcode == HistorySubcode.ArrowRemove)
			{
				(m_obj as Element).AddArrow(m_description,
					m_subcode == HistorySubcode.ArrowRemove ? false : true);
				XmlNode	impnode = (m_obj as Element).DataNode;
				XmlNode outernode = (m_obj as Element).GetXml(iconctrl.WholeList);
				impnode.ParentNode.ReplaceChild(outernode, impnode);
			}
			else
			{
				// Other subcodes swap values in Undo, so calling it again reapplies the change.
				Undo(iconctrl, ref modified);
			}
		}
	}
}
