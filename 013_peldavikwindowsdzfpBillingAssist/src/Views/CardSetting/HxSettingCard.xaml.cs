using System.Collections.Generic;
using System.Windows.Controls;
using peldavik.windows.dzfp.BillingAssistant.Views.Components;
using System.Windows;
using Hxzt;
using peldavik.windows.dzfp.Common.Helpers;
using NLog;
using CommonServiceLocator;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Logs;
using System.Windows.Forms;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Microsoft.Win32;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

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
        }

    }
}
