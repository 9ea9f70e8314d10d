/*
 * Builds a WPF view with two recovery option cards, one for Fortress Mode and one for startup
 * media, from state supplied by the injected IRecoveryStateService. Refresh asks the service to
 * re-read Fortress Mode state, builds one RecoveryOptionViewModel per state and binds the new
 * list, replacing the earlier cards. The control does no recovery work itself. Its button commands
 * only invoke the Action callbacks the host assigns, and each callback is read when its button is
 * clicked, so a host can set it before or after Refresh. Each card's text, details and visible
 * buttons are chosen from the state's Status and IsConfigured values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.DiskImage.WinApp.UI.Recovery.ViewModels;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery
{
    public partial class RecoveryOverviewControl : UserControl
    {
        /// <summary>
        /// Pack URI of the tiles folder in a separate images assembly. Icon appends a file name to
        /// it, so "fortress-mode-56.png" becomes this prefix followed by that name.
        /// </summary>
        private const string IconRoot = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";

        /// <summary>
        /// The only source of recovery state for this control; it is stored as given and used on
        /// every Refresh.
        /// </summary>
        private readonly IRecoveryStateService _service;

        /// <summary>
        /// Assigned by the host. The commands read these properties at click time, so a callback
        /// left null makes its button do nothing.
        /// </summary>
        public Action? ConfigureFortressModeCallback { get; set; }
        public Action? RemoveFortressModeCallback { get; set; }
        public Action? RestartIntoRecoveryCallback { get; set; }
        public Action? CreateStartupMediaCallback { get; set; }

        public RecoveryOverviewControl(IRecoveryStateService service)
        {
            InitializeComponent();
            _service = service;
        }

        #region Public functions

        public void Refresh()
        {
            // This must run before GetFortressModeState so the card shows current data. Startup
            // media state is not refreshed here; it is read as the service currently holds it.
            _service.RefreshFortressModeState();

            // A new view model on each call. The order of Add sets the display order: Fortress
            // Mode first, startup media second.
            var landing = new RecoveryLandingViewModel();
            landing.Options.Add(BuildFortressModeOption(_service.GetFortressModeState()));
            landing.Options.Add(BuildStartupMediaOption(_service.GetStartupMediaState()));

            // Assigning a new collection rebuilds every card, so the view never mixes old and new
            // state.
            OptionsItemsControl.ItemsSource = landing.Options;
        }

        public void SetActionsEnabled(bool enabled)
        {
            // In WPF, IsEnabled on the items control also applies to every button inside the
            // cards, so this switches all card actions at once.
            OptionsItemsControl.IsEnabled = enabled;
        }

        #endregion

        #region FortressMode

        /// <summary>
        /// Detail rows are added only when Fortress Mode is configured. Otherwise the list stays
        /// empty and HasDetails is false. The card's buttons and hint depend on IsConfigured and
        /// Status.
        /// </summary>
        private RecoveryOptionViewModel BuildFortressModeOption(FortressModeState state)
        {
            var details = new List<RecoveryDetailViewModel>();
            if (state.IsConfigured)
            {
                // Only a null version falls back to "unknown"; an empty version string is shown as
                // it is.
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.FortressModeOverview_Version_Label,
                    state.Version ?? DiskImage.Resources.Properties.Resources.Recovery_Value_Unknown));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.FortressModeOverview_WindowsReStatus_Label,
                    state.WindowsReEnabled ? DiskImage.Resources.Properties.Resources.FortressModeOverview_WindowsRe_Enabled : DiskImage.Resources.Properties.Resources.FortressModeOverview_WindowsRe_Disabled));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.FortressModeOverview_InstallLocation_Label,
                    string.IsNullOrEmpty(state.InstallPath) ? DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable : state.InstallPath));
                // The UTC timestamp is converted to local time and formatted with "g", which gives
                // the current culture's short date and short time. A missing value shows "not
                // available".
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.FortressModeOverview_LastUpdated_Label,
                    state.LastUpdatedUtc.HasValue ? state.LastUpdatedUtc.Value.ToLocalTime().ToString("g") : DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable));
            }

            var option = new RecoveryOptionViewModel();
            option.IconSource = Icon("fortress-mode-56.png");
            option.Title = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Title;
            option.HelpID = 220;
            option.Status = state.Status;
            option.StatusText = FortressModeStatusText(state);

            // Ready and Outdated get their own descriptions. Outdated is split further by
            // UpdateReason into VersionUnknown, LicenseChanged or a general outdated text. Every
            // other status, including NotInstalled, gets the general feature description.
            switch (state.Status)
            {
                case RecoveryStatus.Ready:
                    option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Ready;
                    break;
                case RecoveryStatus.Outdated:
                    if (state.UpdateReason == FortressModeUpdateReason.VersionUnknown)
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_VersionUnknown;
                    else if (state.UpdateReason == FortressModeUpdateReason.LicenseChanged)
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_LicenseChanged;
                    else
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Outdated;
                    break;
                default:
                    option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Description;
                    break;
            }

            option.WhenNeeded = DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_WhenNeeded;
            option.Details = details;

            // Both button texts lead to the same ConfigureFortressModeCallback: a configured
            // install offers to build again, an unconfigured one offers to configure.
            option.PrimaryButtonText = state.IsConfigured
                ? DiskImage.Resources.Properties.Resources.RecoveryOverview_BuildAgain_Button
                : DiskImage.Resources.Properties.Resources.FortressModeOverview_Configure_Button;
            option.PrimaryCommand = new RelayCommand(_ => ConfigureFortressModeCallback?.Invoke(), null);

            // When not configured, the text is empty and the command is null, so HasSecondary is
            // false.
            option.SecondaryButtonText = state.IsConfigured ? DiskImage.Resources.Properties.Resources.FortressModeOverview_Deactivate_Button : string.Empty;
            option.SecondaryCommand = state.IsConfigured
                ? new RelayCommand(_ => RemoveFortressModeCallback?.Invoke(), null)
                : null;

            // The restart action depends only on Status being Ready, not on IsConfigured.
            bool ready = state.Status == RecoveryStatus.Ready;
            option.TertiaryButtonText = ready ? DiskImage.Resources.Properties.Resources.RestartIntoRecovery_Button : string.Empty;
            option.TertiaryCommand = ready
                ? new RelayCommand(_ => RestartIntoRecoveryCallback?.Invoke(), null)
                : null;

            // A configured install gets an empty hint, so HasHint is false. Otherwise the hint
            // text depends on whether Windows RE is enabled.
            if (state.IsConfigured)
                option.Hint = string.Empty;
            else
                option.Hint = state.WindowsReEnabled
                    ? DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Hint_ReEnabled
                    : DiskImage.Resources.Properties.Resources.RecoveryOverview_FortressMode_Hint_ReDisabled;

            return option;
        }

        /// <summary>
        /// Maps the three known statuses to labels; any other RecoveryStatus value shows "unknown".
        /// </summary>
        private static string FortressModeStatusText(FortressModeState state)
        {
            switch (state.Status)
            {
                case RecoveryStatus.Ready:
                    return DiskImage.Resources.Properties.Resources.FortressModeOverview_Status_Installed;
                case RecoveryStatus.Outdated:
                    return DiskImage.Resources.Properties.Resources.FortressModeOverview_Status_UpdateRecommended;
                case RecoveryStatus.NotInstalled:
                    return DiskImage.Resources.Properties.Resources.FortressModeOverview_Status_NotInstalled;
                default:
                    return DiskImage.Resources.Properties.Resources.Recovery_Value_Unknown;
            }
        }

        #endregion

        #region Startup media

        /// <summary>
        /// Builds five detail rows when startup media is configured. Unlike the Fortress Mode card,
        /// it sets no secondary or tertiary command, so both stay at their defaults and
        /// HasSecondary and HasTertiary are false.
        /// </summary>
        private RecoveryOptionViewModel BuildStartupMediaOption(StartupMediaState state)
        {
            var details = new List<RecoveryDetailViewModel>();
            if (state.IsConfigured)
            {
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.StartupMediaOverview_LastCreated_Label,
                    state.LastUpdatedUtc.HasValue ? state.LastUpdatedUtc.Value.ToLocalTime().ToString("g") : DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.StartupMediaOverview_Version_Label,
                    string.IsNullOrEmpty(state.Version) ? DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable : state.Version));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.StartupMediaOverview_MediaType_Label,
                    MediaTypeText(state.MediaType)));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.StartupMediaOverview_TargetDevice_Label,
                    string.IsNullOrEmpty(state.TargetDevice) ? DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable : state.TargetDevice));
                details.Add(new RecoveryDetailViewModel(DiskImage.Resources.Properties.Resources.StartupMediaOverview_Architecture_Label,
                    string.IsNullOrEmpty(state.Architecture) ? DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable : state.Architecture));
            }

            var option = new RecoveryOptionViewModel();
            option.IconSource = Icon("boot-medium-56.png");
            option.Title = DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Title;
            option.HelpID = 228;
            option.Status = state.Status;
            option.StatusText = StartupMediaStatusText(state);

            // A missing medium overrides every status-based description. TargetDevice is formatted
            // into the message, and a null device becomes empty text there.
            if (state.MediumMissing)
            {
                option.Description = string.Format(DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_MediumMissing, state.TargetDevice);
            }
            else
            {
                switch (state.Status)
                {
                    case RecoveryStatus.Ready:
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Ready;
                        break;
                    case RecoveryStatus.Outdated:
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Outdated;
                        break;
                    default:
                        option.Description = DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Description;
                        break;
                }
            }

            option.WhenNeeded = DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_WhenNeeded;
            option.Details = details;

            option.PrimaryButtonText = state.IsConfigured
                ? DiskImage.Resources.Properties.Resources.RecoveryOverview_BuildAgain_Button
                : DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Button;
            // The same callback serves both "create" and "build again".
            option.PrimaryCommand = new RelayCommand(_ => CreateStartupMediaCallback?.Invoke(), null);

            option.Hint = state.IsConfigured ? string.Empty : DiskImage.Resources.Properties.Resources.RecoveryOverview_StartupMedia_Hint_Requirements;

            return option;
        }

        private static string StartupMediaStatusText(StartupMediaState state)
        {
            switch (state.Status)
            {
                case RecoveryStatus.Ready:
                    return DiskImage.Resources.Properties.Resources.StartupMediaOverview_Status_Created;
                case RecoveryStatus.Outdated:
                    return DiskImage.Resources.Properties.Resources.StartupMediaOverview_Status_RecreateRecommended;
                case RecoveryStatus.NotInstalled:
                    return DiskImage.Resources.Properties.Resources.StartupMediaOverview_Status_NotCreated;
                default:
                    return DiskImage.Resources.Properties.Resources.Recovery_Value_Unknown;
            }
        }

        /// <summary>
        /// "USB" and "ISO" are literal, unlocalized texts. Any other media type value shows "not
        /// available".
        /// </summary>
        private static string MediaTypeText(StartupMediaType mediaType)
        {
            switch (mediaType)
            {
                case StartupMediaType.Usb:
                    return "USB";
                case StartupMediaType.Iso:
                    return "ISO";
                default:
                    return DiskImage.Resources.Properties.Resources.Recovery_Value_NotAvailable;
            }
        }

        #endregion

        #region Private helper

        /// <summary>
        /// Creates a new BitmapImage from the absolute pack URI on each call; nothing is cached.
        /// </summary>
        private static BitmapImage Icon(string fileName)
        {
            return new BitmapImage(new Uri(IconRoot + fileName));
        }

        #endregion
    }
}
