// Stand-in for MahApps.Metro (not served here): MetroWindow as the program uses it, a plain Window
// base class reachable from XAML under the library's xmlns.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
