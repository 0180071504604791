/*
 * Edits a copy of the global invoice settings and writes them back only on a valid, changed Save.
 * The constructor copies the current settings, sets Skpbh from the detected device and preselects
 * the billing station with the matching code, without running the SelectedStation setter. Choosing
 * a station later fills in the station code and name, the tax number and the equipment codes from
 * its machines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    /// <summary>
    /// 税控设置卡片：在开票设置的副本上编辑（开票点、发票、税控盘、税务服务器、打印），保存时写入 InvoiceSetting.json
    /// </summary>
    public class SettingCardViewModel : ViewModelBase
    {
        /// <summary>
        /// 编辑中的开票设置（打印设置与当前设置共用）
        /// </summary>
        public InvoiceSetting Setting { get; } = new InvoiceSetting();

        /// <summary>
        /// 登录时获得的开票点
        /// </summary>
        public List<Billingstation> Billingstations => AppConfigHelper.GetInstance().Billingstations;

        private Billingstation _SelectedStation;
        /// <summary>
        /// 选择的开票点：开票点编码、名称，以及其税控设备的税号、设备号
        /// </summary>
        public Billingstation SelectedStation
        {
            get => _SelectedStation;
            set
            {
                _SelectedStation = value;
                RaisePropertyChanged(nameof(SelectedStation));
                // A null station or one without machines is stored and announced, but Setting is
                // left untouched.
                if (value?.Taxmeches == null || value.Taxmeches.Count == 0)
                {
                    return;
                }
                // 本机的设备在开票点中时用它，否则用开票点的第一台设备
                var mech = value.Taxmeches.FirstOrDefault(m => m.Mechcode == Setting.Skpbh) ?? value.Taxmeches[0];
                // With machines A and B and Skpbh B, mech is B; with Skpbh C it falls back to A.
                Setting.BillstationCode = value.Stationcode;
                Setting.BillstationName = value.Name;
                Setting.Nsrsbh = mech.Nsrsbh;
                Setting.EquipmentCode = mech.Mechcode;
                Setting.EquipmentCodeList = value.Taxmeches.Select(m => m.Mechcode).ToList();
            }
        }

        private string _Message;
        /// <summary>
        /// 保存的结果：校验不通过的原因，或保存成功
        /// </summary>
        public string Message
        {
            get => _Message;
            set
            {
                _Message = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        public SettingCardViewModel()
        {
            AppConfigHelper.GetInstance().Setting.CopyAttributeTo(Setting);
            Setting.Skpbh = AbstractTaxDevice.GetTaxDevice().TaxCardSettingId;
            // Assigning the field skips the setter, so opening the card does not overwrite the
            // saved tax number or equipment code.
            _SelectedStation = Billingstations?.FirstOrDefault(p => p.Stationcode == Setting.BillstationCode);
        }

        public ICommand SaveCommand => new RelayCommand(() => Save());

        /// <summary>
        /// 校验后保存，有改变时才写入；服务下次启动时读取保存的设置
        /// </summary>
        public bool Save()
        {
            // CheckValid returns error text, null or empty meaning valid; invalid settings are
            // never copied or saved.
            var error = Setting.CheckValid();
            if (!string.IsNullOrEmpty(error))
            {
                Message = error;
                return false;
            }
            var current = AppConfigHelper.GetInstance().Setting;
            // Unchanged settings skip the file write but still report success; copying into the
            // shared instance makes the new values visible at once to other readers of
            // AppConfigHelper.
            if (Setting.IsValueChange(current))
            {
                Setting.CopyAttributeTo(current);
                ConfigFileHelper.SaveConfig(ConfigFileHelper.SettingFile, current);
            }
            Message = "保存成功";
            return true;
        }
    }
}
