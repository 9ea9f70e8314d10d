/*
 * A card that turns mouse and button input into three bubbling routed events, so a containing
 * element can handle Open, Pin and Delete for many cards with one handler per event. Each event
 * carries the card itself as its source, which tells the listener which card fired.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskImage.WinApp.UI.Reports
{
    /// <summary>
    /// Flat selectable report card that raises Open, Pin and Delete as
    /// bubbling routed events.
    /// </summary>
    public partial class ReportCardControl : UserControl
    {
        public static readonly RoutedEvent OpenRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(OpenRequested), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(ReportCardControl));

        public static readonly RoutedEvent PinRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(PinRequested), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(ReportCardControl));

        public static readonly RoutedEvent DeleteRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(DeleteRequested), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(ReportCardControl));

        /// <summary>
        /// These CLR event wrappers only forward to AddHandler and RemoveHandler, so subscribing in
        /// code and attaching in XAML reach the same routed-event handler list.
        /// </summary>
        public event RoutedEventHandler OpenRequested { add => AddHandler(OpenRequestedEvent, value); remove => RemoveHandler(OpenRequestedEvent, value); }
        public event RoutedEventHandler PinRequested { add => AddHandler(PinRequestedEvent, value); remove => RemoveHandler(PinRequestedEvent, value); }
        public event RoutedEventHandler DeleteRequested { add => AddHandler(DeleteRequestedEvent, value); remove => RemoveHandler(DeleteRequestedEvent, value); }

        public ReportCardControl()
        {
            InitializeComponent();
        }

        private void CardBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(OpenRequestedEvent, this));
            // Marking the release handled stops MouseLeftButtonUp from bubbling further, so
            // ancestor elements do not also act on the same click.
            e.Handled = true;
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(PinRequestedEvent, this));
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(DeleteRequestedEvent, this));
        }
    }
}
