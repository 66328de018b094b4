/*
 * Passes the index chosen in a combo box on to the given IconCtrl's AnchorSelected.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;

namespace IconCtrl
{
    /// <summary>
    /// Interaction logic for AnchorSelector.xaml
    /// </summary>
    public partial class AnchorSelector : UserControl
    {
        private IconCtrl _ctrl;

        public AnchorSelector(IconCtrl ctrl)
        {
            _ctrl = ctrl;
            InitializeComponent();
        }


        private void AnchorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox list = (ComboBox)sender;
            // A cleared selection, index -1, is not passed on.
            if (list.SelectedIndex >= 0)            
                _ctrl.AnchorSelected(list.SelectedIndex);
        }   
    }
}
