using System.Windows.Controls;
using NLog;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public partial class UkeySettingCard : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();
        /// <summary>
        /// Layout comes entirely from XAML. SkpszGroup sits where BwServerSettingCard has
        /// BWServiceGroup.
        /// </summary>
        public UkeySettingCard()
        {
            InitializeComponent();
        }
    }
}
