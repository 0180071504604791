/*
 * Builds the values a message dialog binds to: the constructor takes text, a title, a button set
 * and an image kind, and turns them into four button visibilities, two button captions and a glyph
 * string. The four visibility properties call DoNotify only when their value changes. Picture, Msg
 * and Title raise no notification, and Msg and Title cannot change after construction.
 */
using System.Windows;

using peldavik.windows.dzfp.Asset;

namespace CBMDynamicAnalysis
{
    public class DialogViewModel : NotifyBase
    {
        /// <summary>
        /// This field and the next are read only by the constructor's two switches, and no property
        /// exposes them.
        /// </summary>
        private MessageBoxButton buttons;
        private MessageBoxImage image;
        private string picture;
        private string msg;
        private string title;
        private Visibility visibilityOK;
        private Visibility visibilityYES;
        private Visibility visibilityNO;
        private Visibility visibilityCANCEL;

        /// <summary>
        /// The setter calls no DoNotify, so a bound view does not learn of a value assigned after
        /// it has read this property.
        /// </summary>
        public string Picture
        {
            get
            {
                return this.picture;
            }
            set
            {
                this.picture = value;
            }
        }

        public string Msg
        {
            get
            {
                return this.msg;
            }
        }

        public string Title
        {
            get
            {
                return this.title;
            }
        }

        /// <summary>
        /// These are the default captions. The constructor replaces both when isQuitType is true,
        /// and neither setter notifies.
        /// </summary>
        public string ButtonYesName { get; set; } = "是";

        public string ButtonNoName { get; set; } = "否";

        public Visibility VisibilityOK
        {
            get
            {
                return this.visibilityOK;
            }
            set
            {
                // The equality check means assigning the current value raises nothing. A new
                // instance starts with every visibility field at Visibility.Visible, the enum's
                // zero value, so the constructor's Visible assignments notify nothing.
                if (this.visibilityOK != value)
                {
                    this.visibilityOK = value;
                    DoNotify("VisibilityOK");
                }
            }
        }
        public Visibility VisibilityYES
        {
            get
            {
                return this.visibilityYES;
            }
            set
            {
                if (this.visibilityYES != value)
                {
                    this.visibilityYES = value;
                    DoNotify("VisibilityYES");
                }
            }
        }
        public Visibility VisibilityNO
        {
            get
            {
                return this.visibilityNO;
            }

            set
            {
                if (this.visibilityNO != value)
                {
                    this.visibilityNO = value;
                    DoNotify("VisibilityNO");
                }
            }
        }
        public Visibility VisibilityCANCEL
        {
            get
            {
                return this.visibilityCANCEL;
            }
            set
            {
                if (this.visibilityCANCEL != value)
                {
                    this.visibilityCANCEL = value;
                    DoNotify("VisibilityCANCEL");
                }
            }
        }

        public DialogViewModel(string msg, string title, MessageBoxButton button, MessageBoxImage image, bool isQuitType = false)
        {
            this.msg = msg;
            this.title = title;
            this.buttons = button;
            this.image = image;

            // The captions are replaced before the switches and regardless of the button set, so
            // this also happens with MessageBoxButton.OK, where Yes and No are collapsed.
            if (isQuitType)
            {
                this.ButtonYesName = "退出";
                this.ButtonNoName = "隐藏";
            }
            // For example, OKCancel shows OK and Cancel and collapses Yes and No. Any value not
            // listed here leaves all four buttons at their initial Visible.
            switch (this.buttons)
            {
                case MessageBoxButton.OK:
                    this.VisibilityOK = Visibility.Visible;
                    this.VisibilityYES = Visibility.Collapsed;
                    this.VisibilityNO = Visibility.Collapsed;
                    this.VisibilityCANCEL = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    this.VisibilityOK = Visibility.Visible;
                    this.VisibilityYES = Visibility.Collapsed;
                    this.VisibilityNO = Visibility.Collapsed;
                    this.VisibilityCANCEL = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    this.VisibilityOK = Visibility.Collapsed;
                    this.VisibilityYES = Visibility.Visible;
                    this.VisibilityNO = Visibility.Visible;
                    this.VisibilityCANCEL = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    this.VisibilityOK = Visibility.Collapsed;
                    this.VisibilityYES = Visibility.Visible;
                    this.VisibilityNO = Visibility.Visible;
                    this.VisibilityCANCEL = Visibility.Collapsed;
                    break;
                default:
                    break;
            }

            // Error, Warning and any unlisted image value all use one glyph, and None leaves
            // Picture null.
            switch (this.image)
            {
                case MessageBoxImage.Error:
                    this.Picture = "\ue6cc";
                    break;
                case MessageBoxImage.Question:
                    this.Picture = "\ue8c8";
                    break;
                case MessageBoxImage.Warning:
                    this.Picture = "\ue6cc";
                    break;
                case MessageBoxImage.Information:
                    this.Picture = "\ued1b";
                    break;
                case MessageBoxImage.None:
                    break;
                default:
                    this.Picture = "\ue6cc";
                    break;
            }
        }
    }
}
