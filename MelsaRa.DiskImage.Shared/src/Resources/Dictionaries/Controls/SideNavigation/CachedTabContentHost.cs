using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MelsaRa.DiskImage.Shared.Controls.SideNavigation;

// Presents each TabItem's Content in its own ContentPresenter and toggles them
// with Visibility (Collapsed ↔ Visible) instead of destroying/recreating the
// content on every tab switch.
//
// Keeping every content alive — only Visibility flips — means a tab switch no
// longer unloads the previous content, so controls on it keep their state and
// don't see the focus changes that an unload would cause.
//
// The host walks up to find its enclosing TabControl, subscribes to its
// SelectionChanged, builds one ContentPresenter per selected TabItem on first
// use, binds Content/ContentTemplate/ContentTemplateSelector from that
// TabItem, and on each change shows the selected presenter and collapses the
// rest.
public class CachedTabContentHost : Panel
{
    private TabControl? _tabControl;
    private readonly Dictionary<TabItem, ContentPresenter> _presenters = [];

    public CachedTabContentHost()
    {
        // Attaching on Loaded, not in the constructor, because the ancestor TabControl can only be
        // found once the host sits in a tree. Loaded and Unloaded can fire several times as tabs
        // or windows are re-hosted.
        Loaded += (_, _) => AttachToTabControl();
        Unloaded += (_, _) => DetachFromTabControl();
    }

    private void AttachToTabControl()
    {
        // Guards against subscribing twice when Loaded fires again without an Unloaded in between.
        if (_tabControl != null) return;
        _tabControl = FindAncestorTabControl();
        if (_tabControl == null) return;
        _tabControl.SelectionChanged += OnTabSelectionChanged;
        UpdateSelectedContent();
    }

    private void DetachFromTabControl()
    {
        if (_tabControl == null) return;
        _tabControl.SelectionChanged -= OnTabSelectionChanged;
        // Detaching keeps the cached presenters, so their content stays alive while the host is
        // unloaded and is reused on the next attach.
        _tabControl = null;
    }

    private TabControl? FindAncestorTabControl()
    {
        DependencyObject? parent = this;
        while (parent != null)
        {
            // Falls back to the logical parent where the visual tree ends, so a TabControl can
            // still be found through logical links.
            parent = VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent);
            if (parent is TabControl tc)
                return tc;
        }
        return null;
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only act on selection changes that our host's TabControl raised — avoid
        // reacting to changes bubbled up from unrelated descendants.
        if (e.Source != _tabControl) return;
        UpdateSelectedContent();
    }

    private void UpdateSelectedContent()
    {
        if (_tabControl == null) return;

        // Handles both a TabControl whose items are TabItems and one whose items are data objects
        // wrapped in generated TabItem containers.
        var selected = (_tabControl.SelectedItem as TabItem)
                       ?? _tabControl.ItemContainerGenerator.ContainerFromItem(_tabControl.SelectedItem) as TabItem;

        // When nothing is selected, or the container is not generated yet, the current visibility
        // stays as it is.
        if (selected == null) return;

        // A presenter is created only the first time a tab is selected; tabs never opened never
        // load their content. Entries are never removed, so a TabItem dropped from the TabControl
        // stays cached.
        if (!_presenters.TryGetValue(selected, out var presenter))
        {
            presenter = new ContentPresenter();
            presenter.SetBinding(
                ContentPresenter.ContentProperty,
                new Binding(nameof(ContentControl.Content)) { Source = selected });
            presenter.SetBinding(
                ContentPresenter.ContentTemplateProperty,
                new Binding(nameof(ContentControl.ContentTemplate)) { Source = selected });
            presenter.SetBinding(
                ContentPresenter.ContentTemplateSelectorProperty,
                new Binding(nameof(ContentControl.ContentTemplateSelector)) { Source = selected });
            _presenters[selected] = presenter;
            Children.Add(presenter);
        }

        foreach (var kvp in _presenters)
            kvp.Value.Visibility = (kvp.Key == selected) ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = new Size(0, 0);
        foreach (UIElement child in InternalChildren)
        {
            // Collapsed presenters are skipped, so the panel's desired size follows the visible
            // tab only.
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Measure(availableSize);
            size.Width = System.Math.Max(size.Width, child.DesiredSize.Width);
            size.Height = System.Math.Max(size.Height, child.DesiredSize.Height);
        }
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rect = new Rect(finalSize);
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Each visible child fills the whole panel; normally only the selected presenter is
            // visible.
            child.Arrange(rect);
        }
        return finalSize;
    }
}
