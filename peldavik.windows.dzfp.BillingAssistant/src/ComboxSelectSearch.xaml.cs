/*
 * Provides a searchable drop-down picker: textBox1 shows the chosen item, a popup holds a list
 * (popupView) over Source, and typing into SearchText narrows that list. The first text change
 * copies Source into itemsSource, and each later filter reads from that copy and rewrites Source
 * in place. Choosing a list item sets SelectedObj, whose change callback writes the item's
 * DisplayMember value into textBox1; the selection handler then raises SelectedChangeEvent and
 * closes the popup. Sending the string message with token "CloseTax" through the default messenger
 * closes the popup from elsewhere.
 */
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// ComboxSelectSearch.xaml 的交互逻辑
    /// </summary>
    public partial class ComboxSelectSearch : UserControl
    {
        /// <summary>
        /// Logger for the ComboxSelectSearch class
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The managed name differs from the native entry point; SetLastError lets
        /// Marshal.GetLastWin32Error report why a false return happened.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        public static extern bool SystemParametersInfoSet(uint action, uint uiParam,
            uint vparam, uint init);

        [DllImport("User32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// Called once from the constructor with a fixed action code and zero parameters; the
        /// returned success flag is ignored.
        /// </summary>
        void SetMenuAlign()
        {
            SystemParametersInfoSet(0x001C, 0, 0, 0);
        }

        public static readonly DependencyProperty SelectedObjProperty = DependencyProperty.Register("SelectedObj", typeof(object), typeof(ComboxSelectSearch), new PropertyMetadata(OnBillChanged));
        public object SelectedObj
        {
            get
            {
                return GetValue(SelectedObjProperty);
            }

            set
            {
                SetValue(SelectedObjProperty, value);
            }
        }
        public delegate void ChangeHandler(object sender, SelectionChangedEventArgs e);
        public event ChangeHandler SelectedChangeEvent;
        public DataTemplate MyTemplate
        {
            get;
            set;
        }
        /// <summary>
        /// Read both by reflection in OnBillChanged and as the binding path in the selection
        /// methods.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberProperty = DependencyProperty.Register("DisplayMember", typeof(string), typeof(ComboxSelectSearch), new PropertyMetadata(string.Empty, (d, e) => { }));
        public string DisplayMember
        {
            get
            {
                return (string)GetValue(DisplayMemberProperty);
            }
            set
            {
                SetValue(DisplayMemberProperty, value);
            }
        }

        /// <summary>
        /// Searching clears and refills this collection in place, so it must implement IList and
        /// hold reference types for the IEnumerable&lt;object&gt; casts to be non-null.
        /// </summary>
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(IEnumerable), typeof(ComboxSelectSearch), new PropertyMetadata(null));
        public IEnumerable Source
        {
            get
            {
                return (IEnumerable)GetValue(SourceProperty);
            }
            set
            {
                SetValue(SourceProperty, value);
            }
        }

        /// <summary>
        /// Comma-separated property names, e.g. "Name,Code"; dotted entries such as "Tax.Name"
        /// search one level into a nested object.
        /// </summary>
        public static readonly DependencyProperty SearchPathProperty =
            DependencyProperty.Register("SearchPath", typeof(string), typeof(ComboxSelectSearch), new PropertyMetadata(""));
        public string SearchPath
        {
            get
            {
                return (string)GetValue(SearchPathProperty);
            }
            set
            {
                SetValue(SearchPathProperty, value);
            }
        }

        /// <summary>
        /// Filtering always starts from this copy because Source itself shrinks to the current
        /// matches.
        /// </summary>
        public ObservableCollection<object> itemsSource = new ObservableCollection<object>();
        /// <summary>
        /// RefreshInit sets this back to true so the next text change copies Source again.
        /// </summary>
        private bool firstSearch = true;
        public void RefreshInit()
        {
            firstSearch = true;
        }
        public ComboxSelectSearch()
        {
            InitializeComponent();
            SetMenuAlign();
            //接受关闭税率下拉款的消息
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, "CloseTax", _ =>
           {
               if (popupContent != null)
               {
                   popupContent.IsOpen = false;
               }
               return;
           });
        }

        /// <summary>
        /// Matches the public property named by DisplayMember and writes its value to textBox1; a
        /// non-string value gives null text, and a null new value, as from ClearStatus, leaves the
        /// text as it was.
        /// </summary>
        private static void OnBillChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            var us = (sender as ComboxSelectSearch);
            var obj = args.NewValue;
            if (obj == null) return;
            foreach (var prop in obj.GetType().GetProperties())
            {
                if (prop.Name == us.DisplayMember)
                {
                    us.textBox1.Text = prop.GetValue(obj, null) as string;
                }
            }
        }

        private IntPtr GetHwnd(Popup popup)
        {
            // If the popup child has no presentation source yet, the cast gives null and reading
            // Handle throws; ToggleButton_Checked catches and logs that.
            return (PresentationSource.FromVisual(popup.Child) as HwndSource).Handle;
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Popup visibility follows the toggle's checked state; keyboard focus then moves to
            // the popup's native window.
            popupContent.IsOpen = (sender as ToggleButton).IsChecked.Value;
            try
            {
                SetFocus(GetHwnd(popupContent));
            }
            catch (Exception ex)
            {
                logger.Error("获取焦点出错" + ex.Message);
            }
            
        }

        private void popupView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (popupView.SelectedItem != null)
            {
                var index = (Source as IEnumerable<object>).ToList().IndexOf(popupView.SelectedItem);
                // The one-way binding keeps textBox1 in step with later changes to the item's
                // DisplayMember property.
                textBox1.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(DisplayMember) { Source = (Source as IEnumerable<object>).ToList()[index], Mode = System.Windows.Data.BindingMode.OneWay });

                popupContent.IsOpen = false;
            }
        }
        /// <summary>
        /// Items are compared by reference, so an equal but distinct object is ignored; a changed
        /// popupView selection also raises popupView_SelectionChanged.
        /// </summary>
        public void SetSelectedItems(object item)
        {
            if (item == null) return;
            if ((Source as IEnumerable<object>).Any(x => x == item))
            {
                popupView.SelectedItem = item;
                textBox1.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(DisplayMember) { Source = item, Mode = System.Windows.Data.BindingMode.OneWay });
            }
        }
        public void ClearStatus()
        {
            SelectedObj = null;
             
             SearchText.Text = null;
        }
        /// <summary>
        /// Clearing first keeps a second snapshot after RefreshInit from duplicating items.
        /// </summary>
        private void FirstInitlize()
        {
            itemsSource.Clear();
            for (int i = 0; i < (Source as IEnumerable<object>).Count(); i++)
            {
                itemsSource.Add((Source as IEnumerable<object>).ToList()[i]);
            }
        }
        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (firstSearch)
                {
                    FirstInitlize();
                    firstSearch = false;
                }
                var textBox = sender as TextBox;
                // Example: SearchPath "Name,Code" with text "01" keeps an item whose Name or Code,
                // as a string, contains "01"; matching is case-sensitive, and empty text keeps
                // every item with a non-null value in a listed property.
                var seachpath = SearchPath.Split(',');
                var filterResult = itemsSource.Where(x =>
                {
                    var xType = x.GetType();

                    // 如果搜索路径中存在嵌套属性（包括点分割），则进行特定的检查
                    if (seachpath.Any(a => a.Contains(".")))
                    {
                        // Only the first entry's first segment picks the sub-object, so every
                        // dotted entry is read from that one object: "Tax.Name,Tax.Rate" fetches
                        // x.Tax and tests its Name and Rate.
                        var firstElement = seachpath[0].Split('.');
                        var subObj = x.GetType().GetProperties().Where(a => a.Name == firstElement[0]).FirstOrDefault().GetValue(x, null);

                        foreach (var item in subObj.GetType().GetProperties())
                        {
                            // 检查当前属性是否匹配搜索路径中的任意部分
                            if (seachpath.Where(a => a.Split('.')[1] == item.Name).Count() > 0 &&
                                (item.GetValue(subObj, null)?.ToString()?.Contains(textBox.Text) ?? false))
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // 直接属性比较
                        foreach (var item in xType.GetProperties())
                        {
                            // 检查当前属性是否匹配搜索路径中的任意部分
                            if (seachpath.Where(a => a == item.Name).Count() > 0 &&
                                (item.GetValue(x, null)?.ToString()?.Contains(textBox.Text) ?? false))
                            {
                                return true; // 任一字段匹配则保留该元素
                            }
                        }
                    }

                    return false; // 没有任何字段匹配则排除该元素
                })
                .ToList();


                // filterResult is complete before Source is cleared, so an exception while
                // matching is logged and Source stays unchanged.
                var k = new List<object>();
                filterResult.ForEach(x => k.Add(x));
                (Source as IList).Clear();
                k.ForEach(x =>
                {
                    (Source as IList).Add(x);
                });
            }
            catch (Exception ex)
            {
                logger.Error("搜索报错" + ex.Message);
            }
          
        }

        /// <summary>
        /// SelectedObj is set first so textBox1 shows the choice before listeners run; clearing
        /// SearchText afterwards reruns the filter with empty text.
        /// </summary>
        private void popupView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if ((sender as ListView).SelectedItem != null)
                {
                    SelectedObj = popupView.SelectedItem;
                    SelectedChangeEvent?.Invoke(sender, e);
                    SearchText.Text = "";
                    popupContent.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error("popupView_SelectionChanged的错误" + ex.Message);
            }
        }
    }
}
