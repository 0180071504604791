/*
 * Shows a modal DialogWindow bound to a DialogViewModel and reduces its outcome to a bool. ShowOK
 * discards that result, while ShowQuestion returns true only when the window closed with
 * DialogResult true.
 */
using System.Windows;
using CBMDynamicAnalysis;

namespace peldavik.windows.dzfp.Asset.Controls
{
    /// <summary>
    /// 模态消息框
    /// </summary>
    public static class DialogHelper
    {
        public static void ShowOK(string message, string title)
        {
            Show(new DialogViewModel(message, title, MessageBoxButton.OK, MessageBoxImage.Information));
        }

        /// <summary>
        /// quitType 为 true 时按钮显示为“退出”/“隐藏”
        /// </summary>
        public static bool ShowQuestion(string message, string title, bool quitType)
        {
            return Show(new DialogViewModel(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, quitType));
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the dialog closes, so a background
        /// caller waits for the answer.
        /// </summary>
        private static bool Show(DialogViewModel model)
        {
            // 可能在后台线程调用，统一切到界面线程显示
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new DialogWindow { DataContext = model };
                // ShowDialog returns bool?, and closing the window without pressing a button gives
                // null, which counts as false here.
                return window.ShowDialog() == true;
            });
        }
    }
}
