/*
 * Lets the user pick a named WPF color. When the window loads, the static properties of Colors
 * become the list items, and choosing one stores that color's name in Color and closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace IconCtrl
{
  public partial class ColorSelector : Window
  {
    List<string> _colornames;
    
    public ColorSelector()
    {
      InitializeComponent();
      _colornames = new List<string>();
      Loaded += new RoutedEventHandler(ColorSelector_Loaded);
    }

    public string Color { get; set; }

    void ColorSelector_Loaded(object sender, RoutedEventArgs e)
    {
      // 備忘録:色名称コレクションの取得方法：https://msdn.microsoft.com/ja-jp/library/system.reflection.propertyinfo_members(v=vs.110).aspx
      System.Reflection.PropertyInfo[] colorarray = typeof(System.Windows.Media.Colors).GetProperties();
      ColorList.ItemsSource = colorarray;
      foreach (var cc in colorarray)
      {
        // Names are added in the same order as the ItemsSource array, so a SelectedIndex maps
        // straight to its name.
        _colornames.Add(cc.Name);
      }
    }

    private void ColorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      int ith = ((ListView)sender).SelectedIndex;
      if (ith >= 0)
      {
        Color = _colornames[ith];
      }
      Close();
    }

    public void Reset()
    {
      ColorList.SelectedItem = null;
    }
  }
}
