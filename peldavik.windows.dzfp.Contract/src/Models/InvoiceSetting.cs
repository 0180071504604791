/*
 * Holds the shared invoicing configuration as notifying properties and offers three operations
 * over it: CheckValid returns the concatenated messages for missing equipment codes or a
 * nonexistent software folder, CopyAttributeTo copies every public property onto another instance
 * through reflection, and IsValueChange reports whether any property differs from another
 * instance. Each backing-field setter raises PropertyChanged, so copying through CopyAttributeTo
 * notifies the target's listeners, while the auto-properties raise nothing. CaPassword, password,
 * PrintSetting and the four list margins are marked JsonIgnore and are left out of JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace peldavik.windows.dzfp.Contract.Models {
    /// <summary>
    /// 开票公共配置信息
    /// </summary>
    [Serializable]
    public class InvoiceSetting : INotifyPropertyChanged {
        private string _billstationCode;
        public string BillstationCode {
            get { return _billstationCode; }
            set {
                _billstationCode = value;
                this.OnPropertyChanged("BillstationCode");
            }
        }

        private string _billstationName;
        public string BillstationName {
            get { return _billstationName; }
            set {
                _billstationName = value;
                this.OnPropertyChanged("BillstationName");
            }
        }

        private string _softFolder;
        /// <summary>
        /// 税控软件目录
        /// </summary>
        public string SoftFolder {
            get { return _softFolder; }
            set {
                _softFolder = value;
                this.OnPropertyChanged("SoftFolder");
            }
        }


        private string _data;
        public string Data {
            get { return _data; }
            set {
                _data = value;
                this.OnPropertyChanged("Data");
            }
        }


        private string _nsrsbh;
        public string Nsrsbh {
            get { return _nsrsbh; }
            set {
                _nsrsbh = value;
                this.OnPropertyChanged("Nsrsbh");
            }
        }

        private string _equipmentCode;
        public string EquipmentCode {
            get { return _equipmentCode; }
            set {
                _equipmentCode = value;
                this.OnPropertyChanged("EquipmentCode");
            }
        }
        /// <summary>
        /// Starts as an empty list so CheckValid can read Count on a fresh instance; assigning null
        /// through the setter makes CheckValid throw when EquipmentCode is also empty.
        /// </summary>
        private List<string> _equipmentCodeList = new List<string>();
        public List<string> EquipmentCodeList {
            get { return _equipmentCodeList; }
            set {
                _equipmentCodeList = value;
                this.OnPropertyChanged("EquipmentCodeList");
            }
        }

        private string _skpbh;
        /// <summary>
        /// 税控盘编号
        /// </summary>
        public string Skpbh {
            get { return _skpbh; }
            set {
                _skpbh = value;
                this.OnPropertyChanged("Skpbh");
            }
        }



        /// <summary>
        /// JsonIgnore keeps this out of Json.NET output and input, but CopyAttributeTo and
        /// IsValueChange still handle it because they go through reflection.
        /// </summary>
        private string _caPassword;
        /// <summary>
        /// ca 密码
        /// </summary>
        [JsonIgnore]
        public string CaPassword {
            get { return _caPassword; }
            set {
                _caPassword = value;
                this.OnPropertyChanged("CaPassword");
            }
        }

        private string _password;
        /// <summary>
        /// 密码
        /// </summary>
        [JsonIgnore]
        public string password {
            get { return _password; }
            set {
                _password = value;
                this.OnPropertyChanged("password");
            }
        }

        /// <summary>
        /// Unlike CaPassword and password, this one has no JsonIgnore, so Json.NET includes it when
        /// the object is serialized.
        /// </summary>
        private string _keyPassword;
        //百望key密码
        public string KeyPassword {
            get { return _keyPassword; }
            set {
                _keyPassword = value;
                this.OnPropertyChanged("KeyPassword");
            }
        }

        /// <summary>
        ///  打印设置
        /// </summary>
        [JsonIgnore]
        public PrintSetting PrintSetting { get; set; } = new PrintSetting();

        private string _bwServerIP;
        
        public string BWServerIP {
            get { return _bwServerIP; }
            set {
                _bwServerIP = value;
                this.OnPropertyChanged("BWServerIP");
            }
        }

        /// <summary>
        /// Kept as a string; nothing in this class parses it or checks it as a number.
        /// </summary>
        private string _bwServerPort;
        
        public string BWServerPort {
            get { return _bwServerPort; }
            set {
                _bwServerPort = value;
                this.OnPropertyChanged("BWServerPort");
            }
        }

        private string _terminalIdentify;
        /// <summary>
        /// 终端识别号
        /// </summary>
        public string TerminalIdentify {
            get { return _terminalIdentify; }
            set
            {
                _terminalIdentify = value;
                this.OnPropertyChanged("TerminalIdentify");
            }
        }



        /// <summary>
        /// These four margin strings are JsonIgnore like the print settings; nothing here parses
        /// them, and PreviewInvoiceSetting.CopyAttributeTo fills them by matching names.
        /// </summary>
        private string _leftMarginPTQD;
        /// <summary>
        /// 卷票清单左边距
        /// </summary>
        [JsonIgnore]
        public string LeftMarginPTQD {
            get { return _leftMarginPTQD; }
            set {
                _leftMarginPTQD = value;
                this.OnPropertyChanged("LeftMarginPTQD");
            }
        }

        private string _topMarginPTQD;
        /// <summary>
        /// 卷票清单上边距
        /// </summary>
        [JsonIgnore]
        public string TopMarginPTQD {
            get { return _topMarginPTQD; }
            set {
                _topMarginPTQD = value;
                this.OnPropertyChanged("TopMarginPTQD");
            }
        }

        private string _leftMarginZPQD;
        /// <summary>
        /// 专票卷票清单左边距
        /// </summary>
        [JsonIgnore]
        public string LeftMarginZPQD {
            get { return _leftMarginZPQD; }
            set {
                _leftMarginZPQD = value;
                this.OnPropertyChanged("LeftMarginZPQD");
            }
        }

        private string _topMarginZPQD;
        /// <summary>
        /// 专票卷票清单上边距
        /// </summary>
        [JsonIgnore]
        public string TopMarginZPQD {
            get { return _topMarginZPQD; }
            set {
                _topMarginZPQD = value;
                this.OnPropertyChanged("TopMarginZPQD");
            }
        }

        private string _czy;
        /// <summary>
        /// 操作员
        /// </summary>
        public string Czy {
            get { return _czy; }
            set {
                _czy = value;
                this.OnPropertyChanged("Czy");
            }
        }

        private bool _bZDYT;
        /// <summary>
        /// 是否已经在抵扣平台自动勾选
        /// </summary>
        public bool bZDYT {
            get { return _bZDYT; }
            set {
                _bZDYT = value;
                this.OnPropertyChanged("bZDYT");
            }
        }

        private bool _bRZ;
        /// <summary>
        /// 是抵扣发票否自动认证
        /// </summary>
        public bool bRZ {
            get { return _bRZ; }
            set {
                _bRZ = value;
                this.OnPropertyChanged("bRZ");
            }
        }

        /// <summary>
        /// 机票卷鉴定设备参数配置信息
        /// </summary>
        public FPVolumeInfo jpVolumeInfo { get; set; }

        /// <summary>
        /// 普通卷鉴定设备参数配置信息
        /// </summary>
        public FPVolumeInfo ptVolumeInfo { get; set; }


        private string _servicePath;

        /// <summary>
        /// WebService路径
        /// </summary>
        public string ServicePath {
            get { return _servicePath; }
            set {
                _servicePath = value;
                this.OnPropertyChanged("ServicePath");
            }
        }

        private bool _bBW;

        /// <summary>
        /// 是否使用百望
        /// </summary>
        public bool bBW {
            get { return _bBW; }
            set {
                _bBW = value;
                this.OnPropertyChanged("bBW");
            }
        }

        /// <summary>
        /// 所有暂存票号段（host）
        /// </summary>
        public List<CacheZcm> ZcmList { get; set; }

        /// <summary>
        /// 检查信息是否有效
        /// </summary>
        /// <returns></returns>
        public string CheckValid() {
            // An empty result means every check passed; each failed check appends its own message,
            // so several failures come back as one concatenated string.
            StringBuilder checkBuilder = new StringBuilder();
            // Either a single EquipmentCode or at least one entry in EquipmentCodeList is enough;
            // the message is added only when both are missing.
            if (string.IsNullOrEmpty(this.EquipmentCode) && this.EquipmentCodeList.Count == 0) {
                checkBuilder.Append("税控设备编号不能为空；");
            }
            // A null or empty SoftFolder passes, and only a non-empty path that does not exist
            // adds the message; an instance with no equipment codes and SoftFolder pointing at a
            // missing directory returns the equipment message followed by the folder message.
            this.checkFolderValid(checkBuilder, this.SoftFolder, "税控软件目录;");

            return checkBuilder.ToString();
        }

        /// <summary>
        /// 检查目录是否存在
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="folder">目录全路径</param>
        /// <param name="error">无效时拼上对应的错误</param>
        private void checkFolderValid(StringBuilder builder, string folder, string error) {
            // Directory.Exists returns false instead of throwing for malformed or inaccessible
            // paths, so those also count as missing.
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder)) {
                builder.Append(error);
            }
        }

        public void CopyAttributeTo(InvoiceSetting toSetting) {
            // GetProperties returns the public properties, including auto-properties such as
            // PrintSetting and ZcmList, and every one of them here has a public getter and setter,
            // so all are copied.
            System.Reflection.PropertyInfo[] infoArray = this.GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo info in infoArray) {
                // Values are assigned, not cloned: after the copy both instances share the same
                // EquipmentCodeList, PrintSetting, volume-info objects and ZcmList, and each
                // target setter raises its own PropertyChanged. A null toSetting throws here.
                toSetting.GetType().GetProperty(info.Name).GetSetMethod().Invoke(toSetting, new object[] {
                    info.GetGetMethod().Invoke(this, null)
                });
            }
        }
        /// <summary>
        /// Returns true at the first property whose values differ, and false when every property
        /// matches, is null on both sides, or is skipped as a collection below.
        /// </summary>
        public bool IsValueChange(InvoiceSetting other) {
            System.Reflection.PropertyInfo[] infoArray = this.GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo info in infoArray) {
                System.Reflection.PropertyInfo otherInfo = other.GetType().GetProperty(info.Name);
                object thisValue = info.GetGetMethod().Invoke(this, null);
                object otherValue = otherInfo.GetGetMethod().Invoke(other, null);
                // A property that is null on both sides counts as equal and is passed over.
                if (thisValue != null || otherValue != null) {
                    // Equals compares strings and boxed bools by value, while other property types
                    // use whatever Equals they define; Czy equal on both sides passes, but bBW
                    // true against false returns true at once.
                    if (thisValue == null || otherValue == null || !thisValue.Equals(otherValue)) {
                        // List<string> values, here EquipmentCodeList, are never compared, so a
                        // changed list alone does not count as a change.
                        if (thisValue != null && thisValue.GetType() == typeof(List<string>)) {
                            continue;
                        }
                        if (otherValue != null && otherValue.GetType() == typeof(List<string>)) {
                            continue;
                        }
                        //列出税盘传输总量需要特殊处理，由于加入了已使用的增加信息，所以没法进行比较
                        if (thisValue != null && thisValue.GetType() == typeof(Dictionary<string, string>)) {
                            continue;
                        }
                        if (otherValue != null && otherValue.GetType() == typeof(Dictionary<string, string>)) {
                            continue;
                        }
                        // ZcmList is a List<CacheZcm>, not a List<string>, so it can reach this
                        // point; List<T> compares by reference, so two distinct lists count as a
                        // change even with equal items, while a list shared through
                        // CopyAttributeTo counts as equal.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 属性改变时触发该事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 属性值改变者调用本方法
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        protected void OnPropertyChanged(string propertyName) {
            // With no handlers the event is null and nothing is raised; otherwise each handler
            // receives this instance and the property name.
            if (this.PropertyChanged != null) {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }
    }
}
