/*
 * A check box that shows one of two texts depending on its state and re-raises each check or
 * uncheck as a bubbling CheckBoxChanged routed event. The constructor makes the control its own
 * data context and sets the initial text visibility. The Checked and Unchecked handlers then
 * refresh the texts before raising the event.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class CheckBoxTwoTextsControl : UserControl
{
  public static readonly DependencyProperty TextCheckedProperty =
    DependencyProperty.Register("TextChecked", typeof(string), typeof(CheckBoxTwoTextsControl));

  public static readonly DependencyProperty TextUncheckedProperty =
    DependencyProperty.Register("TextUnchecked", typeof(string), typeof(CheckBoxTwoTextsControl));

  public static readonly RoutedEvent CheckBoxChangedEvent =
  EventManager.RegisterRoutedEvent(
      "CheckBoxChanged",
      RoutingStrategy.Bubble,
      typeof(RoutedEventHandler),
      typeof(CheckBoxTwoTextsControl));

  public string TextChecked
  {
    get { return (string)GetValue(TextCheckedProperty); }
    set { SetValue(TextCheckedProperty, value); }
  }

  public string TextUnchecked
  {
    get { return (string)GetValue(TextUncheckedProperty); }
    set { SetValue(TextUncheckedProperty, value); }
  }
  public bool? IsChecked
  {
    get { return CheckBox.IsChecked; }
    set
    {
      // Writes only on a real change, so assigning the current value leaves the inner check box
      // untouched.
      if (value != CheckBox.IsChecked)
        CheckBox.IsChecked = value;
    }
  }

  public CheckBoxTwoTextsControl()
  {
    InitializeComponent();

    // Self as data context lets the XAML bind to TextChecked and TextUnchecked, replacing any data
    // context inherited from the parent.
    DataContext = this;
    UpdateCheckBox();
  }

  private void UpdateCheckBox()
  {
    TextCheckedTextBlock.Visibility = CheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    // A null (indeterminate) state matches neither comparison, so both texts are collapsed.
    TextUncheckedTextBlock.Visibility = CheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
  }

  public event RoutedEventHandler CheckBoxChanged
  {
    add { AddHandler(CheckBoxChangedEvent, value); }
    remove { RemoveHandler(CheckBoxChangedEvent, value); }
  }

  private void RaiseCheckBoxChangedEvent()
  {
    RoutedEventArgs newEventArgs = new RoutedEventArgs(CheckBoxTwoTextsControl.CheckBoxChangedEvent);
    RaiseEvent(newEventArgs);
  }

  private void CheckBox_Checked(object sender, RoutedEventArgs e)
  {
    UpdateCheckBox();
    // Visibility is updated before the event is raised, so handlers already see the matching text.
    RaiseCheckBoxChangedEvent();
  }

  private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
  {
    UpdateCheckBox();
    RaiseCheckBoxChangedEvent();
  }
}
