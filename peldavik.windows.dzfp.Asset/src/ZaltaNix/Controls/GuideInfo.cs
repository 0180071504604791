/*
 * Holds the settings for one guide step: a title, body text, a button caption, the control it
 * points at, and a minimum width and height. The constructor sets them all, and each stays
 * settable afterwards.
 */
using System.Windows;

namespace ZaltaNix.Controls
{
    public class GuideInfo
    {
        /// <summary>
        /// Only the title and content are required, and the target control defaults to null.
        /// </summary>
        public GuideInfo(string title, string content, string buttonContent = "我知道了", FrameworkElement targetControl = null, int minWidth = 220, int minHeight = 70)
        {
            this.Title = title;
            this.Content = content;
            this.ButtonContent = buttonContent;
            this.TargetControl = targetControl;
            this.MinWidth = minWidth;
            this.MinHeight = minHeight;
        }

        public FrameworkElement TargetControl { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ButtonContent { get; set; }
        public int MinWidth { get; set; }
        public int MinHeight { get; set; }
    }
}
