/*
 * Builds a settings card whose printer combo boxes, taken from PrintGroup, are filled with the
 * installed printer names before a new SettingCardViewModel becomes the data context.
 */
using NLog;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Controls;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public partial class BwServerSettingCard : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the boxes copied from PrintGroup and is filled once in the constructor.
        /// </summary>
        private readonly List<ComboBox> printerComboBoxes = new List<ComboBox>();
        public BwServerSettingCard()
        {
            InitializeComponent();
            // 先填入已安装的打印机，再绑定设置，已保存的打印机才能选中
            printerComboBoxes.AddRange(PrintGroup.PrinterComboBoxes);
            foreach (var comboBox in printerComboBoxes)
            {
                comboBox.ItemsSource = PrinterSettings.InstalledPrinters;
            }
            DataContext = new SettingCardViewModel();
        }
    }
}
