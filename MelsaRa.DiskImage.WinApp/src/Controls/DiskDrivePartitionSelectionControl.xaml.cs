/*
 * Wraps a partition picker with a selection summary and a bottom bar holding primary and secondary
 * buttons. Init must run first: it takes the shared partition list, hooks the inner control's
 * selection callback to OnSelectionChanged, and initializes the inner control with the view model.
 * After that, each selection change or change to SelectionMode or WorkflowMode recomputes the
 * summary. The new summary text and status go into the inner control, and the primary button is
 * enabled only when no selection is required or the summary allows continuing. Button clicks use
 * an executable command when there is one and otherwise fall back to a callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using System.Windows.Input;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class DiskDrivePartitionSelectionControl : UserControl
{
    /// <summary>
    /// Taken from the shared global control in Init and null until then, so UpdateSelectionSummary
    /// returns without doing anything before Init.
    /// </summary>
    private DiskImagePartitionCollection _partitionList;
    /// <summary>
    /// One instance is updated in place on every refresh, and Summary exposes it, so callers always
    /// read the latest computed state.
    /// </summary>
    private readonly DrivePartitionSelectionSummary _summary = new();

    /// <summary>
    /// A change to this or to WorkflowMode reruns UpdateSelectionSummary through OnConfigChanged,
    /// because both modes are passed into the summary calculation.
    /// </summary>
    public static readonly DependencyProperty SelectionModeProperty =
        DependencyProperty.Register(nameof(SelectionMode), typeof(DrivePartitionSelectionMode), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(DrivePartitionSelectionMode.PartitionsOrWholeDrive, OnConfigChanged));

    public static readonly DependencyProperty WorkflowModeProperty =
        DependencyProperty.Register(nameof(WorkflowMode), typeof(DrivePartitionWorkflowMode), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(DrivePartitionWorkflowMode.Backup, OnConfigChanged));

    public static readonly DependencyProperty AllowDriveSelectionProperty =
        DependencyProperty.Register(nameof(AllowDriveSelection), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    public static readonly DependencyProperty AllowPartitionSelectionProperty =
        DependencyProperty.Register(nameof(AllowPartitionSelection), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    public static readonly DependencyProperty AllowMultipleSelectionProperty =
        DependencyProperty.Register(nameof(AllowMultipleSelection), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    /// <summary>
    /// Read only inside UpdateSelectionSummary and it has no change callback, so toggling it
    /// changes the button state only at the next selection or mode change.
    /// </summary>
    public static readonly DependencyProperty RequireSelectionProperty =
        DependencyProperty.Register(nameof(RequireSelection), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    /// <summary>
    /// Passed to the inner control once in Init and again on every change through
    /// OnShowPartitionMapChanged, so both paths keep the inner map flag in step.
    /// </summary>
    public static readonly DependencyProperty ShowPartitionMapProperty =
        DependencyProperty.Register(nameof(ShowPartitionMap), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true, OnShowPartitionMapChanged));

    public static readonly DependencyProperty ShowEmptyAreasProperty =
        DependencyProperty.Register(nameof(ShowEmptyAreas), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowRefreshButtonProperty =
        DependencyProperty.Register(nameof(ShowRefreshButton), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true));

    /// <summary>
    /// The callback fires only on changes, not for the default value, so until this is set the
    /// bar's starting visibility comes from the markup.
    /// </summary>
    public static readonly DependencyProperty ShowNavigationBarProperty =
        DependencyProperty.Register(nameof(ShowNavigationBar), typeof(bool), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(true, OnShowNavigationBarChanged));

    /// <summary>
    /// The change handler ignores null, so setting this back to null leaves the button showing the
    /// previous text instead of clearing it.
    /// </summary>
    public static readonly DependencyProperty PrimaryActionTextProperty =
        DependencyProperty.Register(nameof(PrimaryActionText), typeof(string), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(null, OnPrimaryActionTextChanged));

    public static readonly DependencyProperty SecondaryActionTextProperty =
        DependencyProperty.Register(nameof(SecondaryActionText), typeof(string), typeof(DiskDrivePartitionSelectionControl), new PropertyMetadata(null, OnSecondaryActionTextChanged));

    public DrivePartitionSelectionMode SelectionMode
    {
        get => (DrivePartitionSelectionMode)GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    public DrivePartitionWorkflowMode WorkflowMode
    {
        get => (DrivePartitionWorkflowMode)GetValue(WorkflowModeProperty);
        set => SetValue(WorkflowModeProperty, value);
    }

    public bool AllowDriveSelection
    {
        get => (bool)GetValue(AllowDriveSelectionProperty);
        set => SetValue(AllowDriveSelectionProperty, value);
    }

    public bool AllowPartitionSelection
    {
        get => (bool)GetValue(AllowPartitionSelectionProperty);
        set => SetValue(AllowPartitionSelectionProperty, value);
    }

    public bool AllowMultipleSelection
    {
        get => (bool)GetValue(AllowMultipleSelectionProperty);
        set => SetValue(AllowMultipleSelectionProperty, value);
    }

    public bool RequireSelection
    {
        get => (bool)GetValue(RequireSelectionProperty);
        set => SetValue(RequireSelectionProperty, value);
    }

    public bool ShowPartitionMap
    {
        get => (bool)GetValue(ShowPartitionMapProperty);
        set => SetValue(ShowPartitionMapProperty, value);
    }

    public bool ShowEmptyAreas
    {
        get => (bool)GetValue(ShowEmptyAreasProperty);
        set => SetValue(ShowEmptyAreasProperty, value);
    }

    public bool ShowRefreshButton
    {
        get => (bool)GetValue(ShowRefreshButtonProperty);
        set => SetValue(ShowRefreshButtonProperty, value);
    }

    public bool ShowNavigationBar
    {
        get => (bool)GetValue(ShowNavigationBarProperty);
        set => SetValue(ShowNavigationBarProperty, value);
    }

    public string PrimaryActionText
    {
        get => (string)GetValue(PrimaryActionTextProperty);
        set => SetValue(PrimaryActionTextProperty, value);
    }

    public string SecondaryActionText
    {
        get => (string)GetValue(SecondaryActionTextProperty);
        set => SetValue(SecondaryActionTextProperty, value);
    }

    /// <summary>
    /// When the command can execute, it takes priority over PrimaryActionCallback (see
    /// PrimaryButton_Click).
    /// </summary>
    public ICommand PrimaryCommand { get; set; }
    public ICommand SecondaryCommand { get; set; }
    public Action PrimaryActionCallback { get; set; }
    public Action SecondaryActionCallback { get; set; }
    /// <summary>
    /// Copied into the inner control during Init only, so it must be assigned before Init; a later
    /// assignment does not reach the inner control.
    /// </summary>
    public Action RefreshDrivesCallback { get; set; }
    /// <summary>
    /// Invoked after the summary and the primary button state have already been refreshed, so
    /// handlers see the current Summary.
    /// </summary>
    public Action SelectionChangedCallback { get; set; }
    public DrivePartitionSelectionSummary Summary => _summary;
    public UI.Shared.DiskImagePartitionControl InternalPartitionControl => DiskImagePartitionControl;

    public DiskDrivePartitionSelectionControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The list and both callbacks are set before the inner control is initialized, and the summary
    /// is computed last, once the list is available.
    /// </summary>
    public void Init(DiskImagePartitionCollectionViewModel model)
    {
        _partitionList = SharedGlobals.DiskImageControl.DiskImagePartitionList;
        DiskImagePartitionControl.ShowModernPartitionMap = ShowPartitionMap;
        DiskImagePartitionControl.UpdateButtonsCallback = OnSelectionChanged;
        DiskImagePartitionControl.RefreshDrivesCallback = RefreshDrivesCallback;
        DiskImagePartitionControl.Init(model, false);
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Button rule example: with RequireSelection true and CanContinue false, the button is
    /// disabled and its tooltip becomes NoSelectionHint. With RequireSelection false, the button is
    /// enabled whatever the summary says and has no tooltip.
    /// </summary>
    public void UpdateSelectionSummary()
    {
        if (_partitionList == null) return;
        _summary.Update(_partitionList, SelectionMode, WorkflowMode);
        DiskImagePartitionControl.SelectionSummaryText = _summary.SummaryText;
        DiskImagePartitionControl.SelectionSummaryHelperText = _summary.HelperText;
        DiskImagePartitionControl.SelectionSummaryStatus = _summary.Status;
        DiskImagePartitionControl.ShowSelectionSummary = true;
        PrimaryButton.IsEnabled = !RequireSelection || _summary.CanContinue;
        PrimaryButton.ToolTip = PrimaryButton.IsEnabled ? null : NoSelectionHint;
    }

    /// <summary>
    /// Null when something is selected or the summary text is blank. Otherwise it is the summary
    /// text, plus the helper text on a second line when that is not blank. For example, "No drive
    /// selected" with helper "Pick a partition" gives two lines.
    /// </summary>
    public string NoSelectionHint =>
        !_summary.HasSelection && !string.IsNullOrWhiteSpace(_summary.SummaryText)
            ? !string.IsNullOrWhiteSpace(_summary.HelperText)
                ? _summary.SummaryText + Environment.NewLine + _summary.HelperText
                : _summary.SummaryText
            : null;

    /// <summary>
    /// Overrides the computed summary and disables the primary button. The next
    /// UpdateSelectionSummary, triggered by a selection or mode change, replaces the message and
    /// recomputes the button state.
    /// </summary>
    public void SetValidationMessage(string message)
    {
        DiskImagePartitionControl.SelectionSummaryText = message;
        DiskImagePartitionControl.SelectionSummaryHelperText = string.Empty;
        DiskImagePartitionControl.SelectionSummaryStatus = DrivePartitionSelectionStatus.Invalid;
        DiskImagePartitionControl.ShowSelectionSummary = true;
        PrimaryButton.IsEnabled = false;
    }

    /// <summary>
    /// Installed as the inner control's UpdateButtonsCallback in Init, so it runs whenever the
    /// inner control reports a selection change.
    /// </summary>
    private void OnSelectionChanged()
    {
        UpdateSelectionSummary();
        SelectionChangedCallback?.Invoke();
    }

    /// <summary>
    /// A command that is set but cannot execute does not block the click; control then falls
    /// through to PrimaryActionCallback.
    /// </summary>
    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (PrimaryCommand != null && PrimaryCommand.CanExecute(null))
        {
            PrimaryCommand.Execute(null);
            return;
        }
        PrimaryActionCallback?.Invoke();
    }

    /// <summary>
    /// Mirrors PrimaryButton_Click: the command wins when it can execute, and otherwise the
    /// callback runs.
    /// </summary>
    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (SecondaryCommand != null && SecondaryCommand.CanExecute(null))
        {
            SecondaryCommand.Execute(null);
            return;
        }
        SecondaryActionCallback?.Invoke();
    }

    private static void OnConfigChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DiskDrivePartitionSelectionControl control)
        {
            control.UpdateSelectionSummary();
        }
    }

    /// <summary>
    /// Pushes the new flag straight into the inner control so the map visibility follows the
    /// property after Init as well.
    /// </summary>
    private static void OnShowPartitionMapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DiskDrivePartitionSelectionControl control)
        {
            control.DiskImagePartitionControl.ShowModernPartitionMap = (bool)e.NewValue;
        }
    }

    private static void OnShowNavigationBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DiskDrivePartitionSelectionControl control)
        {
            control.BottomNavigationBar.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static void OnPrimaryActionTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DiskDrivePartitionSelectionControl control && e.NewValue is string text)
        {
            control.PrimaryButton.Content = text;
        }
    }

    private static void OnSecondaryActionTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DiskDrivePartitionSelectionControl control && e.NewValue is string text)
        {
            control.SecondaryButton.Content = text;
        }
    }
}
