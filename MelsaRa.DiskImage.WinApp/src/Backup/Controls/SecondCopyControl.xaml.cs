using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.WinApp.UI.BackupDestinations.Services;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Resources;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls;

/// <summary>
/// Edits the second copy of a backup profile: a folder, a network share or a cloud destination
/// that receives a copy of each backup. A mirror note states which target the copy follows.
///
/// A second copy on the same physical disk as the target is only pointed out by a row; a second
/// copy in the same folder as the target is refused.
/// </summary>
public partial class SecondCopyControl : UserControl
{
    /// <summary>
    /// Null until Update is first called; every handler returns early while it is null.
    /// </summary>
    private BackupSet? _backupSet;

    /// <summary>Supplies the target folder of the backup the second copy is compared with.</summary>
    public Func<string>? CurrentTargetFolderProvider { get; set; }

    /// <summary>
    /// Null when no provider is set or it supplies a blank folder, so the checks below treat a
    /// blank target as no target.
    /// </summary>
    private string? CurrentTargetFolder
    {
        get
        {
            string? folder = CurrentTargetFolderProvider?.Invoke();
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
    }

    /// <summary>
    /// Raised after each user edit has been written into the profile and the rows refreshed.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// True while Refresh or a handler sets the switches, so the Checked and Unchecked handlers
    /// ignore changes made by code instead of treating them as user edits.
    /// </summary>
    private bool _updating;

    /// <summary>A second copy needs the service: it is not available in direct mode, nor with a
    /// service that does not support the transfer feature.
    /// </summary>
    private static bool CanKeepSecondCopy => !App.Engine.IsDirectMode
        && (App.ServiceCompatibility?.IsFeatureSupported("transfer") ?? true);

    /// <summary>A cloud second copy additionally needs cloud targets to be offered and a service
    /// that uploads to the cloud.</summary>
    private static bool CanKeepCloudCopy => CanKeepSecondCopy && SecondCopy.CloudTargetsOffered && App.ServiceUploadsToCloud;

    /// <summary>
    /// Null for a blank folder, so a second copy without a folder reads as needing a choice.
    /// </summary>
    private string? SecondCopyFolder
    {
        get
        {
            var folder = _backupSet?.SecondCopy.TargetFolder;
            return string.IsNullOrWhiteSpace(folder) ? null : folder!;
        }
    }

    // The same-disk probe is cached per pair of folders.
    private string? _sameDiskProbeKey;
    /// <summary>
    /// Only valid for the key in _sameDiskProbeKey; a change of either folder makes the disks get
    /// probed again.
    /// </summary>
    private bool _sameDiskProbeResult;

    /// <summary>
    /// False for a cloud copy, an unconfigured copy, a missing target, or when no second copy can
    /// be kept, so the same-folder row only shows for a local or network copy that could run.
    /// </summary>
    public bool IsInPrimaryFolder
    {
        get
        {
            SecondCopy? secondCopy = _backupSet?.SecondCopy;
            string? target = CurrentTargetFolder;

            if (secondCopy == null || target == null || !secondCopy.IsConfigured || secondCopy.IsCloud
                || !CanKeepSecondCopy)
            {
                return false;
            }

            // For example "D:\Backups|\\nas\share" is the key; any change to either folder gives a
            // new key and a new comparison.
            var key = target + "|" + secondCopy.TargetFolder;

            if (_sameFolderKey != key)
            {
                _sameFolderKey = key;
                _sameFolderResult = secondCopy.IsInPrimaryFolder(target, NetworkDrivePathResolver.ResolveMappedDriveToUnc);
            }

            return _sameFolderResult;
        }
    }

    // The comparison resolves mapped drives, so its result is cached per pair of folders.
    private string? _sameFolderKey;
    private bool _sameFolderResult;

    /// <summary>States that a second copy in the target's own folder is refused.</summary>
    public void ShowSameAsTargetMessage()
    {
        MessageBoxEx.Show(
            MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_SameAsTarget_Text,
            MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_SameAsTarget_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Warning,
            false);
    }

    // Credential keys replaced since the profile was shown; released once the settings are committed.
    private readonly HashSet<string> _replacedCredentialKeys = new(StringComparer.OrdinalIgnoreCase);

    public SecondCopyControl()
    {
        InitializeComponent();
    }

    /// <summary>Shows the second copy of the given profile.</summary>
    public void Update(BackupSet? backupSet)
    {
        // Replaced credential keys belong to the profile being edited, so they are dropped only
        // when a different profile is shown; showing the same profile again keeps them for
        // ReleaseReplacedCredentials.
        if (!ReferenceEquals(_backupSet, backupSet))
        {
            _replacedCredentialKeys.Clear();
        }

        _backupSet = backupSet;
        Refresh();
    }

    /// <summary>Re-reads the profile and updates every row.</summary>
    public void Refresh()
    {
        if (_backupSet == null)
        {
            return;
        }

        _updating = true;

        // The finally block clears _updating even if a row throws, so later user clicks are not
        // ignored.
        try
        {
            SecondCopy secondCopy = _backupSet.SecondCopy;
            bool available = CanKeepSecondCopy;
            bool configured = secondCopy.IsConfigured;

            SecondCopySwitch.IsEnabled = available;
            SecondCopySwitch.IsChecked = configured;
            SecondCopyVerify.IsChecked = secondCopy.Verify;

            SecondCopyEditPanel.IsEnabled = available;
            SecondCopyEditPanel.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
            // The copy is configured as cloud but cloud copies are not possible, so the
            // cloud-specific message replaces the no-service one.
            var cloudUnavailable = available && configured && secondCopy.IsCloud && !CanKeepCloudCopy;
            SecondCopyUnavailableRow.Visibility = !available || cloudUnavailable ? Visibility.Visible : Visibility.Collapsed;
            SecondCopyUnavailableText.Text = cloudUnavailable
                ? MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_Unavailable_NoCloud
                : MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_Unavailable_NoService;

            // The non-cloud branch relies on a configured copy having a folder.
            SecondCopyValueText.Text = !configured
                ? MelsaRa.DiskImage.Resources.Properties.Resources.SummaryBackupControl_Automation_Off
                : secondCopy.IsCloud && secondCopy.RemoteName != null
                    ? string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_CloudValue, secondCopy.RemoteName, SecondCopyFolder)
                    : SecondCopyFolder!;
            EditSecondCopyConnection.Visibility = configured && secondCopy.IsCloud ? Visibility.Visible : Visibility.Collapsed;

            // A copy in the target's own folder hides the same-disk row, so only the stronger
            // same-folder row shows.
            bool sameFolder = IsInPrimaryFolder;
            SecondCopySameFolderRow.Visibility = sameFolder ? Visibility.Visible : Visibility.Collapsed;
            SecondCopySameDiskRow.Visibility = configured && !sameFolder && IsSecondCopyOnSameDiskAsTarget()
                ? Visibility.Visible
                : Visibility.Collapsed;
            SecondCopyUnencryptedRow.Visibility = configured && secondCopy.IsCloud && !_backupSet.IsEncrypted
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Only the endpoint's host and port go into the text; HostOf falls back to the raw
            // endpoint when it does not parse as an absolute URI.
            bool plainHttp = configured && secondCopy.Remote?.AllowPlainHttp == true;
            SecondCopyPlainHttpRow.Visibility = plainHttp ? Visibility.Visible : Visibility.Collapsed;
            if (plainHttp)
            {
                SecondCopyPlainHttpText.Text = string.Format(
                    MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_Cloud_PlainHttp,
                    HostOf(secondCopy.Remote!.Endpoint));
            }

            // The mirror note names the target's folder; without a target folder it names the fallback label.
            SecondCopyMirrorNote.Text = string.Format(
                MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_MirrorNote,
                CurrentTargetFolder ?? MelsaRa.DiskImage.Resources.Properties.Resources.History_Destination_Fallback);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Checks whether the target and the second copy share a physical disk. The result is cached
    /// per pair of folders because it probes the disks.
    /// </summary>
    private bool IsSecondCopyOnSameDiskAsTarget()
    {
        var target = CurrentTargetFolder;
        var secondCopyFolder = SecondCopyFolder;

        if (target == null || secondCopyFolder == null || _backupSet?.SecondCopy.IsCloud == true)
        {
            return false;
        }

        var key = target + "|" + secondCopyFolder;

        if (_sameDiskProbeKey == key)
        {
            return _sameDiskProbeResult;
        }

        var targetDisks = DiskExtentsProbe.GetPhysicalDiskNumbers(target);
        var secondCopyDisks = DiskExtentsProbe.GetPhysicalDiskNumbers(secondCopyFolder);

        // A side whose disks cannot be read counts as no overlap.
        _sameDiskProbeKey = key;
        // The result is cached even when a probe fails, so an unreadable disk is not probed again
        // for the same pair.
        _sameDiskProbeResult = targetDisks != null && secondCopyDisks != null
                               && targetDisks.Overlaps(secondCopyDisks);

        return _sameDiskProbeResult;
    }

    private void SecondCopySwitch_Checked(object sender, RoutedEventArgs e)
    {
        if (_updating || _backupSet == null)
        {
            return;
        }

        // Already configured: just switch it on. No folder yet, or the target's own folder:
        // the user picks a destination first, and the switch stays off without one.
        bool needsChoice = SecondCopyFolder == null;

        // A stored folder can equal the target's folder after the target changed; mapped drives
        // are resolved to UNC paths so a drive letter and its share count as the same folder.
        if (!needsChoice && !_backupSet.SecondCopy.IsCloud
            && SecondCopy.IsSameFolder(
                SecondCopyFolder, CurrentTargetFolder, NetworkDrivePathResolver.ResolveMappedDriveToUnc))
        {
            ShowSameAsTargetMessage();
            needsChoice = true;
        }

        // A cancelled or refused choice puts the switch back to off, with _updating set so this
        // handler does not run again for that change.
        if (needsChoice && !TryChooseSecondCopyDestination())
        {
            _updating = true;

            try
            {
                SecondCopySwitch.IsChecked = false;
            }
            finally
            {
                _updating = false;
            }

            return;
        }

        // Only reached with a usable destination in the profile.
        _backupSet.SecondCopy.Enabled = true;
        OnChanged();
    }

    private void SecondCopySwitch_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_updating || _backupSet == null)
        {
            return;
        }

        _backupSet.SecondCopy.Enabled = false;
        OnChanged();
    }

    private void SecondCopyVerify_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating || _backupSet == null)
        {
            return;
        }

        _backupSet.SecondCopy.Verify = SecondCopyVerify.IsChecked == true;
        OnChanged();
    }

    private void ChooseSecondCopyFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_backupSet == null || !TryChooseSecondCopyDestination())
        {
            return;
        }

        OnChanged();
    }

    private void EditSecondCopyConnection_Click(object sender, RoutedEventArgs e)
    {
        if (_backupSet == null || !TryEditCloudDestination())
        {
            return;
        }

        OnChanged();
    }

    /// <summary>Which destination kinds the add/change pickers offer here — cloud kinds only where
    /// a cloud second copy is possible.</summary>
    private BackupDestinationDialogOptions DialogOptions()
    {
        bool cloud = CanKeepCloudCopy;

        var types = new List<BackupDestinationType>
        {
            BackupDestinationType.LocalDrive,
            BackupDestinationType.NetworkShare
        };

        if (cloud)
        {
            types.Add(BackupDestinationType.S3);
            types.Add(BackupDestinationType.GoogleDrive);
        }

        return new BackupDestinationDialogOptions
        {
            AllowedTypes = types,
            OfferCloudTypes = cloud,
            // A second copy is never offered as the primary target.
            ShowSetAsPrimaryOption = false,
            ConnectionTestNote = cloud ? MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_CloudConnectionTestNote : null
        };
    }

    /// <summary>Lets the user pick a destination for the second copy and puts it into the profile;
    /// the target's own folder is refused.</summary>
    private bool TryChooseSecondCopyDestination()
    {
        if (_backupSet == null)
        {
            return false;
        }

        BackupDestination? chosen = BackupDestinationDialogs.ShowAddFlow(
            new BackupDestinationEnvironment(),
            DialogOptions(),
            Window.GetWindow(this));

        if (chosen == null)
        {
            return false;
        }

        // A cloud destination has no local path; its folder defaults to one derived from the
        // machine name and the profile description.
        if (chosen.Type is BackupDestinationType.S3 or BackupDestinationType.GoogleDrive)
        {
            string defaultFolder = SecondCopyCloudTarget.DefaultFolder(
                Environment.MachineName, _backupSet.Description);

            return AcceptCloud(chosen, defaultFolder);
        }

        string? address = chosen.PathOrUri;

        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        if (SecondCopy.IsSameFolder(
                address, CurrentTargetFolder,
                NetworkDrivePathResolver.ResolveMappedDriveToUnc))
        {
            ShowSameAsTargetMessage();
            return false;
        }

        // The old credential key is read before UseFolder changes the remote, so it can be
        // released after commit.
        var oldCredentialKey = _backupSet.SecondCopy.Remote?.CredentialKey;
        _backupSet.SecondCopy.UseFolder(address);
        NoteReplacedCredential(oldCredentialKey);
        return true;
    }

    /// <summary>Lets the user change the cloud destination of the second copy.</summary>
    private bool TryEditCloudDestination()
    {
        SecondCopy second = _backupSet!.SecondCopy;

        if (second.Remote == null)
        {
            return false;
        }

        // The edit starts from the current remote; its prefix is passed on as the folder, so
        // editing keeps the existing cloud folder.
        BackupDestination current = SecondCopyCloudTarget.ToDestination(second.Remote, second.RemoteName);

        BackupDestination? changed = BackupDestinationDialogs.ShowEdit(
            current,
            new BackupDestinationEnvironment(),
            DialogOptions(),
            Window.GetWindow(this));

        return changed != null && AcceptCloud(changed, second.Remote.Prefix);
    }

    /// <summary>Validates the cloud destination and, when it passes, puts it into the profile and
    /// hands its credential to the service.</summary>
    private bool AcceptCloud(BackupDestination destination, string? defaultFolder)
    {
        var remote = SecondCopyCloudTarget.FromDestination(destination, defaultFolder);
        // A non-null problem is the text shown to the user; valid is used only when problem is
        // null.
        var problem = RemoteDestinationRules.Validate(remote, out var valid);

        if (problem != null)
        {
            MessageBoxEx.Show(
                string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_Cloud_Invalid_Text, problem),
                MelsaRa.DiskImage.Resources.Properties.Resources.SecondCopy_Cloud_Invalid_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                false);

            return false;
        }

        var oldCredentialKey = _backupSet!.SecondCopy.Remote?.CredentialKey;
        _backupSet.SecondCopy.UseCloud(valid!, destination.Name);
        // The credential is handed to the service without awaiting, so the dialog does not block;
        // failures are only logged.
        _ = PushCredentialAsync(valid!.CredentialKey);

        // A key kept by the edited destination is not queued for release, since the profile still
        // uses it.
        if (!StringComparer.OrdinalIgnoreCase.Equals(oldCredentialKey, valid.CredentialKey))
        {
            NoteReplacedCredential(oldCredentialKey);
        }

        return true;
    }

    /// <summary>Hands the stored credential for the key to the service; a failure is only logged.</summary>
    private static async Task PushCredentialAsync(string credentialKey)
    {
        try
        {
            // With no stored credential nothing is sent and no warning is logged.
            var restored = NetworkCredentialManager.GetRemoteCredential(credentialKey);

            if (restored == null)
            {
                return;
            }

            await App.Engine.StoreRemoteCredentialAsync(restored).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"Second copy: could not hand the credential for '{credentialKey}' to the service: {ex.Message}");
        }
    }

    private void NoteReplacedCredential(string? credentialKey)
    {
        if (!string.IsNullOrEmpty(credentialKey))
        {
            _replacedCredentialKeys.Add(credentialKey!);
        }
    }

    /// <summary>Called after the backup's settings were committed; releases the replaced credentials
    /// the committed profiles no longer reference.</summary>
    public void ReleaseReplacedCredentials()
    {
        // Which replaced keys are released is decided against every committed profile, so a key
        // still used by another backup set is kept.
        if (_backupSet == null || _replacedCredentialKeys.Count == 0)
        {
            return;
        }

        var stale = SecondCopyCloudTarget.CredentialsToReleaseAfterCommit(
            _replacedCredentialKeys,
            _backupSet,
            SharedConfig.GlobalSettings.BackupSets);

        foreach (var key in stale)
        {
            _ = DeleteServiceCredentialAsync(key);
        }

        // Cleared even though the deletes are still running, so each key is released at most once
        // per commit.
        _replacedCredentialKeys.Clear();
    }

    private static async Task DeleteServiceCredentialAsync(string credentialKey)
    {
        try
        {
            await App.Engine.DeleteRemoteCredentialAsync(credentialKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged as Info because a kept credential does not stop the commit.
            Internals.Log?.Info($"Second copy: the service kept the credential for '{credentialKey}': {ex.Message}");
        }
    }

    private static string HostOf(string? endpoint)
        => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Authority : endpoint!;

    /// <summary>
    /// Refresh runs before Changed, so listeners see the rows already updated.
    /// </summary>
    private void OnChanged()
    {
        Refresh();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
