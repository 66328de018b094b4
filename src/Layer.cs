/*
 * A Canvas layer that adds itself to its parent on construction and holds its own element list.
 * Types 1 and 2 are shifted down by Relative: Setup applies the shift as a render transform, and
 * GetField adds it to the y extent. Type and Relative must be set before Setup for the shift to
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IconCtrl
  {
  public class Layer : Canvas
    {
    private List<Element> _elements;
    private int _type;
    private Canvas _parent;
    private double _relative;
    private double _repeat;

    public Layer( Canvas parent )
      {
      _parent = parent;
      parent.Children.Add(this);
      _elements = new List<Element>();
      }

    public List<Element> Elements
      {
      get
        {
        return _elements;
        }
      }

    public int Type
      {
      get
        {
        return _type;
        }
      set
        {
        _type = value;
        }
      }

    public double Relative
      {
      get
        {
        return _relative;
        }
      set
        {
        _relative = value;
        }
      }

    public double Repeat
      {
      get
        {
        return _repeat;
        }
      set
        {
        _repeat = value;
        }
      }

    public string growthmoniker
      {
      get;
      set;
      }

    public string labelinfo
      {
      get;
      set;
      }


    public void Setup()
      {
      if (_type == 1 || _type == 2)
        RenderTransform = new TranslateTransform(0, _relative);
      }

    /// <summary>
    /// Widens the caller's box only outward. With Relative 40 on a type 1 layer, elements spanning
    /// y 10 to 20 report 50 to 60. An empty layer leaves the ±1e10 start values, which change
    /// nothing for a caller box inside that range.
    /// </summary>
    public void GetField( ref double minx0, ref double miny0, ref double maxx0, ref double maxy0 )
      {
      double minx = 10000000000;
      double miny = 10000000000;
      double maxx = -10000000000;
      double maxy = -10000000000;
      foreach (Element element in Elements)
        element.GetField(ref minx, ref maxx, ref miny, ref maxy);
      if (_type == 1 || _type == 2)
        {
        miny += _relative;
        maxy += _relative;
        }
      if (minx < minx0)
        minx0 = minx;
      if (miny < miny0)
        miny0 = miny;
      if (maxx > maxx0)
        maxx0 = maxx;
      if (maxy > maxy0)
        maxy0 = maxy;
      }
    }
  }
