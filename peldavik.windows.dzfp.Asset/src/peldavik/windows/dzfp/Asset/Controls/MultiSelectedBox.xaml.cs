/*
 * Implements a token-style multi-select box in which each chosen value is a generated ListBoxItem
 * in the items collection shown by listBox1, and a single ListBoxItem hosting a TextBox (textItem)
 * is added to that collection while the user types. Each text change re-filters the default
 * collection view of popupView's ItemsSource and opens popupContent. Arrow keys move the popup
 * selection, and Enter or a mouse press accepts it through the optional ValitionSelected veto,
 * inserting a new entry just before the text item. Backspace or Delete removes entries or takes
 * the text item back out, and collection changes not involving the text item are forwarded as
 * SelectionChanged.
 */
#pragma warning disable 1591

namespace peldavik.windows.dzfp.Asset.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// MultiSelectedBox.xaml 的交互逻辑
    /// </summary>
    public partial class MultiSelectedBox : UserControl
    {
        /// <summary>
        /// Receives the current items as a list of ListBoxItem objects (the text item included, not
        /// their data) paired with the candidate popupView.SelectedValue, and returns true to allow
        /// the insertion.
        /// </summary>
        public  delegate bool DependencyPropertyValiator(Tuple<List<object>,object> sender);
        /// <summary>
        /// InputAccept inserts only when no handler is attached or the call returns true; with
        /// several handlers the last one's result decides.
        /// </summary>
        public event DependencyPropertyValiator ValitionSelected;

        /// <summary>
        /// Compared in MrMoji_TimesUp so that a notification is acted on only when it carries this
        /// instance's id.
        /// </summary>
        string invokeId = Guid.NewGuid().ToString();
        /// <summary>
        /// Bound as listBox1's ItemsSource and holds generated entries plus at most one textItem,
        /// because InputReady adds it only when absent.
        /// </summary>
        ObservableCollection<object> items = new ObservableCollection<object>();
        public MultiSelectedBox()
        {
            InitializeComponent();
            // The input item is built in code rather than XAML; TryFindResource yields null for a
            // missing style, while FindResource below throws if simpleTextBoxStyle is absent.
            textItem = new ListBoxItem();
            textItem.Style = TryFindResource("ListBoxTextItemStyle") as Style;
            textEdit = new TextBox() { Style = FindResource("simpleTextBoxStyle") as Style, MaxLength = 20 };
            textEdit.TextChanged += textEdit_TextChanged;
            textEdit.PreviewKeyDown += textEdit_KeyDown;
            textEdit.Loaded += textEdit_Loaded;
            textEdit.LostFocus += textEdit_LostFocus;
            textEdit.GotFocus += TextEdit_GotFocus;
            textItem.Content = textEdit;
            listBox1.KeyDown += listBox1_KeyDown;
            listBox1.ItemsSource = items;
            items.CollectionChanged += items_CollectionChanged;
        }

        /// <summary>
        /// Focusing the input box opens the popup even before anything is typed.
        /// </summary>
        void TextEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            OpenPopupView();
        }

        public IList SelectedItems
        {
            // Skips the text item and returns each entry's DataContext in display order, as a new
            // list on every read, so editing the result does not change the control.
            get { return items.Where(x => x != textItem).Select(x => (x as ListBoxItem).DataContext).ToList(); }
        }

        public string FilterFileds
        {
            get { return (string)GetValue(FilterFiledsProperty); }
            set { SetValue(FilterFiledsProperty, value); }
        }
        /// <summary>
        /// The default "*" searches every qualifying property, another value is a list of property
        /// names split on ';' or '|', and an empty value makes every non-string item fail the
        /// built-in filter.
        /// </summary>
        public static readonly DependencyProperty FilterFiledsProperty = DependencyProperty.Register("FilterFileds", typeof(string), typeof(MultiSelectedBox), new PropertyMetadata("*"));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(MultiSelectedBox),
                new PropertyMetadata((d, e) =>
                {
                    var box = d as MultiSelectedBox;
                    // SetFiltedView filters the default view of this same source, so the popup and
                    // the filter always work on one collection.
                    box.popupView.ItemsSource = box.ItemsSource;
                }));

        public string DisplayMember
        {
            get { return (string)GetValue(DisplayMemberProperty); }
            set { SetValue(DisplayMemberProperty, value); }
        }

        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register("DisplayMember", typeof(string), typeof(MultiSelectedBox),
                new PropertyMetadata(string.Empty, (d, e) =>
                    {
                        var box = d as MultiSelectedBox;
                        // DisplayMemberPath is applied only while no GridView is set through
                        // PopupView; GenerateBoxItem still uses DisplayMember for each entry's Tag
                        // either way.
                        if (box.PopupView == null)
                        {
                            box.popupView.DisplayMemberPath = box.DisplayMember;
                        }
                    }));

        public GridView PopupView
        {
            get { return (GridView)GetValue(PopupViewProperty); }
            set { SetValue(PopupViewProperty, value); }
        }
        public static readonly DependencyProperty PopupViewProperty =
           DependencyProperty.Register("PopupView", typeof(GridView), typeof(MultiSelectedBox),
               new PropertyMetadata((d, e) =>
               {
                   var box = d as MultiSelectedBox;
                   box.popupView.View = box.PopupView;
               }));



        public int DelayInterval
        {
            get { return (int)GetValue(DelayIntervalProperty); }
            set { SetValue(DelayIntervalProperty, value); }
        }
        public static readonly DependencyProperty DelayIntervalProperty = DependencyProperty.Register(
            "DelayInterval",typeof(int), typeof(MultiSelectedBox),
            new PropertyMetadata(300));

        /// <summary>
        /// When set, it replaces the built-in matching; it receives only the item, not the typed
        /// text, and is still cleared whenever the text is empty.
        /// </summary>
        public Predicate<object> Filter { get; set; }
        TextBox textEdit;
        ListBoxItem textItem;
        private const string defaultFilter="*";
        /// <summary>
        /// Queued through Dispatcher.BeginInvoke, so the text is read after the current input event
        /// has finished. Empty text removes the filter and shows every item; otherwise, once the
        /// filter is set, the first visible entry is selected so Enter has something to accept.
        /// </summary>
        void SetFiltedView()
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    var txt = textEdit.Text;
                    var filter = CollectionViewSource.GetDefaultView(popupView.ItemsSource);
                    if (filter != null)
                    {
                        if (filter.CanFilter)
                        {
                            if (string.IsNullOrEmpty(txt))
                            {
                                filter.Filter = null;
                                return;
                            }
                            if (Filter != null)
                            {
                                filter.Filter = Filter;
                            }
                            else
                            {
                                filter.Filter = (o) =>
                                {
                                    var result = false;

                                    if (o is string)
                                    {
                                        var str = o as string;
                                        if (!string.IsNullOrEmpty(str))
                                        {
                                            // Case-insensitive substring test on both sides, for
                                            // example "Apple" matches the text "PP".
                                            result = str.ToLower().Contains(txt.ToLower());
                                        }
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(FilterFileds)) return false;
                                        var props = o.GetType().GetProperties();
                                        if (FilterFileds == defaultFilter)
                                        {
                                            foreach (var prop in props)
                                            {
                                                // Only properties whose type has a base type in the
                                                // System namespace are searched, for example int
                                                // (base ValueType) or string (base Object);
                                                // object-typed and interface-typed properties have
                                                // no base type and are skipped.
                                                if (prop.PropertyType.BaseType != null && prop.PropertyType.BaseType.Namespace == "System")
                                                {
                                                    var v = prop.GetValue(o, null);
                                                    if (v != null)
                                                    {
                                                        // The loop stops at the first matching property, so
                                                        // a later non-matching property cannot reset result
                                                        // to false.
                                                        result = v.ToString().ToLower().Contains(txt.ToLower());
                                                    }
                                                    if (result)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // For example "Name;Code" or "Name|Code" gives two
                                            // names, each compared by exact, case-sensitive
                                            // property name; unknown names are skipped.
                                            var filteds = FilterFileds.Split(spliter, StringSplitOptions.RemoveEmptyEntries);
                                            if (filteds != null && filteds.Any())
                                            {
                                                foreach (var fiter in filteds)
                                                {
                                                    var p = props.FirstOrDefault(x => x.Name == fiter);
                                                    if (p != null && p.PropertyType.BaseType.Namespace == "System")
                                                    {
                                                        var v = p.GetValue(o, null);
                                                        if (v != null)
                                                        {
                                                            result = v.ToString().ToLower().Contains(txt.ToLower());
                                                        }
                                                        if (result)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    return result;
                                };
                            }
                            // Items here reflects the filtered view, so this picks the first
                            // remaining match.
                            if (popupView.Items.Count > 0)
                            {
                                popupView.SelectedItem = popupView.Items[0];
                            }
                        }
                    }
                }));
        }
        /// <summary>
        /// Appends the text item at the end with empty text and clears the list selection;
        /// textEdit_Loaded then focuses it once it enters the visual tree. If the item is already
        /// present it only regains focus. The popup is opened in both cases.
        /// </summary>
        void InputReady()
        {
            if (!items.Contains(textItem))
            {
                textEdit.Text = null;
                listBox1.SelectedIndex = -1;
                items.Add(textItem);
            }
            else
            {
                if (!textEdit.IsFocused)
                    textEdit.Focus();
            }
            if (!popupContent.IsOpen)
            {
                popupContent.IsOpen = true;
            }
        }

        /// <summary>
        /// Removing the text item discards unfinished text and selects the last entry, so a
        /// following Backspace handled by listBox1_KeyDown deletes that entry.
        /// </summary>
        void InputOver()
        {
            if (items.Contains(textItem))
            {
                items.Remove(textItem);
                textEdit.Text = null;
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
            }
        }

        /// <summary>
        /// The new entry is inserted at the text item's index, placing it just before the input
        /// box. The text is cleared and the popup closed even when the handler rejects the value.
        /// </summary>
        void InputAccept()
        {
            if (popupView.SelectedItem != null)
            {
                var valitionParameter = Tuple.Create<List<object>, object>(items.ToList(), popupView.SelectedValue);
                if (this.ValitionSelected == null || ValitionSelected(valitionParameter))
                {
                    var index = items.IndexOf(textItem);
                    var box = GenerateBoxItem(popupView.SelectedValue);
                    items.Insert(index, box);

                }
                textEdit.Text = null;
                popupContent.IsOpen = false;
                textEdit.Focus();
            }
        }

        /// <summary>
        /// Removes the text item as well; the Reset notification carries no item lists, so it
        /// reaches SelectionChanged.
        /// </summary>
        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Each entry keeps the raw value as DataContext, which SelectedItems and
        /// cb_Delete_Executed read back, and binds Tag one way to DisplayMember on that value for
        /// display by the item template.
        /// </summary>
        ListBoxItem GenerateBoxItem(object data)
        {
            var box = new ListBoxItem();
            box.Style = TryFindResource("ListBoxItemStyle") as Style;
            box.ContentTemplate = TryFindResource("ListBoxItemDT") as DataTemplate;
            box.DataContext = data;
            box.SetBinding(Control.TagProperty, new Binding(DisplayMember) { Source = box.DataContext, Mode = BindingMode.OneWay });
            return box;
        }

        /// <summary>
        /// A null argument leaves the entries unchanged; otherwise everything, the text item
        /// included, is replaced, raising a Reset and then one Add per value through
        /// SelectionChanged.
        /// </summary>
        public void SetSelectedItems(IEnumerable itemsSource)
        {
            if (itemsSource == null)
            {
                return;
            }
            items.Clear();
            foreach (var item in itemsSource)
            {
                items.Add(GenerateBoxItem(item));
            }
        }

        /// <summary>
        /// Selection moves to the previous entry: deleting index 2 selects index 1. Deleting index
        /// 0 selects the new first entry only when at least two items remain; with one left, the
        /// selection is cleared.
        /// </summary>
        void DeleteItem(ListBoxItem selectedItem)
        {
            var index = items.IndexOf(selectedItem);
            if (index == -1)
            {
                return;
            }
            index--;
            items.Remove(selectedItem);
            if (index == -1 && listBox1.Items.Count > 1)
            {
                index = 0;
            }
            listBox1.SelectedIndex = index;
        }

        public event Action<object, NotifyCollectionChangedEventArgs> SelectionChanged;
        /// <summary>
        /// Adding or removing the text item is internal editing state, so those changes are not
        /// reported to subscribers; the sender is the items collection.
        /// </summary>
        void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((e.NewItems != null && e.NewItems.Contains(textItem))
                || (e.OldItems != null && e.OldItems.Contains(textItem)))
            {
                return;
            }
            if (SelectionChanged != null)
            {
                SelectionChanged(sender, e);
            }
        }

        void listBox1_KeyDown(object sender, KeyEventArgs e)
        {
            //删除
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // Only generated or text entries are ListBoxItem objects, so with nothing selected
                // the key is left unhandled.
                if (listBox1.SelectedItem is ListBoxItem)
                {
                    var selectedItem = listBox1.SelectedItem as ListBoxItem;
                    DeleteItem(selectedItem);
                    e.Handled = true;
                }
            }
            else if (!items.Contains(textItem) && e.Key >= Key.D0 && e.Key <= Key.Divide)
            {
                // The Key range from D0 to Divide covers the digit row, letters and numeric keypad
                // keys, so typing while the list has focus starts input.
                InputReady();
            }
        }

        /// <summary>
        /// While the popup is open the text item is kept, so moving focus into the popup does not
        /// discard the input.
        /// </summary>
        void textEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            if (popupContent.IsOpen)
            {
                return;
            }
            InputOver();
        }

        void textEdit_Loaded(object sender, RoutedEventArgs e)
        {
            textEdit.Focus();
        }

        /// <summary>
        /// Attached to PreviewKeyDown, so it runs before the TextBox handles the key. Up and Down
        /// are marked handled only when the popup selection can actually move, leaving other keys
        /// to the TextBox.
        /// </summary>
        void textEdit_KeyDown(object sender, KeyEventArgs e)
        {
            var handled = false;
            if (popupContent.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    if (popupView.SelectedIndex < popupView.Items.Count - 1)
                    {
                        popupView.SelectedIndex++;
                        handled = true;
                    }
                }
                else if (e.Key == Key.Up)
                {
                    if (popupView.SelectedIndex > 0)
                    {
                        popupView.SelectedIndex--;
                        handled = true;
                    }
                }
                else if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    InputAccept();
                    handled = true;
                }
            }
            //删除
            if ((textEdit.CaretIndex == 0 && e.Key == Key.Back)
                || ((e.Key == Key.Delete && string.IsNullOrEmpty(textEdit.Text))))
            {
                handled = true;
                InputOver();

            }
            e.Handled = handled;
        }

        /// <summary>
        /// Every change refilters; clearing the text closes the popup instead of leaving an
        /// unfiltered list open.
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

        /// <summary>
        /// Opens popupContent only if it is closed, so repeated calls from focus and text changes
        /// are harmless.
        /// </summary>
        private void OpenPopupView()
        {
            if (!popupContent.IsOpen)
            {
                popupContent.IsOpen = true;
            }
            var pos = Mouse.GetPosition(this);
            var tar = new Rect(RenderSize);

        }


        /// <summary>
        /// Notifications carrying another id are ignored, so only this instance refilters.
        /// </summary>
        private void MrMoji_TimesUp(string obj)
        {
            if (obj != invokeId)
                return;
            SetFiltedView();
        }
        /// <summary>
        /// Separators for the property-name list read from FilterFileds.
        /// </summary>
        char[] spliter = new[] { ';', '|' };
        /// <summary>
        /// With a parameter, the entry whose DataContext is that same object reference is removed;
        /// if none matches, DeleteItem receives null, finds no index and does nothing. Without a
        /// parameter, the command's source element is removed.
        /// </summary>
        private void cb_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter != null)
            {
                var item = items.FirstOrDefault(x => x is ListBoxItem && (x as ListBoxItem).DataContext == e.Parameter);
                DeleteItem(item as ListBoxItem);
            }
            else
            {
                if (e.Source is ListBoxItem)
                {
                    DeleteItem(e.Source as ListBoxItem);
                }
            }
        }

        /// <summary>
        /// The event is marked handled in every case, and input starts only when the click lands on
        /// the list's empty area, where the ScrollViewer is the original source.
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
        /// Removes every entry, the text item included, and raises a Reset through
        /// SelectionChanged.
        /// </summary>
        private void cb_New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            items.Clear();
        }

        /// <summary>
        /// Any mouse press in the popup accepts its current selection, which is the item under the
        /// pointer once the list has selected it.
        /// </summary>
        private void popupView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            InputAccept();
            e.Handled = true;
        }

        private void popupView_KeyDown(object sender, KeyEventArgs e)
        {
            // Return here covers the case where focus has moved into the popup itself.
            if (e.Key == Key.Return)
            {
                InputAccept();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keeps the entry chosen with the arrow keys in textEdit_KeyDown visible in the popup.
        /// </summary>
        private void popupView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (popupView.SelectedItem != null)
            {
                popupView.ScrollIntoView(popupView.SelectedItem);
            }
        }
    }
}
#pragma warning restore 1591
