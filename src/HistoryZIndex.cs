/*
 * Undo/redo for moving an element one step up or down the stacking order. The element moves one
 * slot either in a group's member list, when Append supplied a group, or in the current layer's
 * element list. Its XML node is moved to match: the old node is removed and a node from GetXml is
 * inserted beside the neighbour. Undo runs DoMove with the recorded subcode and Redo with the
 * opposite one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
  {
  public class HistoryZIndex : HistoryItem
    {
    private HistorySubcode m_subcode;
    private Group m_group;

    public HistoryZIndex( BaseObj obj, HistorySubcode subcode ) : base(obj)
      {
      m_subcode = subcode;
      m_group = null;
      }

    public override string Description
      {
      get
        {
        string description = "";
        switch (m_subcode)
          {
          case HistorySubcode.Lower:
            description = "Lower"; break;
          case HistorySubcode.Raise:
            description = "Raise"; break;
          }
        return description + " " + m_name;
        }
      }

    public override void Commit( IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode )
      {
      m_obj = obj;
      // Strips the "IconCtrl." prefix from the type name, so "IconCtrl.Rectangle" becomes
      // "Rectangle".
      m_name = obj.GetType().ToString();
      if (m_name.StartsWith("IconCtrl."))
        m_name = m_name.Substring(9);
      }

    public override void Append( BaseObj obj, HistorySubcode subcode )
      {
      m_group = (Group)obj;
      }

    public override void Undo( IconCtrl iconctrl, ref List<string> modified )
      {
      DoMove(iconctrl, m_subcode);
      }

    public override void Redo( IconCtrl iconctrl, ref List<string> modified )
      {
      DoMove(iconctrl, (m_subcode == HistorySubcode.Lower) ? HistorySubcode.Raise : HistorySubcode.Lower);
      }

    private void DoMove( IconCtrl iconctrl, HistorySubcode subcode )
      {
      Element element = (Element)m_obj;
      if (m_group != null)
        {
        // Lower needs an index of at least 1 and Raise needs the element not to be last; otherwise
        // Insert is given an index out of range and throws.
        int index = m_group.Members.IndexOf(element);
        m_group.Members.RemoveAt(index);
        XmlNode node = element.DataNode.ParentNode;
        XmlNode nextsibling;
        if (subcode == HistorySubcode.Raise)
          {
          m_group.Members.Insert(index + 1, element);
          // The neighbour node is taken before the old node is removed. Raising [A,B,C] at B gives
          // [A,C,B], and the new node goes after C's node.
          nextsibling = element.DataNode.NextSibling;
          }
        else
          {
          m_group.Members.Insert(index - 1, element);
          nextsibling = element.DataNode.PreviousSibling;
          }
        node.RemoveChild(element.DataNode);
        // A node from GetXml replaces the removed DataNode, and it is inserted after the next
        // sibling or before the previous one.
        XmlNode newnode = element.GetXml(iconctrl.WholeList);
        if (subcode == HistorySubcode.Raise)
          node.InsertAfter(newnode, nextsibling);
        else
          node.InsertBefore(newnode, nextsibling);
        m_group.RefreshMembers();
        }
      else
        {
        int index = iconctrl.CurLayer.Elements.IndexOf(element);
        iconctrl.CurLayer.Elements.RemoveAt(index);
        XmlNode nextsibling;
        if (subcode == HistorySubcode.Raise)
          {
          iconctrl.CurLayer.Elements.Insert(index + 1, element);
          nextsibling = iconctrl.NextElementNode(element.DataNode);
          }
        else
          {
          iconctrl.CurLayer.Elements.Insert(index - 1, element);
          nextsibling = iconctrl.PreviousElementNode(element.DataNode);
          }
        iconctrl.ElementList.RemoveChild(element.DataNode);
        XmlNode newnode = element.GetXml(iconctrl.WholeList);
        if (subcode == HistorySubcode.Raise)
          iconctrl.ElementList.InsertAfter(newnode, nextsibling);
        else
          iconctrl.ElementList.InsertBefore(newnode, nextsibling);
        iconctrl.RefreshElements();
        }
      }
    }
  }
