/*
 * A WPF control for picking several values at once. Text typed into an editor built in code
 * filters the popup list (popupView) through the default collection view of its ItemsSource.
 * Enter, or a press on the popup, appends the popup's SelectedValue to items. Up and Down move the
 * popup selection while the popup is open. Each addition first goes to the optional
 * ValitionSelected handler, which gets a copy of items plus the candidate value and can refuse it.
 * Setting SelectedItems refills items with ListBoxItem wrappers, and Back/Delete in listBox1 or
 * the delete command remove entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// MultiSelectedBox.xaml 的交互逻辑
    /// </summary>
    public partial class MultiSelectedBox : UserControl
    {
        /// <summary>
        /// The wildcard meaning "search every qualifying property"; the FilterFileds default uses
        /// the same literal.
        /// </summary>
        private const string defaultFilter = "*";
        /// <summary>
        /// Per-instance id; MrMoji_TimesUp refilters only when it receives exactly this string.
        /// </summary>
        private string invokeId = Guid.NewGuid().ToString();
        /// <summary>
        /// Separators for FilterFileds: "Name;Code|Title" yields three property names, and empty
        /// entries between separators are dropped.
        /// </summary>
        char[] spliter = new char[] { ';', '|' };
        /// <summary>
        /// The editor is created in code, not in markup; all typing, filtering and popup keyboard
        /// navigation go through it.
        /// </summary>
        TextBox textEdit;
        public MultiSelectedBox()
        {
            // Must run first, because listBox1 and the resources looked up below come from the
            // markup.
            InitializeComponent();
            // MaxLength caps the filter text at 20 characters.
            textEdit = new TextBox()
            {
                Style = this.FindResource("simpleTextBoxStyle") as Style,
                MaxLength = 20
            };
            textEdit.TextChanged += textEdit_TextChanged;
            // PreviewKeyDown lets the control see Up, Down, Enter, Back and Delete before the
            // TextBox processes them; marking them handled stops the TextBox from acting on them.
            textEdit.PreviewKeyDown += textEdit_KeyDown;
            textEdit.Loaded += textEdit_Loaded;
            textEdit.LostFocus += textEdit_LostFocus;
            textEdit.GotFocus += TextEdit_GotFocus;
            listBox1.KeyDown += listBox1_KeyDown;

        }

        /// <summary>
        /// The popup opens whenever the editor gains focus, even while the text is empty.
        /// </summary>
        private void TextEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            OpenPopupView();
        }

        /// <summary>
        /// The current selection. InputAccept and DeleteItem replace it with a new
        /// List&lt;object&gt;, while SetSelectedItems, Clear and cb_New_Executed change it in
        /// place.
        /// </summary>
        public IEnumerable items
        {
            get
            {
                return (IEnumerable)GetValue(itemsProperty);
            }
            set { SetValue(itemsProperty, value); }
        }
        /// <summary>
        /// No change callback is registered, so nothing in this class reacts when items is
        /// reassigned.
        /// </summary>
        public static readonly DependencyProperty itemsProperty =
            DependencyProperty.Register("items", typeof(IEnumerable), typeof(MultiSelectedBox), new PropertyMetadata(null));



        /// <summary>
        /// Assigning this runs the callback below, which validates the value and then refills items
        /// from it.
        /// </summary>
        public IEnumerable SelectedItems
        {
            get
            {
                return (IEnumerable)GetValue(SelectedItemsProperty);
            }
            set { SetValue(SelectedItemsProperty, value); }
        }
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IEnumerable), typeof(MultiSelectedBox), new PropertyMetadata(null, (d, e) =>
                {
                    // d is always a MultiSelectedBox because the property is registered on that
                    // type.
                    var mBox = d as MultiSelectedBox;
                    List<object> list = new List<object>();
                    // The new value is read as an IEnumerable<object>; a null value or a sequence of
                    // value types is treated as empty.
                    foreach (var item in (e.NewValue as IEnumerable<object>) ?? Enumerable.Empty<object>())
                    {
                        list.Add(item);
                    }
                    // Any enumerable items are copied into a list at this point; a null items
                    // counts as empty.
                    var param = Tuple.Create((mBox.items ?? Enumerable.Empty<object>()).Cast<object>().ToList(), mBox.popupView.SelectedValue);
                    // The validator sees a copy of items and the popup's current SelectedValue,
                    // not the incoming list. Returning false leaves items untouched.
                    if (mBox.ValitionSelected == null || mBox.ValitionSelected(param))
                    {
                        mBox.SetSelectedItems(list);
                    }
                }));
        /// <summary>
        /// Property names the default filter searches. "*" (the default) searches every qualifying
        /// property, a separated list names specific properties, and null or empty makes every
        /// non-string item fail the filter.
        /// </summary>
        public string FilterFileds
        {
            get
            {
                return (string)GetValue(FilterFiledsProperty);
            }
            set
            {
                SetValue(FilterFiledsProperty, value);
            }
        }
        public static readonly DependencyProperty FilterFiledsProperty =
            DependencyProperty.Register("FilterFileds", typeof(string), typeof(MultiSelectedBox), new PropertyMetadata("*"));

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }
        /// <summary>
        /// The popup shows this collection directly, and SetFiltedView filters its default view, so
        /// other controls bound to the same collection without their own view see the same filter.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(MultiSelectedBox), new PropertyMetadata((d, e) =>
            {
                MultiSelectedBox m_this = d as MultiSelectedBox;
                m_this.popupView.ItemsSource = m_this.ItemsSource;
            }));

        public string DisplayMember
        {
            get
            {
                return GetValue(DisplayMemberProperty) as string;
            }
            set
            {
                SetValue(DisplayMemberProperty, value);
            }
        }
        /// <summary>
        /// Forwarded to popupView.DisplayMemberPath; GenerateBoxItem also uses it as the binding
        /// path for each entry's Tag.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register("DisplayMember", typeof(string), typeof(MultiSelectedBox), new PropertyMetadata(string.Empty, (d, e) =>
                {
                    MultiSelectedBox m_this = d as MultiSelectedBox;
                    m_this.popupView.DisplayMemberPath = m_this.DisplayMember;
                }));

        public GridView PopupView
        {
            get
            {
                return (GridView)GetValue(PopupViewProperty);
            }
            set
            {
                SetValue(PopupViewProperty, value);
            }
        }


        /// <summary>
        /// The GridView becomes popupView.View, which defines the popup's columns.
        /// </summary>
        public static readonly DependencyProperty PopupViewProperty =
            DependencyProperty.Register("PopupView", typeof(GridView), typeof(MultiSelectedBox), new PropertyMetadata((d, e) =>
                {
                    MultiSelectedBox m_this = d as MultiSelectedBox;
                    m_this.popupView.View = m_this.PopupView;
                }));




        public int DelayInterval
        {
            get
            {
                return (int)GetValue(DelayIntervalProperty);
            }
            set
            {
                SetValue(DelayIntervalProperty, value);
            }
        }
        public static readonly DependencyProperty DelayIntervalProperty =
            DependencyProperty.Register("DelayInterval", typeof(int), typeof(MultiSelectedBox), new PropertyMetadata(300));

        /// <summary>
        /// 过滤器，可以不填
        /// </summary>
        public Predicate<object> Filter { get; set; }


        /// <summary>
        /// Rebuilds the filter on popupView's default view from the editor text. The work is queued
        /// with Dispatcher.BeginInvoke, so it runs after the current input event finishes.
        /// </summary>
        private void SetFiltedView()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The text is read when the queued action runs and captured by the predicate,
                    // so every text change installs a new predicate bound to that text.
                    string txt = textEdit.Text;

                    var view = CollectionViewSource.GetDefaultView(popupView.ItemsSource);

                    if (view != null && view.CanFilter)
                    {
                        // Empty text clears the filter and returns early, which also skips
                        // selecting the first item below.
                        if (string.IsNullOrEmpty(txt))
                        {
                            view.Filter = null;
                            return;
                        }
                        // A caller-supplied Filter replaces the built-in matching entirely and
                        // ignores the typed text.
                        if (Filter != null)
                        {
                            view.Filter = Filter;
                        }
                        else
                        {
                            // Matching is case-insensitive by lowering both sides: for the text
                            // "ab", the string item "xABy" becomes "xaby", which contains "ab".
                            view.Filter = o =>
                            {
                                bool res = false;
                                if (o is string)
                                {
                                    string resultStr = o as string;
                                    if (!string.IsNullOrEmpty(resultStr))
                                        res = resultStr.ToLower().Contains(txt.ToLower());
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(FilterFileds))
                                        return false;

                                    var propertyInfoArray = o.GetType().GetProperties();



                                    // Only the exact value "*" takes this branch; "*;Name" goes to
                                    // the split branch, where "*" matches no property name.
                                    if (FilterFileds == "*")
                                    {
                                        // Stops at the first matching property. Types such as
                                        // string (base Object) and int (base ValueType) qualify; a
                                        // type deriving from a class outside the System namespace
                                        // does not.
                                        foreach (var propertyInfo in propertyInfoArray)
                                        {
                                            // BaseType is null for interface-typed properties, so
                                            // such a property is skipped here.
                                            if (propertyInfo.PropertyType.BaseType != null && propertyInfo.PropertyType.BaseType.Namespace == "System")
                                            {
                                                object target1 = propertyInfo.GetValue(o, null);
                                                if (target1 != null)
                                                {
                                                    // Values are compared through ToString, so an int
                                                    // property holding 1234 matches the text "23".
                                                    res = target1.ToString().ToLower().Contains(txt.ToLower());
                                                }

                                                if (res)
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For example, "Code;Name" produces ["Code", "Name"],
                                        // which are checked in that order.
                                        var filters = this.FilterFileds.Split(spliter, StringSplitOptions.RemoveEmptyEntries);
                                        if (filters != null && filters.Any())
                                        {
                                            foreach (var item in filters)
                                            {
                                                // Names must match property names exactly and
                                                // case-sensitively; unknown names are skipped.
                                                PropertyInfo data1 = propertyInfoArray.FirstOrDefault(x => x.Name == item);
                                                if (data1 != null && data1.PropertyType.BaseType.Namespace == "System")
                                                {

                                                    object target1 = data1.GetValue(o, null);
                                                    if (target1 != null)
                                                    {
                                                        res = target1.ToString().ToLower().Contains(txt.ToLower());
                                                    }

                                                    if (res)
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                                return res;
                            };

                        }
                        // popupView.Items follows the filtered default view, so Items[0] is the
                        // first item that passed; selecting it lets Enter accept it at once.
                        if (popupView.Items.Count > 0)
                        {
                            popupView.SelectedItem = popupView.Items[0];
                        }

                    }
                }));

        }



        /// <summary>
        /// Used when listBox1's own area is pressed: it focuses the editor and makes sure the popup
        /// is open.
        /// </summary>
        private void InputReady()
        {
            if (!textEdit.IsFocused)
            {
                textEdit.Focus();
            }
            if (!popupContent.IsOpen)
            {
                popupContent.IsOpen = true;
            }
        }

        private void InputOver()
        {

        }
        /// <summary>
        /// Does nothing unless the popup has a selection. Values are appended without a duplicate
        /// check, so the same value can be added twice.
        /// </summary>
        private void InputAccept()
        {
            if (popupView.SelectedItem != null)
            {
                // SelectedValue equals the selected item itself unless popupView has a
                // SelectedValuePath.
                var param = Tuple.Create((items ?? Enumerable.Empty<object>()).Cast<object>().ToList(), popupView.SelectedValue);
                if (ValitionSelected == null || ValitionSelected(param))
                {
                    var selectedItems = (items ?? Enumerable.Empty<object>()).Cast<object>();
                    // A new list is built and assigned, so items always ends up as a fresh
                    // List<object> instance.
                    var newItems = selectedItems.ToList(); ;
                    newItems.Add(popupView.SelectedValue);
                    items = newItems;
                }
                // Runs whether or not the validator accepted. Clearing the text fires
                // textEdit_TextChanged, which closes the popup and clears the filter through the
                // queued SetFiltedView.
                textEdit.Text = null;
                popupContent.IsOpen = false;
                textEdit.Focus();
            }
        }

        /// <summary>
        /// Expects items to be a List&lt;object&gt;, the type InputAccept and DeleteItem assign;
        /// that same list instance is emptied.
        /// </summary>
        public void Clear()
        {
            (items as List<object>).Clear();
        }
        /// <summary>
        /// Wraps data in a ListBoxItem. Its style and template come from TryFindResource, and its
        /// Tag is bound one-way to the DisplayMember path on the data. An empty DisplayMember binds
        /// Tag to the data object itself.
        /// </summary>
        ListBoxItem GenerateBoxItem(object data)
        {
            ListBoxItem boxItem = new ListBoxItem()
            {
                Style = this.TryFindResource("ListBoxItemStyle") as Style,
                ContentTemplate = this.TryFindResource("ListBoxItemDT") as DataTemplate,
                DataContext = data,
            };
            boxItem.SetBinding(ListBoxItem.TagProperty, new Binding(DisplayMember)
            {
                Source = boxItem.DataContext,
                Mode = BindingMode.OneWay
            });
            return boxItem;
        }

        public void SetSelectedItems(IEnumerable itemsSource)
        {
            if (itemsSource == null)
                return;

            // Replaces contents in place, so items must be an IList; when items is null the
            // call does nothing.
            if (items != null)
            {
                (items as IList).Clear();
                // Each entry is wrapped, so afterwards items holds ListBoxItem objects rather than
                // the raw values.
                foreach (var item in itemsSource)
                {
                    (items as IList).Add(GenerateBoxItem(item));
                }
            }
        }

        /// <summary>
        /// Copies items, removes the first entry equal to selectedItem, and assigns the copy back.
        /// Expects items to be an IEnumerable&lt;object&gt;; a value that is not present returns
        /// without any change.
        /// </summary>
        private void DeleteItem(object selectedItem)
        {
            var newItems = (items as IEnumerable<object>).ToList(); ;

            int index = newItems.IndexOf(selectedItem);
            if (index == -1)
                return;
            index--;
            newItems.Remove(selectedItem);
            items = newItems;
            if (index == -1 && listBox1.Items.Count > 1)
                index = 0;
        }

        public event Action<object, NotifyCollectionChangedEventArgs> SelectionChanged;

        private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Back or Delete removes the selected entry only when it is a ListBoxItem. DeleteItem then
        /// removes it only if items holds that same wrapper, as it does after SetSelectedItems.
        /// </summary>
        private void listBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Back ||
                e.Key == System.Windows.Input.Key.Delete)
            {
                if (listBox1.SelectedItem is ListBoxItem)
                {
                    var selectedItem = listBox1.SelectedItem as ListBoxItem;
                    DeleteItem(selectedItem);
                    e.Handled = true;
                }

            }
        }

        /// <summary>
        /// While the popup is open, losing focus does nothing.
        /// </summary>
        private void textEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            if (popupContent.IsOpen)
                return;
            InputOver();
        }

        /// <summary>
        /// Focusing the editor on load raises GotFocus, which opens the popup.
        /// </summary>
        private void textEdit_Loaded(object sender, RoutedEventArgs e)
        {
            textEdit.Focus();
        }



        /// <summary>
        /// Up and Down are clamped to the list: with the selection at -1 and 5 items, Down moves to
        /// 0, and Up does nothing until the index is above 0. Return is consumed while the popup is
        /// open, even with no selection.
        /// </summary>
        private void textEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            bool handled = false;
            if (popupContent.IsOpen)
            {
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    if (popupView.SelectedIndex < popupView.Items.Count - 1)
                    {
                        popupView.SelectedIndex++;
                        handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.Up)
                {

                    if (popupView.SelectedIndex > 0)
                    {
                        popupView.SelectedIndex--;
                        handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    InputAccept();
                    handled = true;
                }
            }
            // Back with the caret at position 0 (even with text after it) and Delete on empty text
            // are swallowed whether or not the popup is open.
            if ((textEdit.CaretIndex == 0 && e.Key == Key.Back) || (e.Key == System.Windows.Input.Key.Delete && string.IsNullOrEmpty(textEdit.Text)))
            {
                handled = true;
                InputOver();
            }
            // Keys left unhandled reach the TextBox as usual.
            e.Handled = handled;

        }
        /// <summary>
        /// Every edit refilters; non-empty text opens the popup and empty text closes it.
        /// </summary>
        void textEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetFiltedView();
            if (!string.IsNullOrEmpty(textEdit.Text))
            {
                OpenPopupView();
            }
            else
            {
                popupContent.IsOpen = false;
            }
        }

        private void OpenPopupView()
        {
            if (!popupContent.IsOpen)
            {
                popupContent.IsOpen = true;
            }
            var oPoint = Mouse.GetPosition(this);
            Rect Area = new Rect(this.RenderSize);//控件“唤醒”区域
        }

        /// <summary>
        /// Only a call that carries this instance's invokeId refilters.
        /// </summary>
        private void MrMoji_TimesUp(string obj)
        {
            if (obj != invokeId)
                return;
            SetFiltedView();
        }

        /// <summary>
        /// The command parameter is matched against items by reference equality. If nothing
        /// matches, DeleteItem receives null and returns unless items contains null.
        /// </summary>
        private void cb_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter != null)
            {
                object data = (items as IEnumerable<object>).FirstOrDefault(x => { return x == e.Parameter; });
                DeleteItem(data);
            }
        }

        /// <summary>
        /// Every left press on listBox1 is marked handled. Only a press whose original source is a
        /// ScrollViewer focuses the editor, opens the popup and refilters.
        /// </summary>
        private void listBox1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.OriginalSource is ScrollViewer)
            {
                InputReady();
                SetFiltedView();
            }
        }

        /// <summary>
        /// Empties items in place; items must implement IList.
        /// </summary>
        private void cb_New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            (items as IList).Clear();
        }

        /// <summary>
        /// Any mouse press on the popup accepts its current selection.
        /// </summary>
        private void popupView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            InputAccept();//选中当前数据项
            e.Handled = true;
        }

        private void popupView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                InputAccept();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Item1 is a copy of items and Item2 is the candidate value; returning false refuses the
        /// selection.
        /// </summary>
        public delegate bool DependencyPropertyValiator(Tuple<List<object>, object> sender);
        /// <summary>
        /// With several handlers, the invocation returns only the last handler's result.
        /// </summary>
        public event DependencyPropertyValiator ValitionSelected;

        /// <summary>
        /// Keeps the highlighted popup item visible as Up and Down move it.
        /// </summary>
        private void popupView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (popupView.SelectedItem != null)
                popupView.ScrollIntoView(popupView.SelectedItem);
        }
    }
}
