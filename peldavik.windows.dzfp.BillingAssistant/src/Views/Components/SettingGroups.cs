/*
 * Code-behind for the setting card's groups, where only the print group has logic. It exposes its
 * seven printer combo boxes and opens volume settings for 普票 and 卷票, storing each dialog's result
 * on the card's Setting.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Components
{
    /// <summary>
    /// 设置卡片中的分组：发票设置（绑定卡片的 SettingCardViewModel）
    /// </summary>
    public partial class InvoiceGroup : UserControl
    {
        public InvoiceGroup()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// 设置卡片中的分组：税控盘设置
    /// </summary>
    public partial class SkpszGroup : UserControl
    {
        public SkpszGroup()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// 设置卡片中的分组：税务服务器设置
    /// </summary>
    public partial class BWServiceGroup : UserControl
    {
        public BWServiceGroup()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// 设置卡片中的分组：打印设置
    /// </summary>
    public partial class PrintGroup : UserControl
    {
        public PrintGroup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 各类发票的打印机选择框，由卡片填入已安装的打印机
        /// </summary>
        public IEnumerable<ComboBox> PrinterComboBoxes => new[] { PrinterName, PrinterNameZP, PrinterNameJDC, PrinterNameESC, PrinterNameJP, PrinterNamePTQD, PrinterNameZPQD };

        private void PtVolume_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a SettingCardViewModel or the cast throws; the dialog is keyed
            // by the tax number being edited, owned by this control's window, and its return value
            // replaces ptVolumeInfo.
            var setting = ((SettingCardViewModel)DataContext).Setting;
            setting.ptVolumeInfo = new FPVolumeSettings(setting.Nsrsbh).SwitchShow("普票", Window.GetWindow(this));
        }

        private void JpVolume_Click(object sender, RoutedEventArgs e)
        {
            // Same flow for 卷票, replacing jpVolumeInfo.
            var setting = ((SettingCardViewModel)DataContext).Setting;
            setting.jpVolumeInfo = new FPVolumeSettings(setting.Nsrsbh).SwitchShow("卷票", Window.GetWindow(this));
        }
    }

    /// <summary>
    /// 设置卡片中的分组：开票点
    /// </summary>
    public partial class TaxStation : UserControl
    {
        public TaxStation()
        {
            InitializeComponent();
        }
    }
}
