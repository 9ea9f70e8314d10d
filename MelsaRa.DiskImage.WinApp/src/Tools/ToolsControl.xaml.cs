/*
 * Hosts the tools list page in a wizard-style shell. Init connects the list control's title,
 * button-refresh and back callbacks to this control and its WizardNavigation, then selects the
 * tools tab. Back actions from the list and from the navigation bar both go through MovePrevious
 * to this control's own MovePreviousCallback, so Init must run before back navigation can reach
 * the owner.
 */
using MelsaRa.DiskImage.Shared.Base;

namespace MelsaRa.DiskImage.WinApp.UI.Tools;

/// <summary>
/// Interaction logic for ToolsControl.xaml
/// </summary>
public partial class ToolsControl : BaseControl
{
	public ToolsControl()
	{
		InitializeComponent();
	}

	public void Init()
	{
		// Wire callbacks
		InitCallbacks();

		// Open to the Tools page itself.
		ToolsListControlTab.IsSelected = true;
		ToolsListControl.SetSelected(false);
	}

	public override void RefreshToolbar()
	{
		// Refresh buttons
		ToolsListControl.SetSelected(false);
	}

	public void RefreshLicense()
	{
		ToolsListControl.Refresh();
	}

	public void SetPageExplanation(string explanation)
	{
		ToolsListControl.Explanation = explanation;
	}

	public void HideBackButton()
	{
		WizardNavigation.Visibility = System.Windows.Visibility.Collapsed;
	}

	private void InitCallbacks()
	{
		InitControl(ToolsListControl);
		ToolsListControl.Init(MovePrevious);
		InitWizardCallbacks();
	}

	private void InitWizardCallbacks()
	{
		WizardNavigation.MovePreviousCallback = MovePrevious;
	}

	private void InitControl(BaseControl baseControl)
	{
		baseControl.SetTitleCallback = SetTitleCallback;
		// The lambda captures the child control, so the navigation bar updates its buttons from
		// that child's state.
		baseControl.UpdateButtonsCallback = () => WizardNavigation.UpdateWizardButtons(baseControl);
		baseControl.MovePreviousCallback = MovePrevious;
	}

	private void MovePrevious()
	{
		MovePreviousCallback?.Invoke();
	}
}
