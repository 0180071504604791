/*
 * Fills every printer combo box in the HX card's print group with the names of the printers
 * installed on this machine, then gives the card its own settings view model to bind against.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using NLog;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    /// <summary>
    /// HxSettingCard.xaml 的交互逻辑
    /// </summary>
    public partial class HxSettingCard : UserControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();

        public HxSettingCard()
        {
            InitializeComponent();
            // 先填入已安装的打印机，再绑定设置，已保存的打印机才能选中
            printerComboBoxes.AddRange(PrintGroup.PrinterComboBoxes);
            foreach (var comboBox in printerComboBoxes)
            {
                // InstalledPrinters holds printer name strings, so a saved printer can only be
                // selected when its stored value matches one of these names exactly.
                comboBox.ItemsSource = PrinterSettings.InstalledPrinters;
            }
            DataContext = new SettingCardViewModel();
        }

    }
}
