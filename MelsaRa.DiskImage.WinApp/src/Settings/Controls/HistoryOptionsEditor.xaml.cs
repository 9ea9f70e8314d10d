using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Settings;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Settings.Controls
{
    /// <summary>
    /// Shows the history options of a <see cref="BackupSettings"/> object. The options are computed from a snapshot of the
    /// settings on a background task, so the control stays responsive. An option can be chosen directly; the Custom option
    /// opens its own dialog.
    /// </summary>
    public partial class HistoryOptionsEditor : UserControl
    {
        /// <summary>
        /// Inputs without a destination, used to build the options.
        /// </summary>
        private static readonly HistoryInputs NoDestination = new(0, 0, null, null);

        /// <summary>
        /// The settings object edited in place; choices and the custom dialog write straight into
        /// it.
        /// </summary>
        private BackupSettings? _settings;
        /// <summary>
        /// Increased by every refresh; a result is shown only if no newer refresh started
        /// meanwhile.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True while options are being rendered, so selection events raised by building the rows
        /// are not taken as user choices.
        /// </summary>
        private bool _rendering;

        public HistoryOptionsEditor()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Loads the object to be edited and shows the options for it. <br/>
        /// Can be called again for another <see cref="BackupSettings"/> object.
        /// </summary>
        /// <param name="settings"></param>
        public void Load(BackupSettings settings)
        {
            _settings = settings;
            // Fire and forget; failures are logged inside RefreshAsync, so nothing is awaited
            // here.
            _ = RefreshAsync();
        }


        /// <summary>
        /// Recompute the options on a background task, show the result when it is still the latest request.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_settings == null)
            {
                // Before Load there is nothing to compute, and no generation is used up.
                return;
            }

            // Taken before the await, so a later request always holds a higher number than this
            // one.
            int generation = ++_generation;

            // The estimating hint appears only on the first load; later refreshes keep showing the
            // previous options until the new ones arrive.
            HistoryEstimatingText.Visibility = HistoryOptionsPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // A snapshot, so the background task never reads the control's copy while it is being changed.
            var settings = _settings.Clone();

            HistoryOptions options;
            try
            {
                // Only the snapshot and the fixed empty-destination inputs reach the background
                // task; no UI element is touched there.
                options = await Task.Run(() => HistoryOptions.Build(settings, NoDestination, DateTime.Today));
            }
            catch (Exception ex)
            {
                Log?.Error("HistoryOptionsEditor: building the history options failed", ex);
                // On failure the old options, if any, stay on screen and only the hint is hidden.
                HistoryEstimatingText.Visibility = Visibility.Collapsed;
                return;
            }

            // Too late, a newer request has started in the meantime.
            if (generation != _generation)
            {
                return;
            }

            _rendering = true;
            try
            {
                HistoryEstimatingText.Visibility = Visibility.Collapsed;
                // Rendering may raise selection events for the preselected row; _rendering makes
                // OnChosen ignore them.
                HistoryOptionsView.Render(HistoryOptionsPanel, options, "SettingsHistoryChoice", OnChosen, styles: HistoryRowStyles.Settings);
                HistoryMethodText.Text = options.MethodText;
                HistoryCustomButton.Content = options.Selected == HistoryChoice.Custom ? MelsaRa.DiskImage.Resources.Properties.Resources.History_Custom_Edit : MelsaRa.DiskImage.Resources.Properties.Resources.History_Custom_Link;
            }
            finally
            {
                // Reset in finally so a render exception cannot leave user choices blocked for
                // good.
                _rendering = false;
            }
        }


        /// <summary>
        /// One of the options was chosen: copy its numbers to the settings.
        /// </summary>
        private void OnChosen(HistoryChoice choice)
        {
            // Custom is handled by its own button and dialog, so choosing its row applies nothing.
            if (_rendering || _settings == null || choice == HistoryChoice.Custom)
            {
                return;
            }

            HistoryChoices.Apply(choice, _settings);
            // Recomputed after applying, because the chosen numbers change the options and the
            // method text.
            _ = RefreshAsync();
        }


        private void HistoryCustom_Click(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }

            var custom = new CustomHistoryDialog(_settings, NoDestination)
            {
                Owner = Window.GetWindow(this),
            };

            // ShowDialog returns null or false on cancel; the settings change only when the dialog
            // confirms.
            if (custom.ShowDialog() == true)
            {
                custom.Result.ApplyTo(_settings);
                _ = RefreshAsync();
            }
        }
    }
}
