/*
 * Undo/redo record for port edits. Commit captures only the attribute its subcode names, and
 * DoPort applies the stored value while keeping the current one in its place, so Undo and Redo
 * toggle. Add and Delete are inverses: Undo of an Add runs the removal branch, and Redo swaps the
 * two, so Redo of an Add runs the re-insert branch. Inserting or removing touches three places in
 * step: the Ports collection, the PortList XML node and the IconPanel children.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace IconCtrl
  {
  public class HistoryPort : HistoryItem
    {
    private HistorySubcode m_subcode;
    private double m_x;
    private double m_y;
    private int m_side;
    private string m_name;
    private string m_type;
    private string m_porttype;
    private int m_direction;

    public HistoryPort( BaseObj obj, HistorySubcode subcode ) : base(obj)
      {
      m_subcode = subcode;
      }

    public override string Description
      {
      get
        {
        string description = "";
        switch (m_subcode)
          {
          case HistorySubcode.Add: description = "Add Port"; break;
          case HistorySubcode.Delete: description = "Delete Port"; break;
          case HistorySubcode.Move: description = "Move Port"; break;
          case HistorySubcode.Rename: description = "Rename Port"; break;
          case HistorySubcode.IOtype: description = "Port IOtype Change"; break;
          case HistorySubcode.PortType: description = "Port Type Change"; break;
          case HistorySubcode.AutoStream: description = "Port Auto Stream Set"; break;
          }
        return description;
        }
      }

    /// <summary>
    /// Add and Delete capture nothing here, since the Port object itself is kept in m_obj and
    /// re-inserted or removed whole.
    /// </summary>
    public override void Commit( IconCtrl iconctrl, BaseObj obj, HistorySubcode subcode )
      {
      m_obj = obj;
      Port port = (Port)m_obj;
      if (subcode == HistorySubcode.Move)
        port.GetLocation(out m_x, out m_y, out m_side);
      else if (subcode == HistorySubcode.Rename)
        m_name = port.Name;
      else if (subcode == HistorySubcode.IOtype)
        m_type = port.IOtype;
      else if (subcode == HistorySubcode.PortType)
        m_porttype = port.PortType;
      else if (subcode == HistorySubcode.AutoStream)
        m_direction = port.StreamDirection;
      }

    public override void Undo( IconCtrl iconctrl, ref List<string> modified )
      {
      DoPort(iconctrl, m_subcode);
      }

    public override void Redo( IconCtrl iconctrl, ref List<string> modified )
      {
      HistorySubcode subcode = m_subcode;
      // With m_subcode Delete, Undo runs the Delete branch and puts the port back, while Redo runs
      // the Add branch and removes it again.
      if (m_subcode == HistorySubcode.Add)
        subcode = HistorySubcode.Delete;
      else if (m_subcode == HistorySubcode.Delete)
        subcode = HistorySubcode.Add;
      DoPort(iconctrl, subcode);
      }

    private void DoPort( IconCtrl iconctrl, HistorySubcode subcode )
      {
      Port port = (Port)m_obj;
      switch (subcode)
        {
        // This branch removes a port, so it undoes an Add; it also resets autostreaminit to
        // "false" in the port's data.
        case HistorySubcode.Add:
          iconctrl.Ports.Remove(port);
          iconctrl.PortList.RemoveChild(port.DataNode);
          iconctrl.IconPanel.Children.Remove(port);
          port.UpdateData("autostreaminit", "false");
          break;

        case HistorySubcode.Delete:
          iconctrl.Ports.Add(port);
          iconctrl.PortList.AppendChild(port.DataNode);
          iconctrl.IconPanel.Children.Add(port);
          break;

        case HistorySubcode.Move:
          double x, y;
          int side;
          port.GetLocation(out x, out y, out side);
          port.Move(m_x, m_y);
          port.AccessSide = m_side;
          m_x = x;
          m_y = y;
          m_side = side;
          break;

        case HistorySubcode.Rename:
          string name = port.Name;
          port.ChangeName(m_name, false);
          port.UpdateData("name", m_name);
          m_name = name;
          break;

        case HistorySubcode.IOtype:
          string type = port.IOtype;
          port.ChangeIOType(m_type);
          // Type "0" sets only inport True, "1" only outport, and "-1" only biport; any other
          // value sets all three False.
          port.UpdateData("inport", (m_type == "0") ? "True" : "False");
          port.UpdateData("outport", (m_type == "1") ? "True" : "False");
          port.UpdateData("biport", (m_type == "-1") ? "True" : "False");
          m_type = type;
          break;

        case HistorySubcode.PortType:
          string porttype = port.PortType;
          port.ChangePortType(m_porttype, false);
          port.UpdateData("porttype", iconctrl.PortTypeDisplayName(m_porttype));
          m_porttype = porttype;
          break;

        case HistorySubcode.AutoStream:
          // The current direction is read from the XML attribute rather than the property, and
          // Int32.Parse throws if that text is not an integer.
          string value0 = port.DataNode.Attributes["direction"].Value;
          port.StreamDirection = m_direction;
          port.UpdateData("autostreaminit", "false");
          port.UpdateData("direction", m_direction.ToString());
          m_direction = Int32.Parse(value0);
          break;
  
        // Resize and Insert change nothing for a port.
        case HistorySubcode.Resize:
          break;
          
        case HistorySubcode.Insert:
          break;        
        }
      }
    }
  }
