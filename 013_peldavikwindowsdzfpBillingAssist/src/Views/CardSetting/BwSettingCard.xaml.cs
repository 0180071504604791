using System.Collections.Generic;
using NLog;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    /// <summary>
    /// BwSettingCard.xaml 的交互逻辑
    /// </summary>
    public partial class BwSettingCard : UserControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();

        public BwSettingCard()
        {
            InitializeComponent();
        }

    }
}
