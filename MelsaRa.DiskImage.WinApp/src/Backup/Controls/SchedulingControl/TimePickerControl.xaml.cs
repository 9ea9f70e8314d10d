/*
 * Fills a combo box with the 96 quarter-hour slots of a day and raises a bubbling SelectionChanged
 * routed event when the box's selection changes. Each slot shows the local short-time text and
 * carries its TimeSpan as the item's Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls.SchedulingControl;

/// <summary>
/// A time-of-day picker with 15-minute increments, rendered as a combo box.
/// </summary>
public partial class TimePickerControl
{
    public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectionChanged),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(TimePickerControl));

    public event RoutedEventHandler SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    private void RaiseSelectionChangedEvent()
    {
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
    }

    protected void OnSelectionChanged()
    {
        RaiseSelectionChangedEvent();
    }

    /// <summary>
    /// Forwards each combo box selection change as this control's own event, without checking the
    /// new value.
    /// </summary>
    private void TimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RaiseSelectionChangedEvent();
    }

    /// <summary>
    /// Null when nothing is selected, or when the selected item is not a ComboBoxItem tagged with a
    /// TimeSpan.
    /// </summary>
    public TimeSpan? SelectedTime => (TimeComboBox.SelectedItem as ComboBoxItem)?.Tag as TimeSpan?;

    public TimePickerControl()
    {
        InitializeComponent();
    }

    /// <summary>Populates the picker and selects the slot matching <paramref name="time"/>.</summary>
    public void Init(DateTime time)
    {
        int index = 0;

        for (int hours = 0; hours < 24; hours++)
        {
            for (int minutes = 0; minutes < 60; minutes += 15)
            {
                TimeSpan timeSpan = new(hours, minutes, 0);
                // Adding today's date exists only so the short-time format can render the span;
                // the date itself is never shown.
                DateTime timeInterval = DateTime.Now.Date + timeSpan;
                ComboBoxItem item = new()
                {
                    Content = timeInterval.ToString("t", System.Globalization.CultureInfo.CurrentCulture),
                    Tag = timeSpan
                };

                item.Content = timeInterval.ToString("t");

                TimeComboBox.Items.Add(item);

                // Only exact quarter-hour times match. For example, 09:30 selects index 38
                // (9*4+2), while 09:20 matches nothing, so the selection stays at index 0,
                // midnight.
                if (time.Hour == timeSpan.Hours && time.Minute == timeSpan.Minutes)
                {
                    index = TimeComboBox.Items.Count - 1;
                }
            }
        }

        TimeComboBox.SelectedIndex = index;
    }
}
