/*
 * Provides a picker whose SearchText both filters a popup list (popupView) over Source and shows
 * the chosen item's DisplayName value. The first text change copies Source into itemsSource; each
 * later change filters that copy by the property names in SearchPath and rewrites Source in place,
 * opening the popup when something matches and closing it when nothing does. Clicking a list item
 * binds SearchText to it, stores it as the selected item and copies its display value into
 * ShowText. Selection changes are passed on through SelectedChangeEvent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// ComboxUserName.xaml 的交互逻辑
    /// </summary>
    public partial class ComboxUserName : UserControl
    {
        private object selectedItem;
        /// <summary>
        /// The setter also selects and displays the item through SetSelectedItems;
        /// popupView_MouseDown writes the field directly and so skips that step.
        /// </summary>
        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                SetSelectedItems(value);
            }
        }

        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register("DisplayName", typeof(string), typeof(ComboxUserName), new PropertyMetadata(string.Empty, (d, e) => { }));
        public string DisplayName
        {
            get
            {
                return (string)GetValue(DisplayNameProperty);
            }
            set
            {
                SetValue(DisplayNameProperty, value);
            }
        }

        public static readonly DependencyProperty ShowTextProperty = DependencyProperty.Register("ShowText", typeof(string), typeof(ComboxUserName), new PropertyMetadata(""));
        public string ShowText
        {
            get
            {
                return (string)GetValue(ShowTextProperty);
            }
            set
            {
                SetValue(ShowTextProperty, value);
            }
        }

        /// <summary>
        /// Declared as IEnumerable&lt;object&gt;, but searching clears and refills it through
        /// IList, so the bound collection must implement IList.
        /// </summary>
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(IEnumerable<object>), typeof(ComboxUserName), new PropertyMetadata(null));
        public IEnumerable<object> Source
        {
            get
            {
                return (IEnumerable<object>)GetValue(SourceProperty);
            }
            set
            {
                SetValue(SourceProperty, value);
            }
        }

        public static readonly DependencyProperty SearchPathProperty =
            DependencyProperty.Register("SearchPath", typeof(string), typeof(ComboxUserName), new PropertyMetadata(""));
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
        /// Later filters start from this copy rather than from Source, which shrinks to the current
        /// matches.
        /// </summary>
        public ObservableCollection<object> itemsSource = new ObservableCollection<object>();
        /// <summary>
        /// Stays true for the whole first TextChanged run and is cleared only at its end; nothing
        /// in this class sets it back, so the copy is taken once.
        /// </summary>
        private bool firstSearch = true;


        public ComboxUserName()
        {
            InitializeComponent();
            // Bindings without an explicit source resolve against this control's own properties
            // such as ShowText.
            this.DataContext = this;
        }
        public delegate void ChangeHandler(object sender, SelectionChangedEventArgs e);
        public event ChangeHandler SelectedChangeEvent;
        public DataTemplate MyTemplate { get; set; }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            
        }

        private void popupView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (popupView.SelectedItem != null)
            {
                // Lookup is by reference, so index is the position of the clicked instance itself.
                var index = Source.ToList().IndexOf(popupView.SelectedItem);
                SearchText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(DisplayName) { Source = Source.ToList()[index], Mode = System.Windows.Data.BindingMode.OneWay });
                // The DisplayName property must exist, otherwise ShowText
                // assignment throws; nothing catches it here.
                selectedItem = Source.ToList()[index];

                // 确保这里的逻辑只传递相关属性的值给ShowText
                ShowText = selectedItem.GetType().GetProperty(DisplayName).GetValue(selectedItem, null)?.ToString();

                popupContent.IsOpen = false;
            }
        }
        /// <summary>
        /// Acts only when that same instance is in Source; otherwise selection and text stay as
        /// they were.
        /// </summary>
        public void SetSelectedItems(object item)
        {
            if (item == null) return;
            if (Source.Any(x => x == item))
            {
                popupView.SelectedItem = item;
                SearchText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(DisplayName) { Source = item, Mode = System.Windows.Data.BindingMode.OneWay });
            }
        }

        /// <summary>
        /// itemsSource is not cleared here, so a second call would append duplicates; it runs only
        /// while firstSearch is true.
        /// </summary>
        private void FirstInitlize()
        {
            if (Source != null)
            {
                for (int i = 0; i < Source.Count(); i++)
                {
                    itemsSource.Add(Source.ToList()[i]);
                }
            }
           
        }
        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Source != null)
            {
                if (firstSearch)
                {
                    FirstInitlize();
                }
                var textBox = sender as TextBox;
                var seachpath = SearchPath.Split(',');

                // 搜索逻辑，基于搜索路径中指定的属性进行筛选
                var filterResult = itemsSource.Where(x =>
                {
                    // 针对每个item使用反射获取属性值
                    foreach (var item in x.GetType().GetProperties())
                    {
                        // 检查当前属性是否在搜索路径中
                        if (seachpath.Where(a => a == item.Name).Count() > 0)
                        {
                            // 检查属性值是否包含搜索文本
                            if (item.GetValue(x, null)?.ToString()?.Contains(textBox.Text) == true)
                            {
                                return true;
                            }
                            continue;
                        }
                    }
                    return false;
                }).ToList();

                // On the first run firstSearch is still true, so matches leave the popup as it is,
                // while no matches still close it.
                if (filterResult != null && filterResult.Count > 0)
                {
                    if (!firstSearch)
                    {
                        popupContent.IsOpen = true;
                    }
                }
                else
                {
                    popupContent.IsOpen = false;
                }

                // 更新Source集合以反映筛选结果
                var k = Source.ToList();
                k.Clear();
                filterResult.ForEach(x => k.Add(x));

                (Source as IList).Clear();
                k.ForEach(x =>
                {
                    (Source as IList).Add(x);
                });

                if (firstSearch)
                {
                    firstSearch = false;
                }
            }
        }

        /// <summary>
        /// The selected item, not the list, is passed as the sender; SelectedItem and ShowText are
        /// not updated here.
        /// </summary>
        private void popupView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as Selector).SelectedItem != null)
            {
                SelectedChangeEvent?.Invoke((sender as Selector).SelectedItem, e);
            }
        }

        private void SearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void SearchText_MouseEnter(object sender, MouseEventArgs e)
        {
            
        }

        /// <summary>
        /// A click on the text opens the popup; PART_ContentHost_LostFocus closes it again on any
        /// loss of focus.
        /// </summary>
        private void SearchText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            popupContent.IsOpen = true;
        }

        private void PART_ContentHost_LostFocus(object sender, RoutedEventArgs e)
        {
            popupContent.IsOpen = false;
        }
    }
}
