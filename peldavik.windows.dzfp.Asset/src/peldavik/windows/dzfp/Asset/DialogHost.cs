/*
 * Shows user controls inside named ShowWindowDialog hosts and blocks the caller until the control
 * calls Close. AddHost must register a host first, and the static frame links ShowHost's wait to
 * Close.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using peldavik.windows.dzfp.Asset.Controls;
using System.Windows.Controls;

namespace peldavik.windows.dzfp.Asset
{
    public static class DialogHost
    {
        private static DispatcherFrame _dispatcherFrame;

        private static Dictionary<string, ShowWindowDialog> dicControl = new Dictionary<string, ShowWindowDialog>();

        public static void ShowHost(UserControl control, string name)
        {
            dicControl[name].Content = control;
            dicControl[name].Visibility = Visibility.Visible;

            ComponentDispatcher.PushModal();
            // Saving and restoring the outer frame lets a dialog opened from inside another end
            // only its own wait when it closes.
            DispatcherFrame previousFrame = _dispatcherFrame;
            _dispatcherFrame = new DispatcherFrame();
            Dispatcher.PushFrame(_dispatcherFrame);
            _dispatcherFrame = previousFrame;
            ComponentDispatcher.PopModal();
        }

        public static void AddHost(ShowWindowDialog host, string name)
        {
            // A duplicate name is ignored, and the first host registered under it is kept.
            if (!dicControl.ContainsKey(name))
                dicControl.Add(name, host);
        }

        public static void Close(this UserControl userControl)
        {
            FindVisualParent<ShowWindowDialog>(userControl).Visibility
                = Visibility.Hidden;

            if (_dispatcherFrame != null) _dispatcherFrame.Continue = false;
        }

        public static T FindVisualParent<T>(DependencyObject reference) where T : class
        {
            // The search starts at the reference's parent, not the reference itself, and climbs
            // until it finds a T. It returns null at the root.
            DependencyObject parent = VisualTreeHelper.GetParent(reference);
            if (parent is null) return null;
            return parent is T ? parent as T : FindVisualParent<T>(parent);
        }
    }
}
