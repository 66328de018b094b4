/*
 * Undoes and redoes grouping, ungrouping and deleting a group member. For Group and Ungroup,
 * Commit saves the group's parent (null at the top level) and its members, and DoGroup either
 * dissolves the group or rebuilds it from those members. For Delete, Commit only stores the
 * member; Append, called with the parent group before the member is removed, records where the
 * member stood. Redo flips Group and Ungroup so DoGroup reverses itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Xml;

namespace IconCtrl
{
	//
	// History for element grouping.
	//
	public class HistoryGrouping : HistoryItem
	{
		//
		// Fields
		//
		private HistorySubcode	m_subcode;
		private List<Element>	m_members;
		private Group			m_parent;
		private int				m_childindex;
		private int				m_memberindex;
		private XmlNode			m_savednode;

		//
		// Constructor.
		//
		public HistoryGrouping(BaseObj obj, HistorySubcode subcode)
				: base(obj)
		{
			m_subcode = subcode;
			m_members = new List<Element>();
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
				case HistorySubcode.Group:
					s = "Group";
					break;
				case HistorySubcode.Ungroup:
					s = "Ungroup";
					break;
				case HistorySubcode.Delete:
					s = "Delete Group Member";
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
			// this handles group addition and ungrouping.
			base.Commit(iconctrl, obj, subcode);
			// A member deletion stops here; m_parent and the indexes come from Append.
			if (subcode == HistorySubcode.Delete)
			{
				return;
			}
			Group	group = m_obj as Group;
			m_parent = group.Parent;
			foreach (Element element in group.Members)
			{
				m_members.Add(element);
			}
		}

		//
		// Append.
		//
		public override void Append(BaseObj obj, HistorySubcode subcode)
		{
			// handles deletion of group member
	 		m_parent = obj as Group;
			// IndexOf runs here, so the member must still be in the group when Append is called.
			m_childindex = m_parent.Children.IndexOf(m_obj as Element);
			m_memberindex = m_parent.Members.IndexOf(m_obj as Element);
			XmlDocument	doc = new XmlDocument();
			m_savednode = doc.ImportNode((m_obj as Element).DataNode, true);
		}

		//
		// Undo.
		//
		public override void Undo(IconCtrl iconctrl, ref List<string> modified)
		{
			if (m_subcode == HistorySubcode.Delete)
			{
				Element	element = m_obj as Element;
				m_parent.Children.Insert(m_childindex, element);
				m_parent.Members.Insert(m_memberindex, element);
				// The group's size is recomputed after the member returns.
				m_parent.CalcSize(false);
				// the member's own node goes back, the one its position and point nodes are in
				int	i = 0;
				// Walks to the saved member index among the group's XML children; if the list is
				// shorter, the node is appended.
				foreach (XmlNode node in m_parent.DataNode.ChildNodes)
				{
					if (m_memberindex == i)
					{
						m_parent.DataNode.InsertBefore(element.DataNode, node);
						return;
					}
					++i;
				}
				m_parent.DataNode.AppendChild(element.DataNode);
			}
			else
			{
				DoGroup(iconctrl, m_subcode);
			}
		}

		//
		// Redo.
		//
		public override void Redo(IconCtrl iconctrl, ref List<string> modified)
		{
			if (m_subcode == HistorySubcode.Delete)
			{
				Element	element = m_obj as Element;
				m_parent.Children.Remove(element);
				m_parent.Members.Remove(element);
				m_parent.DataNode.RemoveChild(element.DataNode);
				m_parent.CalcSize(false);
			}
			else
			{
				// Redo passes the opposite subcode, so DoGroup takes the other branch.
				DoGroup(iconctrl, (m_subcode == HistorySubcode.Group) ?
					HistorySubcode.Ungroup :HistorySubcode.Group);
			}
		}

		//
		// Performs a group command.
		//
		private void DoGroup(IconCtrl iconctrl, HistorySubcode subcode)
		{
			Group	group = m_obj as Group;
			// The Group branch undoes a grouping by dissolving the group into its parent or into
			// the layer.
			if (subcode == HistorySubcode.Group)
			{
				if (m_parent == null)
				{
					group.Ungroup(iconctrl.CurLayer,
						iconctrl.CurLayer.Elements, group.DataNode);
				}
				else
				{
					group.Ungroup(m_parent,
						m_parent.Members, group.DataNode);
				}
			}
			else if (subcode == HistorySubcode.Ungroup)
			{
				// the group goes back to its members' place in the list, the data and the canvas
				List<Element> elements = (m_parent == null) ? iconctrl.CurLayer.Elements : m_parent.Members;
				// The rebuilt group takes the first member's index, or the end if there are no
				// members. next starts at the first member's node and steps past members whose
				// nodes follow it in order; with member nodes at positions 3 and 4, it stops at
				// node 5, or at null, where InsertBefore appends.
				int index = m_members.Count == 0 ? elements.Count : elements.IndexOf(m_members[0]);
				XmlNode next = m_members.Count == 0 ? null : m_members[0].DataNode;
				foreach (Element element in m_members)
				{
					if (next == element.DataNode)
					{
						next = next.NextSibling;
					}
					if (m_parent == null)
					{
						iconctrl.CurLayer.Children.Remove(element);
					}
					else
					{
						m_parent.Children.Remove(element);
					}
					// Subtracting the group's offset turns the member's position into coordinates
					// relative to the group.
					element.Move(-group._bx, -group._by);
					group.Add(element);
					if (m_parent == null)
					{
						iconctrl.CurLayer.Elements.Remove(element);
						iconctrl.ElementList.RemoveChild(element.DataNode);
					}
					else
					{
						m_parent.Members.Remove(element);
						m_parent.DataNode.RemoveChild(element.DataNode);
					}
				}
				// The group's XML is built after all members are added, so it contains their
				// nodes.
				XmlNode	xmlvar = group.GetXml(group.DataNode.OwnerDocument);
				if (m_parent == null)
				{
					// The first member was at index and only later entries shifted, so index is
					// still the right slot.
					iconctrl.CurLayer.Elements.Insert(index, group);
					iconctrl.RefreshElements();
					iconctrl.ElementList.InsertBefore(xmlvar, next);
				}
				else
				{
					m_parent.Insert(index, group);
					m_parent.DataNode.InsertBefore(xmlvar, next);
				}
			}
		}
	}
}
