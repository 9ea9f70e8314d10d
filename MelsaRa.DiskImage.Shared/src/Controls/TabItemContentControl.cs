using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MelsaRa.DiskImage.Shared.Controls
{
    /// <summary>
    /// Page frame for a tab: header with title, breadcrumb and back command, toolbar actions,
    /// content area and an optional status strip. It also handles hyperlink navigation requests
    /// that bubble up from its content.
    /// </summary>
    public class TabItemContentControl : ContentControl
    {
        /// <summary>
        /// Registered as a class-level handler on this instance, so any Hyperlink inside the tab
        /// that raises RequestNavigate reaches OnNavigateHomepage, whatever its NavigateUri.
        /// </summary>
        public TabItemContentControl()
        {
            // Wire the Hyperlink up to its handler
            AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnNavigateHomepage));
        }
        #region Dependency Properties

        /// <summary>
        /// Heading text shown in the header; no default, so it starts as null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(TabItemContentControl));

        public static readonly DependencyProperty DescriptionProperty =
                DependencyProperty.Register("Description", typeof(string), typeof(TabItemContentControl));

        // Shows the description text beneath the title. Off by default; a tab
        // can opt in explicitly.
        public static readonly DependencyProperty ShowDescriptionProperty =
                DependencyProperty.Register("ShowDescription", typeof(bool), typeof(TabItemContentControl),
                    new PropertyMetadata(false));

        // Navigation history shown as breadcrumb links above the header.
        public static readonly DependencyProperty BreadcrumbProperty =
                DependencyProperty.Register("Breadcrumb", typeof(IEnumerable), typeof(TabItemContentControl));

        // Command for the Back arrow shown left of the header.
        public static readonly DependencyProperty BackCommandProperty =
                DependencyProperty.Register("BackCommand", typeof(ICommand), typeof(TabItemContentControl));

        // Hides the title bar entirely for views that render their own header.
        public static readonly DependencyProperty ShowHeaderProperty =
                DependencyProperty.Register("ShowHeader", typeof(bool), typeof(TabItemContentControl),
                    new PropertyMetadata(true));

        // Scrolling behaviour flag for the content area.
        public static readonly DependencyProperty ScrollContentProperty =
                DependencyProperty.Register("ScrollContent", typeof(bool), typeof(TabItemContentControl),
                    new PropertyMetadata(false));

        // Attached flag a view sets to signal that it hosts its own ScrollViewer.
        public static readonly DependencyProperty HostsOwnScrollViewerProperty =
                DependencyProperty.RegisterAttached("HostsOwnScrollViewer", typeof(bool),
                    typeof(TabItemContentControl), new PropertyMetadata(false));

        // Per-view action controls (Refresh, Remove Selected, Clear, …) shown in
        // the header.
        public static readonly DependencyProperty ToolbarActionsProperty =
                DependencyProperty.Register("ToolbarActions", typeof(object), typeof(TabItemContentControl));

        // Left half of the bottom status strip. Each tab computes its own text
        // (e.g. "12 of 20 files"), so the strip stays type-agnostic.
        public static readonly DependencyProperty StatusTextProperty =
                DependencyProperty.Register("StatusText", typeof(string), typeof(TabItemContentControl));

        // Right half of the status strip — the active selection, if any.
        public static readonly DependencyProperty SelectedTextProperty =
                DependencyProperty.Register("SelectedText", typeof(string), typeof(TabItemContentControl));

        // Shows or hides the whole status strip.
        public static readonly DependencyProperty ShowStatusProperty =
                DependencyProperty.Register("ShowStatus", typeof(bool), typeof(TabItemContentControl),
                    new PropertyMetadata(false));

        // Bottom status strip is composed of two labels — leading status text
        // and a trailing selection summary. Each can be set independently.
        public string StatusText
        {
            get { return (string)GetValue(StatusTextProperty); }
            set { SetValue(StatusTextProperty, value); }
        }

        public string SelectedText
        {
            get { return (string)GetValue(SelectedTextProperty); }
            set { SetValue(SelectedTextProperty, value); }
        }

        public bool ShowStatus
        {
            get => (bool)GetValue(ShowStatusProperty);
            set => SetValue(ShowStatusProperty, value);
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool ShowDescription
        {
            get => (bool)GetValue(ShowDescriptionProperty);
            set => SetValue(ShowDescriptionProperty, value);
        }

        public IEnumerable Breadcrumb
        {
            get => (IEnumerable)GetValue(BreadcrumbProperty);
            set => SetValue(BreadcrumbProperty, value);
        }

        public ICommand BackCommand
        {
            get => (ICommand)GetValue(BackCommandProperty);
            set => SetValue(BackCommandProperty, value);
        }

        public bool ShowHeader
        {
            get => (bool)GetValue(ShowHeaderProperty);
            set => SetValue(ShowHeaderProperty, value);
        }

        public bool ScrollContent
        {
            get => (bool)GetValue(ScrollContentProperty);
            set => SetValue(ScrollContentProperty, value);
        }

        public static void SetHostsOwnScrollViewer(DependencyObject element, bool value)
            => element.SetValue(HostsOwnScrollViewerProperty, value);

        public static bool GetHostsOwnScrollViewer(DependencyObject element)
            => (bool)element.GetValue(HostsOwnScrollViewerProperty);

        public object ToolbarActions
        {
            get => GetValue(ToolbarActionsProperty);
            set => SetValue(ToolbarActionsProperty, value);
        }

        #endregion

        #region Routed Event (ContentChanged)

        /// <summary>
        /// Bubbles, so an ancestor such as the window or the tab host can react to any tab page
        /// swapping its content.
        /// </summary>
        public static readonly RoutedEvent ContentChangedEvent =
            EventManager.RegisterRoutedEvent(
                "ContentChanged",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(TabItemContentControl));

        // CLR wrapper for the routed event
        public event RoutedEventHandler ContentChanged
        {
            add => AddHandler(ContentChangedEvent, value);
            remove => RemoveHandler(ContentChangedEvent, value);
        }

        #endregion

        private ScrollViewer? _contentScrollViewer;

        /// <summary>
        /// The scroll viewer is looked up by name; if a template has no part called
        /// ContentScrollViewer, the field stays null and the padding reset does nothing.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _contentScrollViewer = GetTemplateChild("ContentScrollViewer") as ScrollViewer;
            // Runs here as well as on content change, because content can be set before the
            // template exists and the viewer is only found now.
            ClearLegacyContentPadding();
        }

        /// <summary>
        /// Resets the padding again after each content change, then raises the routed event so
        /// listeners see the new content.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            ClearLegacyContentPadding();

            // Raise our routed ContentChanged event whenever the content of this control changes
            RaiseEvent(new RoutedEventArgs(ContentChangedEvent, this));
        }

        private void ClearLegacyContentPadding()
        {
            if (_contentScrollViewer == null)
                return;

            // Views inside the scroll viewer bring their own page padding.
            _contentScrollViewer.Padding = new Thickness(0);
        }

        /// <summary>
        /// Every navigation request from the content opens the home page; the requested URI is
        /// ignored. Marking it handled stops WPF from acting on the request itself.
        /// </summary>
        private void OnNavigateHomepage(object sender, RequestNavigateEventArgs e)
        {
            // Call the Open Homepage method here
            MelsaRa.DiskImage.Shared.Configuration.SharedGlobals.OpenHomePage();

            // Mark the event as handled
            e.Handled = true;
        }

    }
}
