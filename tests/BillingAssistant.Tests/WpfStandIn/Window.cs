// Test stand-in for WPF's PresentationFramework (Mono has none): only the type names the view models' fields name,
// so the view models load under Mono; nothing here draws or runs a window.
namespace System.Windows
{
    public class Window
    {
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
