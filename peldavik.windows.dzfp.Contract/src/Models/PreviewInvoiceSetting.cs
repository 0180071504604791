/*
 * Holds a wider set of invoicing settings than InvoiceSetting, adding input and output folders,
 * the SoftFoldersHis dictionary, printer names per invoice kind and print margins, and can push
 * the part the two share into an InvoiceSetting. CheckValid reports missing equipment codes, an
 * empty Nsrsbh, an empty Skpbh and a nonexistent software folder as one concatenated message.
 * CopyAttributeTo and IsValueChange walk this class's public properties by reflection and pair
 * each with the InvoiceSetting property of the same name, skipping those that have none. Every
 * backing-field setter raises the class's own PropertyChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// The class does not list INotifyPropertyChanged among its interfaces, so code that looks for
    /// that interface will not find its PropertyChanged event; subscribers have to attach to the
    /// event directly.
    /// </summary>
    [Serializable]
    public class PreviewInvoiceSetting
    {
        private string _billstationCode;
        public string BillstationCode
        {
            get { return _billstationCode; }
            set
            {
                _billstationCode = value;
                this.OnPropertyChanged("BillstationCode");
            }
        }

        private string _billstationName;
        public string BillstationName
        {
            get { return _billstationName; }
            set
            {
                _billstationName = value;
                this.OnPropertyChanged("BillstationName");
            }
        }


        private string _data;
        public string Data
        {
            get { return _data; }
            set
            {
                _data = value;
                this.OnPropertyChanged("Data");
            }
        }


        private string _nsrsbh;
        public string Nsrsbh
        {
            get { return _nsrsbh; }
            set
            {
                _nsrsbh = value;
                this.OnPropertyChanged("Nsrsbh");
            }
        }

        private string _equipmentCode;
        public string EquipmentCode
        {
            get { return _equipmentCode; }
            set
            {
                _equipmentCode = value;
                this.OnPropertyChanged("EquipmentCode");
            }
        }

        /// <summary>
        /// Starts empty so CheckValid can read Count on a new instance; CopyAttributeTo hands this
        /// same list object to the target InvoiceSetting rather than a copy.
        /// </summary>
        private List<string> _equipmentCodeList = new List<string>();
        public List<string> EquipmentCodeList
        {
            get { return _equipmentCodeList; }
            set
            {
                _equipmentCodeList = value;
                this.OnPropertyChanged("EquipmentCodeList");
            }
        }

        private string _skpbh;
        /// <summary>
        /// 税控盘编号
        /// </summary>
        public string Skpbh
        {
            get { return _skpbh; }
            set
            {
                _skpbh = value;
                this.OnPropertyChanged("Skpbh");
            }
        }

        /// <summary>
        /// InputFolder, OutputFolder, the two paper folders and the two Different folders have no
        /// counterpart in InvoiceSetting, so CopyAttributeTo and IsValueChange pass over them.
        /// </summary>
        private string _inputFolder;
        /// <summary>
        /// 输入路径
        /// </summary>
        public string InputFolder
        {
            get { return _inputFolder; }
            set
            {
                _inputFolder = value;
                this.OnPropertyChanged("InputFolder");
            }
        }

        private string _outputFolder;
        /// <summary>
        /// 输出路径
        /// </summary>
        public string OutputFolder
        {
            get { return _outputFolder; }
            set
            {
                _outputFolder = value;
                this.OnPropertyChanged("OutputFolder");
            }
        }

        private string _paperInputFolder;
        /// <summary>
        /// 纸质发票输入路径
        /// </summary>
        public string PaperInputFolder
        {
            get { return _paperInputFolder; }
            set
            {
                _paperInputFolder = value;
                this.OnPropertyChanged("PaperInputFolder");
            }
        }

        private string _paperOutputFolder;
        /// <summary>
        /// 纸质发票输出路径
        /// </summary>
        public string PaperOutputFolder
        {
            get { return _paperOutputFolder; }
            set
            {
                _paperOutputFolder = value;
                this.OnPropertyChanged("PaperOutputFolder");
            }
        }

        /// <summary>
        /// SoftFolder is the only folder CheckValid looks at, and CopyAttributeTo carries it into
        /// InvoiceSetting.SoftFolder.
        /// </summary>
        private string _softFolder;
        /// <summary>
        /// 税控软件目录
        /// </summary>
        public string SoftFolder
        {
            get { return _softFolder; }
            set
            {
                _softFolder = value;
                this.OnPropertyChanged("SoftFolder");
            }
        }

        /// <summary>
        /// Initialised empty rather than null; InvoiceSetting has no SoftFoldersHis, so this
        /// dictionary is neither copied nor compared.
        /// </summary>
        private Dictionary<string, string> _SoftFoldersHis = new Dictionary<string, string>();
        public Dictionary<string, string> SoftFoldersHis
        {
            get { return _SoftFoldersHis; }
            set
            {
                _SoftFoldersHis = value;
                this.OnPropertyChanged("SoftFoldersHis");
            }
        }

        private string _differentInputFolder;
        /// <summary>
        /// 差异受理路径
        /// </summary>
        public string DifferentInputFolder
        {
            get { return _differentInputFolder; }
            set
            {
                _differentInputFolder = value;
                this.OnPropertyChanged("DifferentInputFolder");
            }
        }

        private string _differentOutputFolder;
        /// <summary>
        /// 差异返回目录
        /// </summary>
        public string DifferentOutputFolder
        {
            get { return _differentOutputFolder; }
            set
            {
                _differentOutputFolder = value;
                this.OnPropertyChanged("DifferentOutputFolder");
            }
        }



        /// <summary>
        /// Unlike InvoiceSetting, this class has no JsonIgnore on CaPassword or password;
        /// CopyAttributeTo copies both into the matching InvoiceSetting properties.
        /// </summary>
        private string _caPassword;
        /// <summary>
        /// ca 密码
        /// </summary>
        public string CaPassword
        {
            get { return _caPassword; }
            set
            {
                _caPassword = value;
                this.OnPropertyChanged("CaPassword");
            }
        }

        private string _password;
        /// <summary>
        /// 密码
        /// </summary>
        public string password
        {
            get { return _password; }
            set
            {
                _password = value;
                this.OnPropertyChanged("password");
            }
        }


        /// <summary>
        /// The printer names, bPrint, bVertical and the LMargin and TMargin families exist only
        /// here, because InvoiceSetting has no properties with these names, so copying leaves them
        /// behind and IsValueChange ignores them.
        /// </summary>
        private string _PrinterName;
        /// <summary>
        /// 打印机名称  打印常规发票
        /// </summary>
        public string PrinterName
        {
            get { return _PrinterName; }
            set
            {
                _PrinterName = value;
                this.OnPropertyChanged("PrinterName");
            }
        }

        private string _PrinterNameZP;
        /// <summary>
        /// 打印机名称(专票)  
        /// </summary>
        public string PrinterNameZP
        {
            get { return _PrinterNameZP; }
            set
            {
                _PrinterNameZP = value;
                this.OnPropertyChanged("PrinterNameZP");
            }
        }



        private string _PrinterNameJDC;
        /// <summary>
        /// 打印机名称(机动车发票)  
        /// </summary>
        public string PrinterNameJDC
        {
            get { return _PrinterNameJDC; }
            set
            {
                _PrinterNameJDC = value;
                this.OnPropertyChanged("PrinterNameJDC");
            }
        }


        private string _PrinterNameESC;
        /// <summary>
        /// 打印机名称(二手车发票)  
        /// </summary>
        public string PrinterNameESC
        {
            get { return _PrinterNameESC; }
            set
            {
                _PrinterNameESC = value;
                this.OnPropertyChanged("PrinterNameESC");
            }
        }


        private string _PrinterNameJP;
        /// <summary>
        /// 打印机名称(卷票)
        /// </summary>
        public string PrinterNameJP
        {
            get { return _PrinterNameJP; }
            set
            {
                _PrinterNameJP = value;
                this.OnPropertyChanged("PrinterNameJP");
            }
        }


        private string _PrinterNamePTQD;
        /// <summary>
        /// 打印机名称(卷票)
        /// </summary>
        public string PrinterNamePTQD
        {
            get { return _PrinterNamePTQD; }
            set
            {
                _PrinterNamePTQD = value;
                this.OnPropertyChanged("PrinterNamePTQD");
            }
        }

        private string _PrinterNameZPQD;
        /// <summary>
        /// 打印机名称(卷票)
        /// </summary>
        public string PrinterNameZPQD
        {
            get { return _PrinterNameZPQD; }
            set
            {
                _PrinterNameZPQD = value;
                this.OnPropertyChanged("PrinterNameZPQD");
            }
        }






        private bool _bPrint;
        /// <summary>
        /// 是否自动打印
        /// </summary>
        public bool bPrint
        {
            get { return _bPrint; }
            set
            {
                _bPrint = value;
                this.OnPropertyChanged("bPrint");
            }
        }

        private bool _bVertical;
        /// <summary>
        /// 是否纵向打印
        /// </summary>
        public bool bVertical
        {
            get { return _bVertical; }
            set
            {
                _bVertical = value;
                this.OnPropertyChanged("bVertical");
            }
        }

        /// <summary>
        /// Margins are stored as text; nothing in this class parses or range-checks them.
        /// </summary>
        private string _lMargin;
        /// <summary>
        /// 左边距
        /// </summary>
        public string LMargin
        {
            get { return _lMargin; }
            set
            {
                _lMargin = value;
                this.OnPropertyChanged("LMargin");
            }
        }

        private string _tMargin;
        /// <summary>
        /// 上边距
        /// </summary>
        public string TMargin
        {
            get { return _tMargin; }
            set
            {
                _tMargin = value;
                this.OnPropertyChanged("TMargin");
            }
        }

        private string _lMarginZP;
        /// <summary>
        /// 左边距(专票)
        /// </summary>
        public string LMarginZP
        {
            get { return _lMarginZP; }
            set
            {
                _lMarginZP = value;
                this.OnPropertyChanged("LMarginZP");
            }
        }

        private string _tMarginZP;
        /// <summary>
        /// 上边距(专票)
        /// </summary>
        public string TMarginZP
        {
            get { return _tMarginZP; }
            set
            {
                _tMarginZP = value;
                this.OnPropertyChanged("TMarginZP");
            }
        }

        private string _tMarginJDC;
        /// <summary>
        /// 上边距(机动车发票)
        /// </summary>
        public string TMarginJDC
        {
            get { return _tMarginJDC; }
            set
            {
                _tMarginJDC = value;
                this.OnPropertyChanged("TMarginJDC");
            }
        }

        private string _lMarginJDC;
        /// <summary>
        /// 左边距(机动车发票)
        /// </summary>
        public string LMarginJDC
        {
            get { return _lMarginJDC; }
            set
            {
                _lMarginJDC = value;
                this.OnPropertyChanged("LMarginJDC");
            }
        }



        private string _tMarginESC;
        /// <summary>
        /// 上边距(二手车发票)
        /// </summary>
        public string TMarginESC
        {
            get { return _tMarginESC; }
            set
            {
                _tMarginESC = value;
                this.OnPropertyChanged("TMarginESC");
            }
        }

        private string _lMarginESC;
        /// <summary>
        /// 左边距(二手车发票)
        /// </summary>
        public string LMarginESC
        {
            get { return _lMarginESC; }
            set
            {
                _lMarginESC = value;
                this.OnPropertyChanged("LMarginESC");
            }
        }


        /// <summary>
        /// The four list-margin properties share names and string types with InvoiceSetting, so
        /// CopyAttributeTo carries them over, and on the InvoiceSetting side they are kept out of
        /// JSON.
        /// </summary>
        private string _leftMarginPTQD;
        /// <summary>
        /// 卷票清单左边距
        /// </summary>
        public string LeftMarginPTQD
        {
            get { return _leftMarginPTQD; }
            set
            {
                _leftMarginPTQD = value;
                this.OnPropertyChanged("LeftMarginPTQD");
            }
        }

        private string _topMarginPTQD;
        /// <summary>
        /// 卷票清单上边距
        /// </summary>
        public string TopMarginPTQD
        {
            get { return _topMarginPTQD; }
            set
            {
                _topMarginPTQD = value;
                this.OnPropertyChanged("TopMarginPTQD");
            }
        }

        private string _leftMarginZPQD;
        /// <summary>
        /// 专票卷票清单左边距
        /// </summary>
        public string LeftMarginZPQD
        {
            get { return _leftMarginZPQD; }
            set
            {
                _leftMarginZPQD = value;
                this.OnPropertyChanged("LeftMarginZPQD");
            }
        }

        private string _topMarginZPQD;
        /// <summary>
        /// 专票卷票清单上边距
        /// </summary>
        public string TopMarginZPQD
        {
            get { return _topMarginZPQD; }
            set
            {
                _topMarginZPQD = value;
                this.OnPropertyChanged("TopMarginZPQD");
            }
        }

        /// <summary>
        /// Copied to InvoiceSetting.Czy by name; bZDYT and bRZ below are copied as well, and
        /// IsValueChange compares them as boxed bools by value.
        /// </summary>
        private string _czy;
        /// <summary>
        /// 操作员
        /// </summary>
        public string Czy
        {
            get { return _czy; }
            set
            {
                _czy = value;
                this.OnPropertyChanged("Czy");
            }
        }

        private bool _bZDYT;
        /// <summary>
        /// 是否已经在抵扣平台自动勾选
        /// </summary>
        public bool bZDYT
        {
            get { return _bZDYT; }
            set
            {
                _bZDYT = value;
                this.OnPropertyChanged("bZDYT");
            }
        }

        private bool _bRZ;
        /// <summary>
        /// 是抵扣发票否自动认证
        /// </summary>
        public bool bRZ
        {
            get { return _bRZ; }
            set
            {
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



        /// <summary>
        /// ServicePath and bBW also share names with InvoiceSetting and are copied and compared
        /// like the other shared properties.
        /// </summary>
        private string _servicePath;

        /// <summary>
        /// WebService路径
        /// </summary>
        public string ServicePath
        {
            get { return _servicePath; }
            set
            {
                _servicePath = value;
                this.OnPropertyChanged("ServicePath");
            }
        }

        private bool _bBW;

        /// <summary>
        /// 是否使用百望
        /// </summary>
        public bool bBW
        {
            get { return _bBW; }
            set
            {
                _bBW = value;
                this.OnPropertyChanged("bBW");
            }
        }


        /// <summary>
        /// 构造函数
        /// </summary>
        public PreviewInvoiceSetting()
        {
            // These assignments write the fields directly, so no PropertyChanged is raised; the
            // other fields keep their defaults, null strings and false bools, apart from the two
            // collections initialised above.
            this._inputFolder = null;
            this._outputFolder = null;
        }

        /// <summary>
        /// 检查信息是否有效
        /// </summary>
        /// <returns></returns>
        public string CheckValid()
        {
            // An empty string means valid; failed checks append their messages in this order:
            // equipment codes, Nsrsbh, Skpbh, then the folder.
            StringBuilder checkBuilder = new StringBuilder();
            // A single EquipmentCode or any entry in EquipmentCodeList satisfies this check; a
            // null EquipmentCodeList together with an empty EquipmentCode throws.
            if (string.IsNullOrEmpty(this.EquipmentCode) && this.EquipmentCodeList.Count == 0)
            {
                checkBuilder.Append("税控设备编号不能为空；");
            }
            // Unlike InvoiceSetting.CheckValid, Nsrsbh and Skpbh are required here, and an empty
            // string fails the same as null; an instance missing all of them returns the
            // equipment, Nsrsbh and Skpbh messages back to back.
            if (string.IsNullOrEmpty(this.Nsrsbh))
            {
                checkBuilder.Append("纳税人识别号为空；");
            }
            if (string.IsNullOrEmpty(this.Skpbh))
            {
                checkBuilder.Append("税控盘编号（航信盘或百望盘）为空；");
            }

            // A null or empty SoftFolder passes; only a non-empty path that Directory.Exists does
            // not find adds the message.
            this.checkFolderValid(checkBuilder, this.SoftFolder, "税控软件目录;");


            return checkBuilder.ToString();
        }


        /// <summary>
        /// 检查目录是否存在
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="folder">目录全路径</param>
        /// <param name="error">无效时拼上对应的错误</param>
        private void checkFolderValid(StringBuilder builder, string folder, string error)
        {
            // Directory.Exists returns false rather than throwing for malformed or inaccessible
            // paths, so those report as missing too.
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
            {
                builder.Append(error);
            }
        }

        /// <summary>
        /// Copies each property value of this instance onto the InvoiceSetting property with the
        /// same name, found by a case-sensitive lookup; target-only properties such as KeyPassword,
        /// PrintSetting, BWServerIP, BWServerPort, TerminalIdentify and ZcmList keep their current
        /// values.
        /// </summary>
        public void CopyAttributeTo(InvoiceSetting toSetting)
        {
            // GetProperties returns every public property of this class, including the
            // auto-properties jpVolumeInfo and ptVolumeInfo, which are copied the same way.
            System.Reflection.PropertyInfo[] infoArray = this.GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo info in infoArray)
            {
                System.Reflection.PropertyInfo toInfo = toSetting.GetType().GetProperty(info.Name);
                // Properties with no same-named counterpart, such as PrinterName or InputFolder,
                // are skipped instead of throwing.
                if (toInfo == null)
                {
                    continue;
                }
                // Values are passed by reference, so EquipmentCodeList and the volume-info objects
                // end up shared by the two instances, and each target setter raises its own
                // PropertyChanged. A same-named property of a different type would make Invoke
                // throw; the shared names here have matching types.
                toInfo.GetSetMethod().Invoke(toSetting, new object[] { info.GetGetMethod().Invoke(this, null) });
            }
        }


        /// <summary>
        /// Returns true at the first shared property whose values differ and false otherwise;
        /// properties found only on this class are ignored, so a change to PrinterName alone never
        /// makes it return true.
        /// </summary>
        public bool IsValueChange(InvoiceSetting other)
        {
            System.Reflection.PropertyInfo[] infoArray = this.GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo info in infoArray)
            {
                // GetProperty matches the exact name among the other instance's public properties;
                // a null other throws here.
                System.Reflection.PropertyInfo otherInfo = other.GetType().GetProperty(info.Name);
                if (otherInfo == null)
                {
                    continue;
                }
                object thisValue = info.GetGetMethod().Invoke(this, null);
                object otherValue = otherInfo.GetGetMethod().Invoke(other, null);
                // A property that is null on both sides counts as equal.
                if (thisValue != null || otherValue != null)
                {
                    // Strings and boxed bools compare by value, and jpVolumeInfo and ptVolumeInfo
                    // use whatever Equals FPVolumeInfo defines; Nsrsbh set here but null in other
                    // returns true at once.
                    if (thisValue == null || otherValue == null || !thisValue.Equals(otherValue))
                    {
                        // EquipmentCodeList is skipped whenever it differs, so list contents never
                        // count as a change.
                        if (thisValue != null && thisValue.GetType() == typeof(List<string>))
                        {
                            continue;
                        }
                        if (otherValue != null && otherValue.GetType() == typeof(List<string>))
                        {
                            continue;
                        }
                        //列出税盘传输总量需要特殊处理，由于加入了已使用的增加信息，所以没法进行比较
                        if (thisValue != null && thisValue.GetType() == typeof(Dictionary<string, string>))
                        {
                            continue;
                        }
                        if (otherValue != null && otherValue.GetType() == typeof(Dictionary<string, string>))
                        {
                            continue;
                        }
                        // Reached only for a differing value that is neither a List<string> nor a
                        // Dictionary<string, string>.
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
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised; otherwise handlers
            // receive this instance and the property name.
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }
    }
}
