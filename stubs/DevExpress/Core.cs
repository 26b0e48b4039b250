// Part of the stand-in for the DevExpress WPF suite: windows, buttons, tabs, busy indicators,
// message box and theme names, each a plain WPF control.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DevExpress.Xpf.Core
{
    /// <summary>
    /// A window.
    /// </summary>
    public class DXWindow : Window
    {
    }

    /// <summary>
    /// A push button.
    /// </summary>
    public class SimpleButton : Button
    {
    }

    /// <summary>
    /// A tab page of a <see cref="DXTabControl"/>.
    /// </summary>
    public class DXTabItem : TabItem
    {
    }

    /// <summary>
    /// Handles <see cref="DXTabControl.SelectionChanged"/>.
    /// </summary>
    public delegate void TabControlSelectionChangedEventHandler(object sender, TabControlSelectionChangedEventArgs e);

    /// <summary>
    /// Tells that the selected tab of a <see cref="DXTabControl"/> changed.
    /// </summary>
    public class TabControlSelectionChangedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Initializes the arguments for <paramref name="routedEvent"/> raised by <paramref name="source"/>.
        /// </summary>
        public TabControlSelectionChangedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }

    /// <summary>
    /// A tab control that reports a change of its own selected tab through
    /// <see cref="SelectionChanged"/>; selection changes inside its pages are not reported.
    /// </summary>
    public class DXTabControl : TabControl
    {
        /// <summary>
        /// Identifies the <see cref="SelectionChanged"/> event.
        /// </summary>
        public static new readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Direct, typeof(TabControlSelectionChangedEventHandler), typeof(DXTabControl));

        /// <summary>
        /// Raised after the selected tab changed.
        /// </summary>
        public new event TabControlSelectionChangedEventHandler SelectionChanged
        {
            add
            {
                AddHandler(SelectionChangedEvent, value);
            }
            remove
            {
                RemoveHandler(SelectionChangedEvent, value);
            }
        }

        /// <inheritdoc />
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            RaiseEvent(new TabControlSelectionChangedEventArgs(SelectionChangedEvent, this));
        }
    }

    /// <summary>
    /// Shows its content and, while <see cref="IsSplashScreenShown"/> is true, lays a busy
    /// overlay over it: <see cref="SplashScreenDataContext"/> shown through
    /// <see cref="SplashScreenTemplate"/>, or a loading text when no data context is given.
    /// </summary>
    public class LoadingDecorator : ContentControl
    {
        /// <summary>
        /// Identifies <see cref="IsSplashScreenShown"/>.
        /// </summary>
        public static readonly DependencyProperty IsSplashScreenShownProperty =
            DependencyProperty.Register(nameof(IsSplashScreenShown), typeof(bool), typeof(LoadingDecorator));

        /// <summary>
        /// Identifies <see cref="SplashScreenDataContext"/>.
        /// </summary>
        public static readonly DependencyProperty SplashScreenDataContextProperty =
            DependencyProperty.Register(nameof(SplashScreenDataContext), typeof(object), typeof(LoadingDecorator));

        /// <summary>
        /// Identifies <see cref="SplashScreenTemplate"/>.
        /// </summary>
        public static readonly DependencyProperty SplashScreenTemplateProperty =
            DependencyProperty.Register(nameof(SplashScreenTemplate), typeof(DataTemplate), typeof(LoadingDecorator));

        /// <summary>
        /// Builds the template: the content with the overlay above it.
        /// </summary>
        public LoadingDecorator()
        {
            var splash = new FrameworkElementFactory(typeof(ContentPresenter));
            splash.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            splash.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var text = FromTemplatedParent(nameof(SplashScreenDataContext));
            text.TargetNullValue = "Loading...";
            splash.SetBinding(ContentPresenter.ContentProperty, text);
            splash.SetBinding(ContentPresenter.ContentTemplateProperty, FromTemplatedParent(nameof(SplashScreenTemplate)));

            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
            var shown = FromTemplatedParent(nameof(IsSplashScreenShown));
            shown.Converter = new BooleanToVisibilityConverter();
            overlay.SetBinding(VisibilityProperty, shown);
            overlay.AppendChild(splash);

            var root = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, FromTemplatedParent(nameof(Content)));
            root.AppendChild(content);
            root.AppendChild(overlay);
            Template = new ControlTemplate(typeof(LoadingDecorator)) { VisualTree = root };
        }

        /// <summary>
        /// Whether the busy overlay is shown.
        /// </summary>
        public bool IsSplashScreenShown
        {
            get
            {
                return (bool)GetValue(IsSplashScreenShownProperty);
            }
            set
            {
                SetValue(IsSplashScreenShownProperty, value);
            }
        }

        /// <summary>
        /// What the overlay shows.
        /// </summary>
        public object SplashScreenDataContext
        {
            get
            {
                return GetValue(SplashScreenDataContextProperty);
            }
            set
            {
                SetValue(SplashScreenDataContextProperty, value);
            }
        }

        /// <summary>
        /// How the overlay shows <see cref="SplashScreenDataContext"/>.
        /// </summary>
        public DataTemplate SplashScreenTemplate
        {
            get
            {
                return (DataTemplate)GetValue(SplashScreenTemplateProperty);
            }
            set
            {
                SetValue(SplashScreenTemplateProperty, value);
            }
        }

        private static Binding FromTemplatedParent(string path)
        {
            return new Binding(path) { RelativeSource = RelativeSource.TemplatedParent };
        }
    }

    /// <summary>
    /// A busy text, shown while <see cref="DeferedVisibility"/> is true.
    /// </summary>
    public class WaitIndicator : ContentControl
    {
        /// <summary>
        /// Identifies <see cref="DeferedVisibility"/>.
        /// </summary>
        public static readonly DependencyProperty DeferedVisibilityProperty = DependencyProperty.Register(
            nameof(DeferedVisibility), typeof(bool), typeof(WaitIndicator),
            new PropertyMetadata(false, (d, e) => ((WaitIndicator)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        /// <summary>
        /// Creates a hidden indicator, centred in its place.
        /// </summary>
        public WaitIndicator()
        {
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Whether the indicator is shown.
        /// </summary>
        public bool DeferedVisibility
        {
            get
            {
                return (bool)GetValue(DeferedVisibilityProperty);
            }
            set
            {
                SetValue(DeferedVisibilityProperty, value);
            }
        }
    }

    /// <summary>
    /// A message box.
    /// </summary>
    public static class DXMessageBox
    {
        /// <summary>
        /// Shows the text and returns the button the user chose.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(text, caption, button, icon);
        }
    }

    /// <summary>
    /// A named look of the program.
    /// </summary>
    public class Theme
    {
        private Theme(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The themes on offer.
        /// </summary>
        public static IEnumerable<Theme> Themes { get; } = new[]
        {
            new Theme("Office2016Black"), new Theme("Office2016White"), new Theme("Office2019Colorful")
        };

        /// <summary>
        /// The theme's name.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// Keeps the theme name of the whole program.
    /// </summary>
    public static class ApplicationThemeHelper
    {
        /// <summary>
        /// The theme name of every window that has none of its own.
        /// </summary>
        public static string ApplicationThemeName { get; set; }
    }

    /// <summary>
    /// Keeps the theme name of single windows and elements.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly DependencyProperty ThemeNameProperty =
            DependencyProperty.RegisterAttached("ThemeName", typeof(string), typeof(ThemeManager));

        /// <summary>
        /// The theme name set on <paramref name="element"/>, else the program's.
        /// </summary>
        public static string GetThemeName(DependencyObject element)
        {
            return (string)element.GetValue(ThemeNameProperty) ?? ApplicationThemeHelper.ApplicationThemeName;
        }

        /// <summary>
        /// Sets the theme name of <paramref name="element"/>.
        /// </summary>
        public static void SetThemeName(DependencyObject element, string themeName)
        {
            element.SetValue(ThemeNameProperty, themeName);
        }
    }
}
