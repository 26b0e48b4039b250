// Part of the stand-in for the DevExpress WPF suite: bar items, the links that show them as
// plain WPF controls, and the popup menu.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevExpress.Xpf.Bars
{
    /// <summary>
    /// Handles <see cref="BarButtonItem.ItemClick"/>.
    /// </summary>
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    /// <summary>
    /// Tells that a bar button item was clicked.
    /// </summary>
    public class ItemClickEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A command or text of a bar. It is not shown itself: links and menus show it, and follow
    /// its content, enabled state and <see cref="IsVisible"/>.
    /// </summary>
    public abstract class BarItem : FrameworkContentElement
    {
        /// <summary>
        /// Identifies <see cref="Content"/>.
        /// </summary>
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(BarItem));

        /// <summary>
        /// Identifies <see cref="IsVisible"/>.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(BarItem), new PropertyMetadata(true));

        /// <summary>
        /// What the item shows.
        /// </summary>
        public object Content
        {
            get
            {
                return GetValue(ContentProperty);
            }
            set
            {
                SetValue(ContentProperty, value);
            }
        }

        /// <summary>
        /// Whether the links of the item are shown.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return (bool)GetValue(IsVisibleProperty);
            }
            set
            {
                SetValue(IsVisibleProperty, value);
            }
        }

        /// <summary>
        /// Finds the item named <paramref name="name"/> from <paramref name="link"/> and makes the
        /// link follow its enabled state and visibility; null when there is no such item.
        /// </summary>
        internal static T Attach<T>(FrameworkElement link, string name) where T : BarItem
        {
            var item = link.FindName(name) as T;
            if (item != null)
            {
                link.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(IsEnabled)) { Source = item });
                link.SetBinding(UIElement.VisibilityProperty,
                    new Binding(nameof(IsVisible)) { Source = item, Converter = new BooleanToVisibilityConverter() });
            }
            return item;
        }
    }

    /// <summary>
    /// A command of a bar.
    /// </summary>
    public class BarButtonItem : BarItem
    {
        /// <summary>
        /// Raised when a link or menu entry of the item is clicked.
        /// </summary>
        public event ItemClickEventHandler ItemClick;

        internal void PerformClick()
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs());
        }
    }

    /// <summary>
    /// A text of a bar.
    /// </summary>
    public class BarStaticItem : BarItem
    {
        /// <summary>
        /// How the links show <see cref="BarItem.Content"/>.
        /// </summary>
        public DataTemplate ContentTemplate { get; set; }
    }

    /// <summary>
    /// Shows a <see cref="BarButtonItem"/> as a button and raises its
    /// <see cref="BarButtonItem.ItemClick"/> when clicked.
    /// </summary>
    public class BarButtonItemLink : Button
    {
        private BarButtonItem _item;

        /// <summary>
        /// Links the button to its item once it is in the tree.
        /// </summary>
        public BarButtonItemLink()
        {
            Loaded += Link_Loaded;
        }

        /// <summary>
        /// The name of the item shown.
        /// </summary>
        public string BarItemName { get; set; }

        /// <inheritdoc />
        protected override void OnClick()
        {
            base.OnClick();
            _item?.PerformClick();
        }

        private void Link_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Link_Loaded;
            _item = BarItem.Attach<BarButtonItem>(this, BarItemName);
            if (_item != null)
            {
                SetBinding(ContentProperty, new Binding(nameof(BarItem.Content)) { Source = _item });
            }
        }
    }

    /// <summary>
    /// Shows a <see cref="BarStaticItem"/>: its content, or what its content template makes with
    /// the content as data context.
    /// </summary>
    public class BarStaticItemLink : ContentControl
    {
        /// <summary>
        /// Links the control to its item once it is in the tree.
        /// </summary>
        public BarStaticItemLink()
        {
            Loaded += Link_Loaded;
        }

        /// <summary>
        /// The name of the item shown.
        /// </summary>
        public string BarItemName { get; set; }

        private void Link_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Link_Loaded;
            var item = BarItem.Attach<BarStaticItem>(this, BarItemName);
            if (item == null)
            {
                return;
            }
            var content = new Binding(nameof(BarItem.Content)) { Source = item };
            if (item.ContentTemplate == null)
            {
                SetBinding(ContentProperty, content);
                return;
            }
            var shown = (FrameworkElement)item.ContentTemplate.LoadContent();
            shown.SetBinding(DataContextProperty, content);
            Content = shown;
        }
    }

    /// <summary>
    /// Holds the bar items, whose links are in its content, and hands its data context on to them.
    /// </summary>
    public class BarManager : ContentControl
    {
        /// <summary>
        /// Identifies the DXContextMenu attached property.
        /// </summary>
        public static readonly DependencyProperty DXContextMenuProperty = DependencyProperty.RegisterAttached(
            "DXContextMenu", typeof(PopupMenu), typeof(BarManager),
            new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).ContextMenu = (PopupMenu)e.NewValue));

        /// <summary>
        /// Creates a manager with no items.
        /// </summary>
        public BarManager()
        {
            var items = new ObservableCollection<BarItem>();
            items.CollectionChanged += Items_CollectionChanged;
            Items = items;
        }

        /// <summary>
        /// The bar items.
        /// </summary>
        public Collection<BarItem> Items { get; }

        /// <inheritdoc />
        protected override IEnumerator LogicalChildren
        {
            get
            {
                return Items.Cast<object>().Concat(Content == null ? new object[0] : new[] { Content }).GetEnumerator();
            }
        }

        /// <summary>
        /// The popup menu that <paramref name="element"/> shows on a right click.
        /// </summary>
        public static PopupMenu GetDXContextMenu(DependencyObject element)
        {
            return (PopupMenu)element.GetValue(DXContextMenuProperty);
        }

        /// <summary>
        /// Sets the popup menu that <paramref name="element"/> shows on a right click.
        /// </summary>
        public static void SetDXContextMenu(DependencyObject element, PopupMenu menu)
        {
            element.SetValue(DXContextMenuProperty, menu);
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.OldItems ?? new BarItem[0])
            {
                RemoveLogicalChild(item);
            }
            foreach (var item in e.NewItems ?? new BarItem[0])
            {
                AddLogicalChild(item);
            }
        }
    }

    /// <summary>
    /// A context menu whose entries are bar button items.
    /// </summary>
    public class PopupMenu : ContextMenu
    {
        /// <inheritdoc />
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var entry = (MenuItem)element;
            var barItem = item as BarButtonItem;
            if (barItem != null)
            {
                entry.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(BarItem.Content)) { Source = barItem });
                entry.Click += (sender, e) => barItem.PerformClick();
            }
        }
    }
}
