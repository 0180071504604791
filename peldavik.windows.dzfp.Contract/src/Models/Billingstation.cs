/*
 * Holds one tax-control billing station as a bindable model: code, name, taxpayer number, its
 * Taxmech list and string flags for invoicing and checking. Newtonsoft.Json maps the lowercase
 * JSON keys onto the private fields, so deserialization fills state without the setters and raises
 * no PropertyChanged. After that, each setter except IsVirtulBillstation raises PropertyChanged
 * with its own property name. DisplayName joins Name and Stationcode for list controls, and a
 * private helper builds a caller chain from the current stack.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class Billingstation : INotifyPropertyChanged
    {
        [JsonProperty("stationcode")]
        private string _stationcode;

        [JsonProperty("name")]
        private string _name;

        [JsonProperty("nsrsbh")]
        private string _nsrsbh;

        [JsonProperty("taxmech")]
        private List<Taxmech> _taxmeches;

        [JsonProperty("isInvoice")]
        private string _isInvoice;

        [JsonProperty("isVatCheck")]
        private string _isVatCheck;

        /// <summary>
        /// 税控发行机号
        /// </summary>
        public string Stationcode
        {
            get { return _stationcode; }
            set
            {
                _stationcode = value;
                OnPropertyChanged("Stationcode");
            }
        }

        /// <summary>
        /// 税控发行机名称
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string Nsrsbh
        {
            get { return _nsrsbh; }
            set
            {
                _nsrsbh = value;
                OnPropertyChanged("Nsrsbh");
            }
        }

        public List<Taxmech> Taxmeches
        {
            get {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
                GetStackTraceModelName();
                System.Diagnostics.StackFrame[] frames = st.GetFrames();
                foreach (System.Diagnostics.StackFrame t in frames)
                {
                }
                // Returns the stored list itself, so callers that add or remove items change this
                // station's list without any Taxmeches change event.
                return _taxmeches; 
            }
            set
            {
                _taxmeches = value;
                OnPropertyChanged("Taxmeches");
            }
        }

        /// <summary>
        /// 获取引用堆栈列表
        /// </summary>
        /// <returns>返回引用堆栈名称，格式：名称1->名称2</returns>
        private static string GetStackTraceModelName()
        {
            // Frame 0 is this helper itself, which is why the loop below starts at index 1.
            System.Diagnostics.StackFrame[] StackFrames = new System.Diagnostics.StackTrace().GetFrames();
            // 过滤无关方法名
            string method_filter = "ResponseWrite,ResponseWriteError,";
            string stack_names = string.Empty;
            string method_name = string.Empty;
            for (int i = 1; i < StackFrames.Length; i++)
            {
                // Walking stops at the first frame with no IL offset, so no frame beyond it is
                // included.
                if (StackFrames[i].GetILOffset() == -1)
                {
                    // -1换句话说的Native的代码，.NET的核心实现由C++实现无IL
                    break;
                }
                //增组装堆栈名称
                method_name = StackFrames[i].GetMethod().Name;
                // This is a substring test on the comma-joined filter text, so any method name
                // found inside that text is dropped.
                if (!method_filter.Contains(method_name))
                {
                    // Prepending puts outer callers first: with caller A and A's caller B, the
                    // text becomes "A()->" and then "B()->A()->".
                    stack_names = method_name + "()->" + stack_names;
                }
            }
            StackFrames = null;
            method_name = null;
            method_filter = null;
            // Strips the trailing arrow, so the example returns "B()->A()"; if no frame was kept
            // the result is empty.
            return stack_names.TrimEnd('-', '>');
        }

        /// <summary>
        /// 为了方便List控件获取显示内容，添加个名称：Name(code)
        /// </summary>
        public string DisplayName
        {
            // For Name "Station" and Stationcode "01" this gives "Station(01)"; a null part is
            // concatenated as empty text.
            get { return Name + '(' + Stationcode + ')'; }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 是否开票
        /// </summary>
        public string IsInvoice
        {
            get { return _isInvoice; }
            set { _isInvoice = value; OnPropertyChanged("IsInvoice"); }
        }
        /// <summary>
        ///  是否查验
        /// </summary>
        public string IsVatCheck
        {
            get { return _isVatCheck; }
            set { _isVatCheck = value;OnPropertyChanged("IsVatCheck"); }
        }
        /// <summary>
        /// 是否是虚拟发行机
        /// </summary>
        public bool IsVirtulBillstation
        {
            // Unlike the other setters this one raises no PropertyChanged.
            set { _isVirtulBillstation = value; }
            get { return _isVirtulBillstation; }
        }

        private bool _isVirtulBillstation;
    }
}
