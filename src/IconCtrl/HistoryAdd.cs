/*
 * Undoes and redoes adding or deleting an element on the current layer. The element appears in
 * three places: the layer's Children for drawing, its Elements list, and the node list of
 * iconctrl.ElementList. Commit for Delete records the element's position in each, so Undo can put
 * it back where it stood. Undo and Redo remove or reinsert the element in all three and call
 * Delete or RestoreTags so its anchor tags follow. Insert only changes the wording of the
 * description.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Collections.Generic;
 
namespace IconCtrl
{
	//
	// History entry for addition of new element or deletion of existing element.
	//
	public class HistoryAdd : HistoryItem
	{
		private HistorySubcode	m_subcode;
		private string m_description;
		/// <summary>
		/// Positions recorded before deletion: in Children, in Elements, and among the XML child
		/// nodes.
		/// </summary>
		private int		m_childindex;
		private int		m_elementindex;
		private int	m_elementlistindex;
		private XmlNode	m_savednode;

		//
		// Constructor.
		//
		public HistoryAdd(BaseObj obj, HistorySubcode subcode, string description)
				: base(obj)
		{
			m_subcode = subcode;
			m_description = description;
		}

		//
		// Description property.
		//
		public override string Description
		{
			get
			{
				// Reads, for example, "Delete Line", using the short type name from the base
				// Commit; Insert uses the given description in its place.
				string	s = "Add";
				string	of = base.m_name;
				switch (m_subcode)
				{
				case HistorySubcode.Add:
					s = "Add";
					break;
				case HistorySubcode.Insert:
					s = "Insert";
					of = m_description;
					break;
				case HistorySubcode.Delete:
					s = "Delete";
					break;
				}
				return s + " " + of;
			}
		}

		public override void Commit(IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode)
		{
			base.Commit(iconctrl, obj, subcode);
			// save xml data for 'Delete'
			if (m_subcode == HistorySubcode.Delete)
			{
				Element element = obj as Element;
				// IndexOf is taken at commit time, so a Delete must be committed while the element
				// is still on the layer.
				m_childindex = iconctrl.CurLayer.Children.IndexOf(element);
				m_elementindex = iconctrl.CurLayer.Elements.IndexOf(element);
				int	i = 0;
				m_elementlistindex = i;
				XmlDocument	doc = new XmlDocument();
				m_savednode = doc.ImportNode(element.DataNode, true);
				// search the xml for the node.
				foreach (XmlNode node in iconctrl.ElementList.ChildNodes)
				{
					if (node == element.DataNode)
					{
						m_elementlistindex = i;
						break;
					}
					++i;
				}
			}
		}

		public override void Append(BaseObj obj, HistorySubcode subcode)
		{
		}

		//
		// Undo.
		//
		public override void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
			Element	element = m_obj as Element;
			if (m_subcode == HistorySubcode.Add)
			{
				// Undoing an add removes the element from drawing, from the list and from the XML.
				iconctrl.CurLayer.Children.Remove(element);
				iconctrl.CurLayer.Elements.Remove(element);
				iconctrl.ElementList.RemoveChild(element.DataNode);
				element.Delete();		// its anchor tags go with it, as with a delete
			}
			else if (m_subcode == HistorySubcode.Delete)
			{
				element.RestoreTags();		// the anchor tags that the delete took off
				// Restores the saved positions in Children and Elements.
				iconctrl.CurLayer.Children.Insert(m_childindex, element);
				iconctrl.CurLayer.Elements.Insert(m_elementindex, element);
				// the element's own node goes back: its position, point and member nodes are in it
				int	i = 0;
				// Walks to the saved position; a saved index of 2 inserts before the current third
				// node, and a shorter list appends at the end.
				foreach (XmlNode node in iconctrl.ElementList.ChildNodes)
				{
					if (m_elementlistindex == i)
					{
						iconctrl.ElementList.InsertBefore(element.DataNode, node);
						return;
					}
					++i;
				}
				iconctrl.ElementList.AppendChild(element.DataNode);
			}
		}

		//
		// Redo.
		//
		public override void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
			Element	element = m_obj as Element;
			if (m_subcode == HistorySubcode.Add)
			{
				// Redoing an add appends at the end of each collection.
				element.RestoreTags();
				iconctrl.CurLayer.Children.Add(element);
				iconctrl.CurLayer.Elements.Add(element);
				iconctrl.ElementList.AppendChild(element.DataNode);
			}
			else if (m_subcode == HistorySubcode.Delete)
			{
				// Redoing a delete mirrors undoing an add.
				iconctrl.CurLayer.Children.Remove(element);
				iconctrl.CurLayer.Elements.Remove(element);
				iconctrl.ElementList.RemoveChild(element.DataNode);
				element.Delete();
			}
		}
	}
}
