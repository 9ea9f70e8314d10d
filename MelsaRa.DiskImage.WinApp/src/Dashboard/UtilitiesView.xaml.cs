/*
 * Builds the action cards shown on a utilities tab for either backup or restore scope and binds
 * the view to itself. Each card's command calls one of the callback properties the host assigns,
 * so the view does no import, convert, mount or validate work itself. The constructor leaves Cards
 * empty; Refresh clears and rebuilds them, reading the fortress and trial configuration flags each
 * time it runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

using Tools = MelsaRa.DiskImage.Resources.Properties.Tools;
using TabItemContentControl = MelsaRa.DiskImage.Shared.Controls.TabItemContentControl;

public partial class UtilitiesView : UserControl
{
  /// <summary>
  /// The commands use ?.Invoke, so a callback left unassigned makes its card do nothing.
  /// </summary>
  public Action ImportBackupCallback { get; set; } = null!;
  public Action ConvertBackupCallback { get; set; } = null!;
  public Action MountBackupCallback { get; set; } = null!;
  public Action ValidateBackupCallback { get; set; } = null!;

  public UtilitiesScope Scope { get; }
  public ObservableCollection<ActionCardViewModel> Cards { get; } = new();

  public UtilitiesView(UtilitiesScope scope)
  {
    Scope = scope;
    InitializeComponent();
    DataContext = this;

    // This view hosts its own ScrollViewer above, so the tab content's own
    // outer ScrollViewer must step aside (see TabItemContentControl). The
    // shared wrapper otherwise owns the scrollbar.
    TabItemContentControl.SetHostsOwnScrollViewer(this, true);
  }

  public void Refresh()
  {
    Cards.Clear();

    // Any other scope value leaves the list empty.
    switch (Scope)
    {
      case UtilitiesScope.Backup:
        BuildBackupCards();
        break;
      case UtilitiesScope.Restore:
        BuildRestoreCards();
        break;
    }
  }

  private void BuildBackupCards()
  {
    Cards.Add(AddExistingBackupCard());

    // In fortress mode the backup scope offers only the import card.
    if (SharedConfig.IsFortressMode)
    {
      return;
    }
    Cards.Add(new ActionCardViewModel
    {
      Icon = ActionIcon("convert-56.png"),
      Title = Tools.Convert_Title,
      Description = Tools.Convert_Description,
      CollapseBenefits = true,
      IsTrialRestricted = SharedConfig.IsTrial,
      Command = new RelayCommand(_ =>
      {
        // Conversion goes through the trial gate, which either runs the callback or prompts a
        // purchase.
        TrialGate.RunOrPromptBuy(() => ConvertBackupCallback?.Invoke());
      })
    });
  }

  private void BuildRestoreCards()
  {
    // Validate restorepoint
    Cards.Add(new ActionCardViewModel
    {
      Icon = ActionIcon("validate-56.png"),
      Title = Tools.ValidateDialog_Title,
      Description = Tools.Validate_Description,
      CollapseBenefits = true,
      Command = new RelayCommand(_ => ValidateBackupCallback?.Invoke())
    });

    // Mount restorepoint
    if (!SharedConfig.IsFortressMode)
    {
      Cards.Add(new ActionCardViewModel
      {
        Icon = ActionIcon("mount-56.png"),
        Title = Tools.MountImage_Title,
        Description = Tools.MountImage_Description,
        CollapseBenefits = true,
        IsTrialRestricted = SharedConfig.IsTrial,
        Command = new RelayCommand(_ => MountBackupCallback?.Invoke())
      });
    }
    // Restore/Validate Backups - existing
    Cards.Add(AddExistingBackupCard());

  }

  /// <summary>
  /// Despite its name it only creates the card and callers add it; backup lists it first, restore
  /// last.
  /// </summary>
  private ActionCardViewModel AddExistingBackupCard()
  {
    return new ActionCardViewModel
    {
      Icon = ActionIcon("import-56.png"),
      Title = Tools.ImportBackups_Title,
      Description = MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_ImportInfoText,
      CollapseBenefits = true,
      Command = new RelayCommand(_ => { ImportBackupCallback?.Invoke(); })
    };
  }

  /// <summary>
  /// Builds a pack URI into the shared images assembly's tiles folder, so "mount-56.png" resolves
  /// under component/Resources/tiles/.
  /// </summary>
  private static System.Windows.Media.Imaging.BitmapImage ActionIcon(string artworkPath)
  {
    return new System.Windows.Media.Imaging.BitmapImage(new Uri(
        @"pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/" + artworkPath));
  }
}
