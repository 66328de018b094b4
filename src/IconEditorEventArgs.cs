/*
 * Event data holding a name and a value string, both set once in the constructor and read back
 * through Event and Value.
 */
using System;

namespace IconCtrl
  {
  public class IconEditorEventArgs : EventArgs
    {
    private string m_EventName;
    private string m_EventValue;

    public IconEditorEventArgs( string EventName, string EventValue )
      {
      m_EventName = EventName;
      m_EventValue = EventValue;
      }

    public string Event
      {
      get
        {
        return m_EventName;
        }
      }

    public string Value
      {
      get
        {
        return m_EventValue;
        }
      }
    }
  }
