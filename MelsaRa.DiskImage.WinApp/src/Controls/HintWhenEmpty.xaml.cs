/*
 * Shows a title, text and icon template supplied through dependency properties, and can act as an
 * Add trigger. The AddClick accessors record whether any handler is attached. Button_Click raises
 * the bubbling AddClick event only while that record is set. The same record decides when the
 * GridToClick cursor turns into a hand.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    public partial class HintWhenEmpty : UserControl
    {
        /// <summary>
        /// One flag, not a count: every add sets it and every remove clears it.
        /// </summary>
        private bool addclick_subscribed;
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(HintWhenEmpty));
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(HintWhenEmpty));
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty IconPathProperty = DependencyProperty.Register(nameof(IconPath), typeof(DataTemplate), typeof(HintWhenEmpty));
        public DataTemplate IconPath
        {
            get => (DataTemplate)GetValue(IconPathProperty);
            set => SetValue(IconPathProperty, value);
        }

        /// <summary>
        /// Defaults to Collapsed, so the arrow stays hidden unless a user of the control sets it.
        /// </summary>
        public static readonly DependencyProperty ArrowDownVisibilityProperty = DependencyProperty.Register(nameof(ArrowDownVisibility), typeof(Visibility), typeof(HintWhenEmpty), new PropertyMetadata(Visibility.Collapsed));
        public Visibility ArrowDownVisibility
        {
            get => (Visibility)GetValue(ArrowDownVisibilityProperty);
            set => SetValue(ArrowDownVisibilityProperty, value);
        }

        /// <summary>
        /// Bubble routing lets any ancestor element attach an AddClick handler and receive the
        /// event raised by this control.
        /// </summary>
        public static readonly RoutedEvent AddClickEvent = EventManager.RegisterRoutedEvent(nameof(AddClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HintWhenEmpty));

        //Provide CLR accessors for the event
        public event RoutedEventHandler AddClick
        {
            add
            {
                AddHandler(AddClickEvent, value);
                addclick_subscribed = true; //little trick
                // GridToClick is null until InitializeComponent has run, so the cursor can only be
                // changed here after that.
                if (GridToClick != null)
                    GridToClick.Cursor = System.Windows.Input.Cursors.Hand;
            }
            remove
            {
                RemoveHandler(AddClickEvent, value);
                addclick_subscribed = false; //little trick
            }
        }


        // This method raises the AddClick event
        private void RaiseAddClickEvent()
        {
            // Passing AddClickEvent into the args lets RaiseEvent route them to the handlers
            // registered for that event.
            RoutedEventArgs newEventArgs = new RoutedEventArgs(HintWhenEmpty.AddClickEvent);
            RaiseEvent(newEventArgs);
        }

        protected void OnAddClick()
        {
            RaiseAddClickEvent();
        }


        public HintWhenEmpty()
        {
            InitializeComponent();
            // The hint's own XAML binds Title, Text and IconPath against this control; bindings
            // set on this control itself keep the inherited data context.
            if (Content is FrameworkElement root)
                root.DataContext = this;
            // Sets the hand cursor here too, because the add accessor skips it while GridToClick
            // is still null.
            if (addclick_subscribed) //small trick if event used
            {
                GridToClick.Cursor = System.Windows.Input.Cursors.Hand;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while the flag is cleared.
            if (addclick_subscribed) //small trick if event used
            {
                RaiseAddClickEvent();
            }
        }
    }
}
