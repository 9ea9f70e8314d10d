using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskImage.Shared.Licensing;
using MelsaRa.License.RegWizardLib.UI.Controls;

namespace MelsaRa.DiskImage.Shared.Controls
{
    // Standard header band for an app tab: the Title/Description block beside
    // a composable actions content plus a count/selection status. Its look
    // comes from the default style template, so every tab picks up changes at
    // once.
    public class AppToolbarControl : Control
    {
        /// <summary>
        /// Makes the control pick up the implicit style keyed by its own type; without a matching
        /// style in the theme it has no template and draws nothing.
        /// </summary>
        static AppToolbarControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(AppToolbarControl),
                new FrameworkPropertyMetadata(typeof(AppToolbarControl)));
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(AppToolbarControl));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(AppToolbarControl));

        public static readonly DependencyProperty ShowDescriptionProperty =
            DependencyProperty.Register(
                nameof(ShowDescription), typeof(bool), typeof(AppToolbarControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty BreadcrumbProperty =
            DependencyProperty.Register(nameof(Breadcrumb), typeof(IEnumerable), typeof(AppToolbarControl));

        public static readonly DependencyProperty BackCommandProperty =
            DependencyProperty.Register(nameof(BackCommand), typeof(ICommand), typeof(AppToolbarControl));

        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(AppToolbarControl));

        public static readonly DependencyProperty SelectedTextProperty =
            DependencyProperty.Register(nameof(SelectedText), typeof(string), typeof(AppToolbarControl));

        public static readonly DependencyProperty ActionsContentProperty =
            DependencyProperty.Register(nameof(ActionsContent), typeof(object), typeof(AppToolbarControl));

        public static readonly DependencyProperty ShowHeaderProperty =
            DependencyProperty.Register(
                nameof(ShowHeader), typeof(bool), typeof(AppToolbarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowStatusProperty =
            DependencyProperty.Register(
                nameof(ShowStatus), typeof(bool), typeof(AppToolbarControl),
                new PropertyMetadata(false));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public bool ShowDescription
        {
            get => (bool)GetValue(ShowDescriptionProperty);
            set => SetValue(ShowDescriptionProperty, value);
        }

        public IEnumerable? Breadcrumb
        {
            get => (IEnumerable?)GetValue(BreadcrumbProperty);
            set => SetValue(BreadcrumbProperty, value);
        }

        public ICommand? BackCommand
        {
            get => (ICommand?)GetValue(BackCommandProperty);
            set => SetValue(BackCommandProperty, value);
        }

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        public string SelectedText
        {
            get => (string)GetValue(SelectedTextProperty);
            set => SetValue(SelectedTextProperty, value);
        }

        // Action controls shown in the band, e.g. a row built with
        // AppToolbarActions.CreateRow.
        public object? ActionsContent
        {
            get => GetValue(ActionsContentProperty);
            set => SetValue(ActionsContentProperty, value);
        }

        // Hides the band entirely for views that carry their own header.
        public bool ShowHeader
        {
            get => (bool)GetValue(ShowHeaderProperty);
            set => SetValue(ShowHeaderProperty, value);
        }

        public bool ShowStatus
        {
            get => (bool)GetValue(ShowStatusProperty);
            set => SetValue(ShowStatusProperty, value);
        }

        // Right-hand corner of the band; TrialBarHost puts a header's trial bar here.
        public static readonly DependencyProperty CornerContentProperty =
            DependencyProperty.Register(nameof(CornerContent), typeof(object), typeof(AppToolbarControl));

        public object? CornerContent
        {
            get => GetValue(CornerContentProperty);
            set => SetValue(CornerContentProperty, value);
        }

        // Raised for every toolbar whose template is applied; TrialBarHost.Attach listens.
        public static event EventHandler? TemplateApplied;

        // Resource key of the logo template shown in the band, whether it is shown, and its click.
        public static string? CompanyLogoTemplateKey { get; set; }
        public static bool IsCompanyLogoEnabled { get; set; }
        public static event EventHandler? CompanyLogoClicked;

        // Trial notice hosted in the toolbar template.
        private TrialBar2Control? _trialBar;

        // Looks up the trial bar in the template and registers this toolbar
        // with the trial host.
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _trialBar = GetTemplateChild("PART_TrialBar") as TrialBar2Control;
            if (GetTemplateChild("PART_CompanyLogo") is Button logo)
            {
                logo.Visibility = IsCompanyLogoEnabled && CompanyLogoTemplateKey != null ? Visibility.Visible : Visibility.Collapsed;
                if (CompanyLogoTemplateKey != null)
                    logo.SetResourceReference(ContentControl.ContentTemplateProperty, CompanyLogoTemplateKey);
                logo.Click += (_, _) => CompanyLogoClicked?.Invoke(this, EventArgs.Empty);
            }
            // Registration happens on every template application, so TrialBarHost receives the
            // same toolbar again whenever the template is re-applied.
            TrialBarHost.Register(this);
            TemplateApplied?.Invoke(this, EventArgs.Empty);
        }

        // Called by TrialBarHost to show or hide the trial bar and feed it the
        // current trial state.
        internal void ApplyTrialState(
            bool showTrialBar, bool isOverdue, int daysLeft, System.Action launchRegWizard)
        {
            // With no trial bar in the template, the call does nothing, including not storing the
            // callback.
            if (_trialBar == null)
                return;

            // The callback is stored even when the bar is being hidden.
            _trialBar.LaunchRegWizardCallback = launchRegWizard;

            if (showTrialBar)
            {
                // Overdue flag and day count change only while the bar is shown; a hidden bar
                // keeps its earlier values.
                _trialBar.IsTrialOverdue = isOverdue;
                _trialBar.SetDaysLeft(daysLeft);
            }

            // Collapsed (not Hidden) keeps the block out of layout.
            _trialBar.Visibility = showTrialBar ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
