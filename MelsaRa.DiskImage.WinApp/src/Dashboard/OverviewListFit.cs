using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

/// <summary>
/// Attached behaviour that shows only as many rows of a list as fit in the page scroller hosting it
/// (OverviewRowFit decides the count) and publishes that count as VisibleCount.
///
/// - Rows are measured via ItemContainerGenerator.ContainerFromIndex(...).ActualHeight, and the page
///   scroller's own ExtentHeight/ViewportHeight math yields the space left for the rows.
/// - Visible rows are a prefix (scroll order), hidden rows Visibility.Collapsed (off layout AND off
///   the scroll range). When keyboard focus is inside a row that is being hidden, it moves to the last
///   visible row first so collapsing never drops focus to the window.
/// </summary>
public static class OverviewListFit
{
    /// <summary>
    /// Setting this to true attaches a Fitter to the ItemsControl, and setting it to false disposes
    /// that Fitter. It has no effect on elements that are not ItemsControls.
    /// </summary>
    public static readonly DependencyProperty FitToPageProperty =
        DependencyProperty.RegisterAttached("FitToPage", typeof(bool), typeof(OverviewListFit),
            new PropertyMetadata(false, OnFitToPageChanged));

    /// <summary>Rows that fit in the page (int.MaxValue until the first fit).</summary>
    public static readonly DependencyProperty VisibleCountProperty =
        DependencyProperty.RegisterAttached("VisibleCount", typeof(int), typeof(OverviewListFit),
            new PropertyMetadata(int.MaxValue));

    /// <summary>
    /// Private slot that holds the one Fitter per list, so toggling FitToPage never creates a
    /// second set of subscriptions.
    /// </summary>
    private static readonly DependencyProperty FitterProperty =
        DependencyProperty.RegisterAttached("Fitter", typeof(Fitter), typeof(OverviewListFit),
            new PropertyMetadata(null));

    public static bool GetFitToPage(DependencyObject element) => (bool)element.GetValue(FitToPageProperty);
    public static void SetFitToPage(DependencyObject element, bool value) => element.SetValue(FitToPageProperty, value);

    public static int GetVisibleCount(DependencyObject element) => (int)element.GetValue(VisibleCountProperty);
    public static void SetVisibleCount(DependencyObject element, int value) => element.SetValue(VisibleCountProperty, value);

    private static void OnFitToPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(d is ItemsControl list))
        {
            return;
        }
        var fitter = (Fitter?)list.GetValue(FitterProperty);
        // Guarding on the current Fitter makes repeated true or false assignments no-ops.
        if ((bool)e.NewValue && fitter == null)
        {
            list.SetValue(FitterProperty, new Fitter(list));
        }
        else if (!(bool)e.NewValue && fitter != null)
        {
            fitter.Dispose();
            list.ClearValue(FitterProperty);
        }
    }

    /// <summary>
    /// Owns one list's page subscriptions. Dispose removes the subscriptions, shows all rows again
    /// and clears VisibleCount.
    /// </summary>
    private sealed class Fitter : IDisposable
    {
        private readonly ItemsControl _list;
        private ScrollViewer? _page;
        private bool _pending;
        private bool _pendingGrow;
        private double[] _rowHeights = Array.Empty<double>();

        public Fitter(ItemsControl list)
        {
            _list = list;
            _list.Loaded += OnLoaded;
            _list.Unloaded += OnUnloaded;
            // If the list is already loaded when the behaviour attaches, Loaded will not fire
            // again, so the hookup runs right away.
            if (_list.IsLoaded)
            {
                OnLoaded(_list, new RoutedEventArgs());
            }
        }

        public void Dispose()
        {
            // Unhooks the page events first, so that ShowAll cannot trigger further ScrollChanged
            // fits.
            OnUnloaded(_list, new RoutedEventArgs());
            _list.Loaded -= OnLoaded;
            _list.Unloaded -= OnUnloaded;
            ShowAll();
            _list.ClearValue(VisibleCountProperty);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, for example after re-parenting. This guard stops
            // handlers from being attached twice.
            if (_page != null)
            {
                return;
            }
            _page = FindAncestor<ScrollViewer>(_list);
            // With no ScrollViewer ancestor there is nothing to measure against, so every row
            // stays shown.
            if (_page == null)
            {
                return;
            }
            _page.SizeChanged += OnPageSizeChanged;
            _page.ScrollChanged += OnPageScrollChanged;
            _list.IsVisibleChanged += OnListVisibleChanged;
            ((INotifyCollectionChanged)_list.Items).CollectionChanged += OnItemsChanged;
            Schedule(grow: true);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            _page.SizeChanged -= OnPageSizeChanged;
            _page.ScrollChanged -= OnPageScrollChanged;
            _list.IsVisibleChanged -= OnListVisibleChanged;
            ((INotifyCollectionChanged)_list.Items).CollectionChanged -= OnItemsChanged;
            // Clearing _page lets a later Loaded attach to whichever scroller hosts the list at
            // that point.
            _page = null;
        }

        private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Schedule(grow: true);
        }

        private void OnListVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_list.IsVisible)
            {
                Schedule(grow: true);
            }
        }

        private void OnPageScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the page scroller's own geometry matters; nested scrollers bubble through
            // here with e.OriginalSource set to themselves.
            if (!ReferenceEquals(e.OriginalSource, _page))
            {
                return;
            }
            // Extent changes when rows are shown or hidden; a viewport change also lets the list grow.
            if (e.ExtentHeightChange != 0.0 || e.ViewportHeightChange != 0.0)
            {
                // Growth is only allowed when the viewport changed. Pure extent changes, caused by
                // our own collapsing, may only shrink the list, which stops it from oscillating.
                _pendingGrow |= e.ViewportHeightChange != 0.0;
                Fit();
            }
        }

        private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // New items carry their own heights; drop the retained shape.
            _rowHeights = Array.Empty<double>();
            Schedule(grow: false);
        }

        private void Schedule(bool grow)
        {
            // Calls made before the pass runs are merged into it: growth is OR-ed in, and only one
            // dispatcher callback is queued.
            _pendingGrow |= grow;
            if (_pending)
            {
                return;
            }
            _pending = true;
            // Loaded priority: fit after layout has run, so row heights and the page viewport are settled.
            _list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Fit));
        }

        private void Fit()
        {
            bool grow = _pendingGrow;
            _pending = false;
            // The flags are reset before any early return, so a skipped pass still lets the next
            // Schedule queue a new one.
            _pendingGrow = false;

            var page = _page;
            // Skips the pass when the list is hidden or the page has not been laid out yet.
            // IsVisibleChanged and SizeChanged schedule a later fit.
            if (page == null || !_list.IsVisible || page.ViewportHeight <= 0)
            {
                return;
            }

            int total = _list.Items.Count;
            var containers = new FrameworkElement[total];
            for (int i = 0; i < total; i++)
            {
                if (!(_list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container))
                {
                    return;   // containers not generated yet: the next pass measures
                }
                containers[i] = container;
            }

            // Remembered heights are kept only while the item count is unchanged. A count change
            // starts again from zeros.
            if (_rowHeights.Length != total)
            {
                _rowHeights = new double[total];
            }

            int visibleNow = 0;
            double visibleSum = 0;
            double knownSum = 0;
            int knownCount = 0;
            for (int i = 0; i < total; i++)
            {
                if (containers[i].Visibility == Visibility.Visible)
                {
                    visibleNow++;
                    visibleSum += containers[i].ActualHeight;
                    // A collapsed row has ActualHeight 0. Only positive heights are stored, so
                    // hidden rows keep the last height they had while visible.
                    if (containers[i].ActualHeight > 0)
                    {
                        _rowHeights[i] = containers[i].ActualHeight;
                    }
                }
                if (_rowHeights[i] > 0)
                {
                    knownSum += _rowHeights[i];
                    knownCount++;
                }
            }

            // Rows that have never been measured are estimated with the mean of the known ones.
            // For example, known heights 40 and 60 give 50 for each unknown row. With none known
            // the estimate is 0.
            double avg = knownCount > 0 ? knownSum / knownCount : 0;
            var heights = new double[total];
            for (int i = 0; i < total; i++)
            {
                heights[i] = _rowHeights[i] > 0 ? _rowHeights[i] : avg;
            }

            // Space left for the rows: the viewport minus everything on the page that is not a visible row.
            double othersHeight = page.ExtentHeight - visibleSum;
            // Example: extent 900, visible rows totalling 500, viewport 700. The other content
            // takes 400, which leaves 300 for the rows.
            double available = page.ViewportHeight - othersHeight;
            // The arguments 1 and visibleNow go to OverviewRowFit.VisibleRows; grow tells it
            // whether the count may increase on this pass.
            int visible = OverviewRowFit.VisibleRows(heights, available, 1, visibleNow, grow);
            Apply(containers, visible);

            SetVisibleCount(_list, visible);
        }

        // Collapse hidden rows (off page layout AND off the scroll range) and give focus to the last
        // visible row first when focus is inside a row that is going away.
        private static void Apply(FrameworkElement[] containers, int visible)
        {
            bool restoreFocus = false;
            for (int i = 0; i < containers.Length; i++)
            {
                // The visible rows are always the first ones in list order.
                var want = i < visible ? Visibility.Visible : Visibility.Collapsed;
                if (containers[i].Visibility != want)
                {
                    // The check is made before collapsing, because IsKeyboardFocusWithin becomes
                    // false once the row is collapsed.
                    if (want == Visibility.Collapsed && containers[i].IsKeyboardFocusWithin)
                    {
                        restoreFocus = true;
                    }
                    containers[i].Visibility = want;
                }
            }
            // If no rows remain visible, or the last visible row has nothing focusable, focus is
            // left alone.
            if (restoreFocus && visible > 0 && FindFocusable(containers[visible - 1]) is UIElement target)
            {
                Keyboard.Focus(target);
            }
        }

        private void ShowAll()
        {
            int total = _list.Items.Count;
            for (int i = 0; i < total; i++)
            {
                if (_list.ItemContainerGenerator.ContainerFromIndex(i) is UIElement container)
                {
                    // ClearValue, rather than setting Visible, hands visibility back to any style
                    // or binding on the container.
                    container.ClearValue(UIElement.VisibilityProperty);
                }
            }
        }

        private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(start);
            while (parent != null)
            {
                if (parent is T hit)
                {
                    return hit;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>First focusable element in a row, depth-first.</summary>
        private static UIElement? FindFocusable(DependencyObject root)
        {
            // The search is depth-first and returns the row itself when it is focusable, enabled
            // and visible.
            if (root is UIElement self && self.Focusable && self.IsEnabled && self.IsVisible)
            {
                return self;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                UIElement? found = FindFocusable(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
