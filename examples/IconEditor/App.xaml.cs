using System.Windows;

namespace IconEditor
{
    public partial class App : Application
    {
    }
}
