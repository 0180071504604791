/*
 * A print warning dialog whose constructor fills in, once, the invoice type name from
 * Fplx.GetNameOfFplx and the invoice code and number from the given CurrentFPDMHM.
 */
using System.Windows;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// InviocePrintWarning.xaml 的交互逻辑
    /// </summary>
    public partial class InviocePrintWarning : Window
    {
        public InviocePrintWarning(string fplx, CurrentFPDMHM cufpdmhm)
        {
            InitializeComponent();
            this.InvoiceTypeLabel.Text = Fplx.GetNameOfFplx(fplx);
            this.FPDMLabel.Text = cufpdmhm.InvTypeCode;
            this.FPHMLabel.Text = cufpdmhm.InvNum;

        }
    }
}
