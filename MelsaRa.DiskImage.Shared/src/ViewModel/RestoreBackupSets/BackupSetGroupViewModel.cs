/*
 * Holds a keyed, titled group of backup-set cards and whether it is collapsed. A real change to
 * IsCollapsed notifies bindings for both IsCollapsed and IsExpanded, then passes the group to an
 * optional callback given by the owner.
 */
using System.Collections.ObjectModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets;

public class BackupSetGroupViewModel : ObservableObject
{
   private readonly Action<BackupSetGroupViewModel>? _onCollapsedChanged;

   private bool _isCollapsed;

   public BackupSetGroupViewModel(string key, string header, IEnumerable<BackupSetCardViewModel> cards, bool collapsed, Action<BackupSetGroupViewModel>? onCollapsedChanged)
   {
      Key         = key;
      Header      = header;
      Cards       = new ObservableCollection<BackupSetCardViewModel>(cards);
      _isCollapsed = collapsed;
      _onCollapsedChanged = onCollapsedChanged;
   }

   public string Key { get; }

   public string Header { get; }

   public ObservableCollection<BackupSetCardViewModel> Cards { get; }

   public int Count => Cards.Count;

   public bool IsCollapsed
   {
      get => _isCollapsed;
      set
      {
         // Assigning the current value returns here, so neither the notifications nor the callback
         // fire. The value passed to the constructor never triggers them either.
         if (_isCollapsed == value)
         {
            return;
         }

         _isCollapsed = value;
         RaisePropertyChanged(nameof(IsCollapsed));
         RaisePropertyChanged(nameof(IsExpanded));
         _onCollapsedChanged?.Invoke(this);
      }
   }

   public bool IsExpanded => !_isCollapsed;
}
