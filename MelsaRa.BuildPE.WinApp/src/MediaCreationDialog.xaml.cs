/*
 * Lets the user choose where a build is written: an ISO or WIM file, a detected USB disk that will
 * be erased, or a partition prepared in advance. InitMediaCombo fills the Target combo box and
 * tags each item with a string, a TargetDisk or a PreparedPartition. It runs when the window
 * handle is created, on USB arrival and removal messages caught by a window hook, and when the
 * show-all-drives box is clicked. Apply_Click branches on the selected tag, stores the choice in
 * the public static fields, sets Continue and closes. Window_Closing uses Continue to tell a
 * confirmed choice from a cancel, asks before cancelling, and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Microsoft.Win32;

using MelsaRa.BuildPE.Core;
using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.BuildPE.MediaWriter.Safety;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using Lang = MelsaRa.BuildPE.WinApp.Properties.Resources;

namespace MelsaRa.BuildPE.WinApp
{
    /// <summary>
    /// Interaction logic for MediaCreationDialog.xaml
    /// </summary>
    public partial class MediaCreationDialog : Window
    {
        /// <summary>
        /// The result fields are static and keep their values between dialog instances, so they are
        /// reset here; otherwise a value left from an earlier run would look like a new choice.
        /// </summary>
        public MediaCreationDialog()
        {
            this.InitializeComponent();
            WindowEx.CenterWindow(this);
            Canceled = false;
            StartMedia = string.Empty;
            StartMediaPath = string.Empty;
            StartMediaDisk = null;
            StartMediaConfirmCode = string.Empty;
        }

        /// <summary>
        /// Captured when the hook is installed and passed to the USB notification registration.
        /// </summary>
        private IntPtr windowHandle;
        /// <summary>
        /// Apply_Click sets this to "ISO", "WIM", "PREPARED" or "USB"; StartMediaPath holds the
        /// chosen file path or the prepared partition root.
        /// </summary>
        public static string StartMedia = string.Empty;
        public static string StartMediaPath = string.Empty;

        /// <summary>
        /// Set when a physically detected USB disk was selected and confirmed.
        /// </summary>
        public static TargetDisk? StartMediaDisk;
        /// <summary>
        /// Copied from the chosen disk's ConfirmationCode only after the user has agreed to erase
        /// it.
        /// </summary>
        public static string StartMediaConfirmCode = string.Empty;

        /// <summary>
        /// Partition prepared from outside instead of creating a media.
        /// </summary>
        private sealed record PreparedPartition(char Letter, string VolumeLabel, long TotalSize, bool IsRemovable)
        {
            /// <summary>
            /// For letter 'E' this gives "E:\".
            /// </summary>
            public string RootPath => Letter + ":\\";

            /// <summary>
            /// With label "PE" and an 8 GiB size this yields the drive-type text, then "E: (PE, 8
            /// GB)"; a blank label leaves only the capacity inside the parentheses.
            /// </summary>
            public string DisplayName =>
                $"{(IsRemovable ? Lang.RemovableDrive : Lang.FixedDrive)} {Letter}: "
              + $"({(string.IsNullOrWhiteSpace(VolumeLabel) ? FormatCapacity(TotalSize) : VolumeLabel.Trim() + ", " + FormatCapacity(TotalSize))})";

            /// <summary>
            /// Sizes below 1 GiB are shown in whole MB and larger ones in GB with one optional
            /// decimal: 536870912 gives "512 MB", 1610612736 gives "1.5 GB". Zero or negative gives
            /// "?".
            /// </summary>
            private static string FormatCapacity(long bytes)
            {
                if (bytes <= 0)
                {
                    return "?";
                }
                return bytes < 1024.0 * 1024 * 1024
                    ? string.Format(CultureInfo.CurrentCulture, "{0:0} MB", bytes / (1024.0 * 1024))
                    : string.Format(CultureInfo.CurrentCulture, "{0:0.#} GB", bytes / (1024.0 * 1024 * 1024));
            }
        }

        /// <summary>
        /// Set only when the user confirms cancellation in Window_Closing.
        /// </summary>
        public static bool Canceled = false;

        /// <summary>
        /// True once Apply_Click accepts a target, so Window_Closing treats the close as a result
        /// and not a cancel.
        /// </summary>
        private bool Continue;

        /// <summary>
        /// Appends an item and, if its text equals the text selected before a refill, reports it
        /// through selectedItem; a later match overwrites an earlier one.
        /// </summary>
        private ComboBoxItem AddItem(string content, object? tag, string? selectedContent, ref ComboBoxItem? selectedItem)
        {
            ComboBoxItem item = new ComboBoxItem
            {
                Content = content,
                Tag = tag
            };

            Target.Items.Add(item);

            if (selectedContent is not null && selectedContent == content)
            {
                selectedItem = item;
            }

            return item;
        }

        private void InitMediaCombo()
        {
            // The selected text is saved before the list is cleared, so a refill after a USB event
            // or filter change reselects the same entry if it comes back.
            string? selectedContent = null;

            if (Target.SelectedItem is not null)
            {
                // Every item is created by AddItem with string content, so this cast holds.
                selectedContent = (string)((ComboBoxItem)Target.SelectedItem).Content;
            }

            Target.Items.Clear();

            ComboBoxItem? selectedItem = null;

            bool bSimpleList = false;

            // If a localized label cannot be loaded, the fallback below adds English labels
            // instead.
            try
            {
                AddItem(Lang.IsoImage, "ISO", selectedContent, ref selectedItem);
                AddItem(Lang.WimImage, "WIM", selectedContent, ref selectedItem);
            }
            catch (ArgumentException ae)
            {
                LogClass.LogException(ae);

                bSimpleList = true;
            }
            catch (System.Resources.MissingManifestResourceException me)
            {
                LogClass.LogException(me);

                bSimpleList = true;
            }

            // The fallback runs only when nothing was added; if the ISO entry succeeded and the
            // WIM label failed, the list keeps just the ISO entry.
            if ((bSimpleList == true) && (Target.Items.Count == 0))
            {
                try
                {
                    AddItem("ISO image", "ISO", selectedContent, ref selectedItem);
                    AddItem("WIM image", "WIM", selectedContent, ref selectedItem);
                }
                catch (Exception e)
                {
                    LogClass.LogException(e);
                }
            }

            IReadOnlyList<TargetDisk> drives;

            try
            {
                // A failed disk query leaves an empty list, so the file targets are still offered.
                drives = MediaDispatch.Facade.ListRemovableDrives(ShowAllDrives.IsChecked == true);
            }
            catch (Exception e)
            {
                LogClass.LogException(e);

                drives = Array.Empty<TargetDisk>();
            }

            foreach (TargetDisk drive in drives)
            {
                // A disk holding the prepared partition's letter is skipped here, so that volume
                // is not also offered as a disk to erase; it is listed separately below.
                char? excludedLetter = Constants.PreparedPartitionLetter;

                if (excludedLetter.HasValue
                    && drive.DriveLetters.Any(letter =>
                        char.ToUpperInvariant(letter) == excludedLetter.Value))
                {
                    continue;
                }

                AddItem(Lang.RemovableDrive + " " + drive.Describe(), drive, selectedContent, ref selectedItem);
            }

            char? preparedLetter = Constants.PreparedPartitionLetter;

            if (preparedLetter.HasValue)
            {
                char letter = preparedLetter.Value;

                try
                {
                    // If the volume is not ready, for example when no media is present, or if
                    // DriveInfo throws, the partition is simply not offered.
                    DriveInfo info = new DriveInfo(letter + ":\\");

                    if (info.IsReady)
                    {
                        PreparedPartition tag = new PreparedPartition(
                            letter,
                            info.VolumeLabel,
                            info.TotalSize,
                            info.DriveType == DriveType.Removable);

                        ComboBoxItem item = AddItem(tag.DisplayName, tag, selectedContent, ref selectedItem);

                        // On the first fill, when nothing was selected before, the prepared
                        // partition becomes the default instead of the ISO entry.
                        if (selectedContent is null)
                        {
                            selectedItem = item;
                        }
                    }
                    else
                    {
                        LogClass.WriteToLog("Prepared partition " + letter + ": is not ready - not offered");
                    }
                }
                catch (Exception e)
                {
                    LogClass.LogException(e);
                }
            }

            // Order of choice: the restored or prepared item, then the first item; an empty list
            // only logs a warning.
            if (selectedItem is not null)
            {
                Target.SelectedItem = selectedItem;
            }
            else if (Target.Items.Count > 0)
            {
                Target.SelectedIndex = 0;
            }
            else
            {
                LogClass.WriteToLog("Warning: No media targets available in MediaCreationDialog");
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Make the initial fill depend on the USB state, but don't start with an empty list.
            InitMediaCombo();

            // The hook needs a real window handle, which first exists at this point, after the
            // list has been filled.
            HwndSource? hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

            if (hwndSource is not null)
            {
                windowHandle = hwndSource.Handle;

                hwndSource.AddHook(HwndHandler);

                UsbNotification.RegisterUsbDeviceNotification(windowHandle);
            }
        }

        /// <summary>
        /// Only device arrival and removal-complete rebuild the list; handled stays false and zero
        /// is returned, so the message still gets its default processing.
        /// </summary>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == UsbNotification.WmDevicechange)
            {
                int eventType = (int)wParam;

                switch (eventType)
                {
                    case UsbNotification.DbtDeviceArrival:

                        Usb_DeviceAdded();

                        break;

                    case UsbNotification.DbtDeviceRemovecomplete:

                        Usb_DeviceRemoved();

                        break;
                }
            }

            handled = false;
            return IntPtr.Zero;
        }

        private void Usb_DeviceAdded()
        {
            InitMediaCombo();
        }

        private void Usb_DeviceRemoved()
        {
            InitMediaCombo();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (Target.Items.Count == 0)
            {
                MessageBoxEx.Show(
                    Lang.Error_NoMediaTargetsAvailable,
                    Lang.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // With no selection or no tag the button does nothing.
            if (Target.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            if (item.Tag is null)
            {
                return;
            }

            // String tags are file targets; if the save dialog is cancelled, nothing is stored and
            // the window stays open.
            if ((item.Tag is string) == true)
            {
                SaveFileDialog? fileDialog = null;

                if ((item.Tag as string == "ISO") || (item.Tag as string == "WIM"))
                {
                    fileDialog = new SaveFileDialog
                    {
                        AddExtension = true,
                        OverwritePrompt = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    };
                }

                if (fileDialog is not null)
                {
                    switch (item.Tag as string)
                    {
                        case "WIM":

                            fileDialog.DefaultExt = "wim";
                            fileDialog.Filter = "Windows-Image (*.wim)|*.wim";
                            fileDialog.Title = Lang.SaveWimTitle;

                            break;

                        case "ISO":

                            fileDialog.DefaultExt = "iso";
                            fileDialog.Filter = "ISO-Image (*.iso)|*.iso";
                            fileDialog.Title = Lang.SaveIsoTitle;

                            break;
                    }
                }

                if ((fileDialog is not null)
                    && (fileDialog.ShowDialog() == true))
                {
                    StartMedia = (string)item.Tag;
                    StartMediaPath = fileDialog.FileName;

                    Continue = true;

                    Close();
                }

                return;
            }

            // Prepared partitions are accepted at once, while a USB disk needs an explicit erase
            // confirmation first.
            switch (item.Tag)
            {
                case PreparedPartition partition:
                    Continue = true;
                    StartMedia = "PREPARED";
                    StartMediaPath = partition.RootPath;

                    Close();
                    break;

                case TargetDisk drive:
                    // The cancel button is both the default and the escape button, so Enter or Esc
                    // cannot start erasing the disk.
                    MessageBoxEx.MessageBoxButtonOverride buttonOverride = new MessageBoxEx.MessageBoxButtonOverride
                    {
                        Button2 = Lang.EraseDiskButton,
                        Button3 = Lang.Cancel,
                        DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.PREVENT_RESULT_3,
                        CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.PREVENT_RESULT_3,
                    };

                    (MessageBoxResult result, _) = MessageBoxEx.Show(
                        string.Format(Lang.ConfirmEraseDisk, drive.Describe()),
                        Lang.ApplicationName,
                        buttonOverride,
                        MessageBoxImage.Warning);

                    // Any result other than Yes leaves the dialog open with the static fields
                    // unchanged.
                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    Continue = true;
                    StartMedia = "USB";
                    StartMediaDisk = drive;
                    StartMediaConfirmCode = drive.ConfirmationCode;

                    Close();
                    break;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every close, including Cancel_Click and the title-bar button, passes through here.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A confirmed choice closes without asking; only the hook and the USB registration are
            // released.
            if (Continue == true)
            {
                HwndSource? hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

                if (hwndSource is not null)
                {
                    windowHandle = hwndSource.Handle;

                    hwndSource.RemoveHook(HwndHandler);

                    UsbNotification.UnregisterUsbDeviceNotification();
                }
            }
            else
            {
                // The window is disabled while the question is shown, so it cannot be used until
                // the user answers.
                IsEnabled = false;

                if (MessageBoxEx.Show(
                    Lang.CancelCreation,
                    Lang.Cancel,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Canceled = true;

                    e.Cancel = false;

                    HwndSource? hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

                    if (hwndSource is not null)
                    {
                        windowHandle = hwndSource.Handle;

                        hwndSource.RemoveHook(HwndHandler);

                        UsbNotification.UnregisterUsbDeviceNotification();
                    }
                }
                else
                {
                    // Declining re-enables the window and stops the close, with Canceled still
                    // false.
                    IsEnabled = true;

                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The filter decides which disks ListRemovableDrives returns, so the list is rebuilt and
        /// keeps the current selection where it can.
        /// </summary>
        private void ShowAllDrives_Click(object sender, RoutedEventArgs e)
        {
            // change in filter behavior: refill the list to be accurate
            InitMediaCombo();
        }
    }
}
