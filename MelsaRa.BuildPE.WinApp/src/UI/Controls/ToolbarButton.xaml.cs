/*
 * A toolbar button user control. Its text, icon template, separator flag, text hiding and image
 * string are dependency properties, so XAML can bind, style or animate them. The Click event is
 * wired to the inner element named Button, so consumers subscribe as they would to an ordinary
 * button.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.BuildPE.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für ToolbarButton.xaml
/// </summary>
public partial class ToolbarButton : UserControl
{
    /// <summary>
    /// No default is given in metadata, so Text, IconPath and Image start as null, while
    /// HasSeparator and HideText default to false explicitly.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(ToolbarButton), new PropertyMetadata());

    public static readonly DependencyProperty IconPathProperty =
        DependencyProperty.Register("IconPath", typeof(DataTemplate), typeof(ToolbarButton), new PropertyMetadata());

    public static readonly DependencyProperty HasSeparatorProperty =
        DependencyProperty.Register("HasSeparator", typeof(bool), typeof(ToolbarButton), new PropertyMetadata(false));

    public static readonly DependencyProperty HideTextProperty =
        DependencyProperty.Register("HideText", typeof(bool), typeof(ToolbarButton), new PropertyMetadata(false));

    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register("Image", typeof(string), typeof(ToolbarButton), new PropertyMetadata());


    /// <summary>
    /// AddOwner reuses ButtonBase.ClickEvent rather than registering a new event, so this control
    /// exposes the very same routed event that a normal button click raises.
    /// </summary>
    public static readonly RoutedEvent ClickEvent =
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent.AddOwner(typeof(ToolbarButton));

    /// <summary>
    /// Handlers are attached to the inner Button rather than to this control. They therefore run
    /// when that button raises its click, at the start of the route, before the event bubbles up to
    /// here.
    /// </summary>
    public event RoutedEventHandler Click {
        add { Button.AddHandler(ClickEvent, value); }
        remove { Button.RemoveHandler(ClickEvent, value); }
    }

    /// <summary>
    /// These CLR wrappers only call GetValue and SetValue. Bindings and styles set the dependency
    /// property directly, so logic added inside a wrapper would be bypassed by XAML.
    /// </summary>
    public string Text {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public DataTemplate IconPath {
        get { return (DataTemplate)GetValue(IconPathProperty); }
        set { SetValue(IconPathProperty, value); }
    }

    public bool HasSeparator {
        get { return (bool)GetValue(HasSeparatorProperty); }
        set { SetValue(HasSeparatorProperty, value); }
    }

    public bool HideText {
        get { return (bool)GetValue(HideTextProperty); }
        set { SetValue(HideTextProperty, value); }
    }

    public string Image {
        get { return (string)GetValue(ImageProperty); }
        set { SetValue(ImageProperty, value); }
    }

    public ToolbarButton() {
        InitializeComponent();
    }
}
