using System.Collections.Generic;
using System.Windows.Controls;
using peldavik.windows.dzfp.BillingAssistant.Views.Components;
using System.Windows;
using Hxzt;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.QueryBill;
using peldavik.windows.dzfp.Contract.Statics;
using NLog;
using CommonServiceLocator;
using peldavik.windows.dzfp.Contract.IDao;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Logs;
using peldavik.windows.dzfp.Common.Classes.Message;
using System.Windows.Forms;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Common.Netty;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Monitor.DeviceManage;
using peldavik.windows.dzfp.Contract.QueryGrids;
using peldavik.windows.dzfp.Contract.Util;
using peldavik.windows.dzfp.Common.Utils;
using peldavik.windows.dzfp.Business.Util.Socket;
using peldavik.windows.dzfp.Common.Classes.Message.QueryTaxMonList;
using peldavik.windows.dzfp.Common.Classes.Message.Cancel;
using peldavik.windows.dzfp.Common.Classes.DTO;
using peldavik.windows.dzfp.Business.BussinessHandler.QueryInvBill;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Contract.QueryBill.QueryBills;
using peldavik.windows.dzfp.Common.Classes.ClassAttribute.JpaList;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using MahApps.Metro.Controls.Dialogs;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using peldavik.windows.dzfp.Contract.QueryBill.Publics;
using UserControl = System.Windows.Controls.UserControl;
using peldavik.windows.dzfp.Common.EncryptAndDecrypt;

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
