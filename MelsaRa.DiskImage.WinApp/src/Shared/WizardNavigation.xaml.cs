/*
 * Shows a wizard's Previous, Next, Finish, Cancel and Close buttons and passes clicks to callbacks
 * supplied by the caller, without navigating itself. UpdateWizardButtons must be called with the
 * selected step whenever the step changes. It stores that step, derives each button's visibility,
 * enablement and tooltips from the step's query methods, and sets this instance as the static
 * ActiveInstance. While the step shows Cancel or Close, Previous, Next and Finish are all
 * collapsed.
 */
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.WinApp.UI.Main.Controls;
using WPFResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using SharedResources = MelsaRa.Shared.Lib.UI.Properties.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    /// <summary>
    /// Interaction logic for WizardNavigation.xaml
    /// </summary>
    public partial class WizardNavigation : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance. UpdateWizardButtons sets it to the instance
        /// that last received a selected step.
        /// </summary>
        public static WizardNavigation ActiveInstance { get; set; }

        /// <summary>
        /// Null until a selected step arrives, and while it is null CanMovePrevious returns false.
        /// </summary>
        private BaseControl _currentStep;

        /// <summary>
        /// Asks the stored step each time instead of reading the button's state, so the result
        /// follows the step's current answers even if UpdateWizardButtons has not run since they
        /// changed.
        /// </summary>
        public bool CanMovePrevious
        {
            get
            {
                var step = _currentStep;
                // Respect step-level Previous visibility contract.
                return step != null
                       && step.IsSelected
                       && step.IsPreviousVisible()
                       && step.IsPreviousEnabled()
                       && !step.IsCancelVisible()
                       && !step.IsCloseVisible();
            }
        }

        /// <summary>
        /// Programmatically set the Previous control visibility.
        /// </summary>
        public void SetPreviousButtonVisibility(bool visible)
        {
            if (PreviousButton != null)
            {
                PreviousButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void InvokePreviousClick()
        {
            // Raising Click on the button runs Previous_Click only when the button is enabled and
            // Visible. If it is disabled, Hidden or Collapsed, the method calls
            // MovePreviousCallback directly and ignores the button's state.
            if (PreviousButton?.IsEnabled == true && PreviousButton.Visibility == Visibility.Visible)
            {
                PreviousButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                return;
            }

            MovePreviousCallback?.Invoke();

        }

        public string FinishText
        {
            get { return (string)base.GetValue(FinishTextProperty); }
            set { base.SetValue(FinishTextProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so its default is null. SetFinishText writes both this
        /// property and FinishButton.Content.
        /// </summary>
        public static readonly DependencyProperty FinishTextProperty = DependencyProperty.Register("FinishText", typeof(string), typeof(WizardNavigation));

        public bool IsDummy
        {
            get { return (bool)base.GetValue(IsDummyProperty); }
            set { base.SetValue(IsDummyProperty, value); }
        }

        /// <summary>
        /// Read only in UpdateNavigation, which runs on Loaded, so setting IsDummy after the
        /// control loads does not hide anything.
        /// </summary>
        public static readonly DependencyProperty IsDummyProperty = DependencyProperty.Register("IsDummy", typeof(bool), typeof(WizardNavigation), new PropertyMetadata(false));


        /// <summary>
        /// Called by both the Next and the Finish click handlers. Every callback here may be null,
        /// and null callbacks are skipped.
        /// </summary>
        public Action MoveNextCallback { get; set; }

        public Action MovePreviousCallback { get; set; }

        public Action CancelCallback { get; set; }

        public Action CloseCallback { get; set; }

        public WizardNavigation()
        {
            this.InitializeComponent();

            // Bindings in the markup resolve against this control's own properties. This also
            // replaces any DataContext inherited from the parent for the control and its children.
            this.DataContext = this;
        }

        private void UpdateNavigation()
        {
            // Hidden, unlike Collapsed, keeps the space these elements take up in the layout.
            if (IsDummy)
            {                
                (NextButton).Visibility = Visibility.Hidden;
                (WizardNavigationGrid).Visibility = Visibility.Hidden;
            }

        }

        public void EnableCancelButton(bool enable)
        {
           (CancelButton).IsEnabled = enable;
        }

        public void UpdateWizardButtons(BaseControl baseControl)
        {
            // Updates from a step that is not selected are ignored, so an inactive step cannot
            // change the buttons, _currentStep or ActiveInstance.
            if (!baseControl.IsSelected)
            {
                return;
            }
            ActiveInstance = this;
            _currentStep = baseControl;
            // Previous is shown only if the step allows it and neither Cancel nor Close is
            // visible.
            SetPreviousButtonVisibility(baseControl.IsPreviousVisible() && !baseControl.IsCancelVisible() && !baseControl.IsCloseVisible());

            if (PreviousButton != null)
            {
                // If IsPreviousCancel is true, the button is only relabelled Cancel. A click still
                // goes to MovePreviousCallback, not CancelCallback.
                PreviousButton.Content = baseControl.IsPreviousCancel() ? SharedResources.Button_Cancel : WPFResources.Wizard_Previous;
                (PreviousButton).ToolTip = PreviousButton.Content;
            }
            (NextButton).Visibility = (baseControl.IsNextVisible() && !baseControl.IsFinishVisible() && !baseControl.IsCancelVisible() && !baseControl.IsCloseVisible()) ? Visibility.Visible : Visibility.Collapsed;
            (FinishButton).Visibility = (baseControl.IsFinishVisible() && !baseControl.IsCancelVisible() && !baseControl.IsCloseVisible()) ? Visibility.Visible : Visibility.Collapsed;
            (CancelButton).Visibility = baseControl.IsCancelVisible() ? Visibility.Visible : Visibility.Collapsed;
            (CloseButton).Visibility = baseControl.IsCloseVisible() ? Visibility.Visible : Visibility.Collapsed;
            (WizardActionsHost).Content = baseControl.GetWizardActions();
            // Finish takes its enabled state from IsNextEnabled as well, so Next and Finish always
            // share one enabled state. Next shows the disabled reason as a tooltip only while it
            // is disabled.
            if (PreviousButton != null)
            {
                (PreviousButton).IsEnabled = baseControl.IsPreviousEnabled();
            }
            (NextButton).IsEnabled = baseControl.IsNextEnabled();
            (FinishButton).IsEnabled = baseControl.IsNextEnabled();

            (NextButton).ToolTip = (NextButton).IsEnabled ? null : baseControl.NextDisabledReason();
            // Re-attach the Previous click handler.
            if (PreviousButton != null)
            {
                // This runs on every update, so clearing Click handlers before adding
                // Previous_Click stops the callback from firing once per past update.
                PreviousButton.RemoveRoutedEventHandlers(Button.ClickEvent);
                PreviousButton.Click += Previous_Click;
            }

        }

        public void SetFinishText(string finishText)
        {
            FinishText = finishText;
            FinishButton.Content = finishText;
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            MovePreviousCallback?.Invoke();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            MoveNextCallback?.Invoke();
        }

        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            // Finish has no callback of its own and invokes MoveNextCallback, just as Next does.
            MoveNextCallback?.Invoke();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelCallback?.Invoke();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseCallback?.Invoke();
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateNavigation();
        }
    }
}
