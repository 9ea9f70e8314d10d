// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): attaches a help topic to an element; F1 opens it.
using System.Windows;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.Shared.Lib.UI.Support.Help
{
    public static class HelpID
    {
        public const int PasswordDialog_Mount = 216;
    }

    public static class HelpProvider
    {
        public static readonly DependencyProperty HelpIDProperty = DependencyProperty.RegisterAttached(
            "HelpID", typeof(int), typeof(HelpProvider), new PropertyMetadata(-1, OnHelpIDChanged));

        public static int GetHelpID(DependencyObject element) => (int)element.GetValue(HelpIDProperty);

        public static void SetHelpID(DependencyObject element, int helpID) => element.SetValue(HelpIDProperty, helpID);

        private static void OnHelpIDChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element && (int)e.OldValue < 0)
                element.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, (s, args) =>
                {
                    int id = GetHelpID((DependencyObject)s);
                    if (id < 0)
                        return;
                    GoID.OpenHelpID(id, null);
                    args.Handled = true;
                }));
        }
    }
}
