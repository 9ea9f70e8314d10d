using System.Runtime.CompilerServices;
using MelsaRa.License.RegWizardLib.UI.Controls;
using MelsaRa.DiskImage.Shared.Controls;
using System;
using System.Collections.Generic;
using System.Windows;


namespace MelsaRa.DiskImage.Shared.Licensing;

public static class TrialBarHost
{
    // Every registered header, held weakly so that closed windows are not kept alive.
    private static readonly List<WeakReference<AppToolbarControl>> _headers = new();

    // One bar per header instead of one globally shared bar: WPF requires visual
    // elements to live in exactly one tree.
    private static readonly ConditionalWeakTable<AppToolbarControl, TrialBar2Control> _bars = new();

    /// <summary>
    /// Makes Attach idempotent, so the static event is never subscribed twice.
    /// </summary>
    private static bool _attached;
    private static bool _showTrialBar, _isOverdue;
    private static int _daysLeft;
    private static Action _launchRegWizard;

    /// <summary>
    /// Wires up the global hook, nothing else. No header is touched until
    /// something pushes trial data or its template is applied.
    /// </summary>
    public static void Attach()
    {
        if (_attached) return;
        _attached = true;
        AppToolbarControl.TemplateApplied += OnHeaderTemplateApplied;
    }

    /// <summary>
    /// Host-wide callback that opens the registration wizard.
    /// Setting it applies to every header already registered.
    /// </summary>
    public static Action LaunchRegWizardCallback
    {
        get => _launchRegWizard;
        set { _launchRegWizard = value; ApplyToAll(); }
    }

    private static void OnHeaderTemplateApplied(object sender, EventArgs e)
    {
        if (sender is AppToolbarControl window) Register(window);
    }

    // Can be hit repeatedly for the same header; it is only added once.
    internal static void Register(AppToolbarControl header)
    {
        var found = false;
        // Walks backwards so that RemoveAt does not skip entries. Dead weak references are pruned
        // on the way.
        for (var i = _headers.Count - 1; i >= 0; i--)
        {
            if (!_headers[i].TryGetTarget(out var existing)) { _headers.RemoveAt(i); continue; }
            if (existing == header) found = true;
        }
        if (!found) _headers.Add(new WeakReference<AppToolbarControl>(header));
        Apply(header);
    }

    public static void ShowTrial(int daysLeft, bool overdue)
    {
        _showTrialBar = true; _isOverdue = overdue; _daysLeft = daysLeft;
        ApplyToAll();
    }

    public static void Hide()
    {
        _showTrialBar = false; _isOverdue = false;
        ApplyToAll();
    }

    private static void Apply(AppToolbarControl header)
    {
        // A bar is created for the header on first use, once per header, and goes away with the
        // header.
        var bar = _bars.GetValue(header, _ => CreateTrialBar());
        bar.LaunchRegWizardCallback = _launchRegWizard;

        if (_showTrialBar)
        {
            bar.IsTrialOverdue = _isOverdue;
            // Days and overdue state are only pushed while the bar is shown. A hidden bar keeps
            // its previous values.
            bar.SetDaysLeft(_daysLeft);
        }

        bar.Visibility = _showTrialBar ? Visibility.Visible : Visibility.Collapsed;

        // The bar is detached from the header when hidden rather than left collapsed in place.
        header.CornerContent = _showTrialBar ? bar : null;
    }

    private static TrialBar2Control CreateTrialBar()
    {
        var bar = new TrialBar2Control
        {
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        return bar;
    }

    private static void ApplyToAll()
    {
        // Reverse order lets dead entries be removed during the loop.
        for (var i = _headers.Count - 1; i >= 0; i--)
        {
            if (!_headers[i].TryGetTarget(out var header)) { _headers.RemoveAt(i); continue; }
            Apply(header);
        }
    }
}
