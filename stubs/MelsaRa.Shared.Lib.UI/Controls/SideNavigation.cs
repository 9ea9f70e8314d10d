// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): tab control used as a collapsible side navigation.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public class SideNavigationTabControl : TabControl
    {
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SideNavigationTabControl),
            new PropertyMetadata(false, (d, e) => ((SideNavigationTabControl)d).IsCollapsedChanged?.Invoke(d, EventArgs.Empty)));

        public SideNavigationTabControl()
        {
            TabStripPlacement = Dock.Left;
        }

        /// <summary>Only the icons of the pages are shown while collapsed.</summary>
        public bool IsCollapsed
        {
            get => (bool)GetValue(IsCollapsedProperty);
            set => SetValue(IsCollapsedProperty, value);
        }

        public event EventHandler IsCollapsedChanged;
    }

    /// <summary>A page of the side navigation; level 0 entries head a group, level 1 entries name their parent by ParentGroupKey.</summary>
    public class SideNavigationTabItem : TabItem
    {
        public static readonly DependencyProperty PageTitleProperty = DependencyProperty.Register(nameof(PageTitle), typeof(string), typeof(SideNavigationTabItem));
        public static readonly DependencyProperty GroupKeyProperty = DependencyProperty.Register(nameof(GroupKey), typeof(string), typeof(SideNavigationTabItem));
        public static readonly DependencyProperty ParentGroupKeyProperty = DependencyProperty.Register(nameof(ParentGroupKey), typeof(string), typeof(SideNavigationTabItem));
        public static readonly DependencyProperty NavigationLevelProperty = DependencyProperty.Register(nameof(NavigationLevel), typeof(int), typeof(SideNavigationTabItem),
            new PropertyMetadata(0, (d, e) => ((SideNavigationTabItem)d).Padding = new Thickness(8 + 16 * (int)e.NewValue, 4, 8, 4)));

        public string PageTitle
        {
            get => (string)GetValue(PageTitleProperty);
            set => SetValue(PageTitleProperty, value);
        }

        public string GroupKey
        {
            get => (string)GetValue(GroupKeyProperty);
            set => SetValue(GroupKeyProperty, value);
        }

        public string ParentGroupKey
        {
            get => (string)GetValue(ParentGroupKeyProperty);
            set => SetValue(ParentGroupKeyProperty, value);
        }

        public int NavigationLevel
        {
            get => (int)GetValue(NavigationLevelProperty);
            set => SetValue(NavigationLevelProperty, value);
        }
    }

    /// <summary>Settings-style tab control with the tabs listed on the left.</summary>
    public class Win11VerticalTabControl : TabControl
    {
        public Win11VerticalTabControl()
        {
            TabStripPlacement = Dock.Left;
        }
    }
}
