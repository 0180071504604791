using NLog;
using System.Collections.Generic;
using System.Windows.Controls;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public partial class BwServerSettingCard : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();
        /// <summary>
        /// Layout comes entirely from XAML. It differs from UkeySettingCard only by having
        /// BWServiceGroup in place of SkpszGroup.
        /// </summary>
        public BwServerSettingCard()
        {
            InitializeComponent();
        }
    }
}
