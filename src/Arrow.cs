/*
 * Wraps a UI element in the Line base, passing false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IconCtrl
{
    public class Arrow : Line
    {
        public Arrow( UIElement elem ) : base( elem, false )
        {
        }
    }
}
