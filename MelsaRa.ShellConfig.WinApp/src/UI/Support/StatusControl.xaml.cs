/*
 * A row control whose title, status text, coloured status symbol and optional action link are set
 * through properties backed by named elements. Clicks on the title and on the action link are
 * turned into the routed Click and Action events, which bubble to ancestors with this control as
 * their source. Each change in the title's measured width is reported to the main window, and
 * SetTitleWidth gives the title a minimum width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MelsaRa.ShellConfig.Lib;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    /// <summary>
    /// One line of the configuration: its title (Click opens the details), the state and an optional action.
    /// </summary>
    public partial class StatusControl : UserControl
    {
        /// <summary>
        /// Both events use Bubble routing, so a handler on any ancestor element receives them; the
        /// add and remove accessors below attach handlers to these routed events.
        /// </summary>
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusControl));
        public static readonly RoutedEvent ActionEvent = EventManager.RegisterRoutedEvent("Action", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusControl));

        private StatusEnum status;

        public StatusControl()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        public event RoutedEventHandler Action
        {
            add { AddHandler(ActionEvent, value); }
            remove { RemoveHandler(ActionEvent, value); }
        }

        public string Title
        {
            get { return TitleText.Text; }
            set { TitleText.Text = value; }
        }

        public string Text
        {
            get { return StatusText.Text; }
            set { StatusText.Text = value; }
        }

        public StatusEnum Status
        {
            get { return status; }
            set
            {
                status = value;
                // Only OK and Warning have a colour of their own; every other value shows red,
                // including any member added to the enum later.
                StatusSymbol.Foreground = value switch
                {
                    StatusEnum.OK => Brushes.Green,
                    StatusEnum.Warning => Brushes.Orange,
                    _ => Brushes.Red
                };
            }
        }

        /// <summary>The text of the action link; null hides the link.</summary>
        public string ActionText
        {
            get { return ActionRun.Text; }
            set
            {
                ActionRun.Text = value;
                // Null collapses the whole block, while an empty string keeps the block visible
                // with no link text.
                ActionBlock.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public void SetTitleWidth(double width)
        {
            TitleText.MinWidth = width;
        }

        private void TitleText_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The null-conditional call skips the report when there is no main window instance.
            MainWindow.Instance?.SetActualWithOfTitle(e.NewSize.Width);
        }

        private void Title_Click(object sender, RoutedEventArgs e)
        {
            // Marking the inner click as handled stops it from bubbling on, so ancestors see only
            // this control's own Click event; Action_Click does the same for Action.
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(ActionEvent, this));
        }
    }
}
