/*
 * Builds the second settings card the same way: PrintGroup's printer combo boxes receive the
 * installed printer names, and then a fresh SettingCardViewModel is assigned as the data context.
 */
using System.Windows.Controls;
using NLog;
using System.Collections.Generic;
using System.Drawing.Printing;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public partial class UkeySettingCard : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();
        public UkeySettingCard()
        {
            InitializeComponent();
            // 先填入已安装的打印机，再绑定设置，已保存的打印机才能选中
            printerComboBoxes.AddRange(PrintGroup.PrinterComboBoxes);
            foreach (var comboBox in printerComboBoxes)
            {
                // InstalledPrinters is a collection of printer name strings, so each item is a
                // name.
                comboBox.ItemsSource = PrinterSettings.InstalledPrinters;
            }
            DataContext = new SettingCardViewModel();
        }
    }
}
