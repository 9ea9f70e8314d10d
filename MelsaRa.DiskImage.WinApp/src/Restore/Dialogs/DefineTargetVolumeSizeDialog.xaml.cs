/*
 * Lets the user type a target volume size as a number plus a unit chosen in a combo box, and
 * checks it against a minimum and a maximum in bytes. The constructor repairs the bounds.
 * InitializeDialog then shows them, prefills the largest whole number of gigabytes or megabytes
 * that fits, and runs the first check. Every text or unit change goes through UpdateButtons, which
 * calls TryParseTargetSize to enable OK and to show or hide the error message. OK parses again and
 * stores the byte count in TargetSizeInBytes before closing; Cancel leaves it null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    public partial class DefineTargetVolumeSizeDialog : Window
    {
        private ulong MinimumSizeInBytes
        {
            get;
            set;
        }
        private ulong MaximumSizeInBytes
        {
            get;
            set;
        }
        /// <summary>
        /// Null until OK is clicked with valid input; the caller reads it after the dialog closes,
        /// together with DialogResult.
        /// </summary>
        public ulong? TargetSizeInBytes
        {
            get;
            private set;
        }

        public DefineTargetVolumeSizeDialog(ulong minimumSizeInBytes, ulong maximumSizeInBytes)
        {
            // A zero maximum becomes 1 GB, and a minimum not below the maximum drops to 0, so the
            // range always has room; for example, min 2 GB with max 1 GB ends as 0 to 1 GB.
            if (maximumSizeInBytes == 0)
            {
                Internals.Log?.Warning("DefineTargetVolumeSizeDialog: max is 0, setting to 1 GB fallback");
                maximumSizeInBytes = 1024UL * 1024 * 1024; // 1 GB fallback
            }

            if (minimumSizeInBytes >= maximumSizeInBytes)
            {
                Internals.Log?.Warning($"DefineTargetVolumeSizeDialog: min ({minimumSizeInBytes}) >= max ({maximumSizeInBytes}), clamping minimum to 0");
                minimumSizeInBytes = 0UL;
            }

            MinimumSizeInBytes = minimumSizeInBytes;
            MaximumSizeInBytes = maximumSizeInBytes;
            // InitializeDialog writes to controls created by InitializeComponent, so it has to run
            // after it.
            InitializeComponent();
            this.CenterWindow();
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            MinimumSizeText.Text = Converter.ConvertBytes(MinimumSizeInBytes);
            MaximumSizeText.Text = Converter.ConvertBytes(MaximumSizeInBytes);
            SetDefaultTargetSize();
            UpdateButtons();
        }

        private void SetDefaultTargetSize()
        {
            const ulong Gb = 1024UL * 1024 * 1024;
            const ulong Mb = 1024UL * 1024;

            // Integer division floors, so the default never exceeds the maximum: 500.7 GB gives
            // 500 with the unit at index 1, while 700 MB gives 0 whole GB and falls back to 700
            // with index 0; under 1 MB the text is 0.
            ulong maximumWholeGb = MaximumSizeInBytes / Gb;

            if (maximumWholeGb > 0)
            {
                TargetSizeTextBox.Text = maximumWholeGb.ToString();
                SizeUnitComboBox.SelectedIndex = 1;
            }
            else
            {
                ulong maximumWholeMb = MaximumSizeInBytes / Mb;
                TargetSizeTextBox.Text = maximumWholeMb.ToString();
                SizeUnitComboBox.SelectedIndex = 0;
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Parses again instead of relying on the OK button's enabled state; on failure the
            // dialog stays open.
            if (ValidateAndSetTargetSize())
            {
                DialogResult = true;
                Internals.Log?.Info($"DefineTargetVolumeSizeDialog: User selected size: {TargetSizeInBytes} bytes");
                Close();
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            TargetSizeInBytes = null;
            Internals.Log?.Info("DefineTargetVolumeSizeDialog: User cancelled");
            Close();
        }

        private void TargetSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void SizeUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Only the error message is used here; the parsed size is discarded.
            bool canApply = TryParseTargetSize(out _, out string errorMessage);
            ButtonOK.IsEnabled = canApply;

            if (!string.IsNullOrEmpty(errorMessage))
            {
                ValidationMessage.Text = errorMessage;
                ValidationMessage.Visibility = Visibility.Visible;
            }
            else
            {
                ValidationMessage.Visibility = Visibility.Collapsed;
            }
        }
        private bool ValidateAndSetTargetSize()
        {
            bool valid = TryParseTargetSize(out ulong sizeInBytes, out string validationError);

            if (valid)
            {
                TargetSizeInBytes = sizeInBytes;
                return true;
            }

            Internals.Log?.Warning("DefineTargetVolumeSizeDialog: Validation failed: " + validationError);
            return false;
        }

        private bool TryParseTargetSize(out ulong targetSizeInBytes, out string errorMessage)
        {
            targetSizeInBytes = 0;
            errorMessage = null;

            // Checks run in order and the first failure sets the message: the number, the unit
            // selection, the unit Tag as a byte count, overflow, and then the two bounds.
            if (!ulong.TryParse(TargetSizeTextBox.Text, out ulong targetSizeNumber))
            {
                errorMessage = MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_InvalidNumber;
                return false;
            }

            if (SizeUnitComboBox.SelectedItem is not ComboBoxItem selectedComboBoxItem)
            {
                errorMessage = MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_SelectUnit;
                return false;
            }

            if (!ulong.TryParse(selectedComboBoxItem.Tag.ToString(), out ulong unitInBytes))
            {
                errorMessage = MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_InvalidUnit;
                return false;
            }

            // Comparing against ulong.MaxValue divided by the unit rejects products that would
            // wrap around, before multiplying; with a unit of 1024, any number above
            // ulong.MaxValue / 1024 fails here.
            if (targetSizeNumber > ulong.MaxValue / unitInBytes)
            {
                errorMessage = MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_ValueTooLarge;
                return false;
            }

            targetSizeInBytes = targetSizeNumber * unitInBytes;

            // The bounds are inclusive: a size equal to the minimum or the maximum is accepted.
            if (targetSizeInBytes < MinimumSizeInBytes)
            {
                errorMessage = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_BelowMinimum, Converter.ConvertBytes(MinimumSizeInBytes));
                return false;
            }

            if (targetSizeInBytes > MaximumSizeInBytes)
            {
                errorMessage = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.DefineTargetVolumeSizeDialog_Error_AboveMaximum, Converter.ConvertBytes(MaximumSizeInBytes));
                return false;
            }

            return true;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the prefilled value lets the user overwrite it by typing.
            TargetSizeTextBox.Focus();
            TargetSizeTextBox.SelectAll();
        }
    }
}
