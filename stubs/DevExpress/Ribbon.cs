// Part of the stand-in for the DevExpress WPF suite: the ribbon as plain tabs and group boxes.
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Ribbon
{
    /// <summary>
    /// The look the ribbon is asked for.
    /// </summary>
    public enum RibbonStyle
    {
        /// <summary>
        /// The one look the program asks for.
        /// </summary>
        Office2010
    }

    /// <summary>
    /// A ribbon: its page categories one below the other.
    /// </summary>
    public class RibbonControl : ItemsControl
    {
        /// <summary>
        /// The look the ribbon is asked for.
        /// </summary>
        public RibbonStyle RibbonStyle { get; set; }
    }

    /// <summary>
    /// The pages of a ribbon, shown as tabs.
    /// </summary>
    public class RibbonDefaultPageCategory : TabControl
    {
    }

    /// <summary>
    /// A ribbon page: a tab with its <see cref="Caption"/> as header and its groups side by side.
    /// </summary>
    [ContentProperty(nameof(Groups))]
    public class RibbonPage : TabItem
    {
        private readonly WrapPanel _groups = new WrapPanel();

        /// <summary>
        /// Creates an empty page.
        /// </summary>
        public RibbonPage()
        {
            Content = _groups;
        }

        /// <summary>
        /// The page's title.
        /// </summary>
        public object Caption
        {
            get
            {
                return Header;
            }
            set
            {
                Header = value;
            }
        }

        /// <summary>
        /// The groups of the page.
        /// </summary>
        public UIElementCollection Groups => _groups.Children;
    }

    /// <summary>
    /// A group of bar item links in a box titled with its <see cref="Caption"/>.
    /// </summary>
    [ContentProperty(nameof(ItemLinks))]
    public class RibbonPageGroup : GroupBox
    {
        private readonly WrapPanel _links = new WrapPanel();

        /// <summary>
        /// Creates an empty group.
        /// </summary>
        public RibbonPageGroup()
        {
            Content = _links;
        }

        /// <summary>
        /// The group's title.
        /// </summary>
        public object Caption
        {
            get
            {
                return Header;
            }
            set
            {
                Header = value;
            }
        }

        /// <summary>
        /// The links of the group.
        /// </summary>
        public UIElementCollection ItemLinks => _links.Children;
    }
}
