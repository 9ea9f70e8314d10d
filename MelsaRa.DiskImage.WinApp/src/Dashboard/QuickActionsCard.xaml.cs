/*
 * Pairs a quick actions card that only loads its markup with a view model holding the action items
 * and the command for a more-actions entry.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    public partial class QuickActionsCard : UserControl
    {
        public QuickActionsCard()
        {
            InitializeComponent();
        }
    }

    public sealed class QuickActionsCardViewModel
    {
        public ObservableCollection<ActionItemViewModel> Actions { get; }
        public ICommand MoreActionsCommand { get; }

        /// <summary>
        /// Both arguments are required: a null for either throws ArgumentNullException naming it,
        /// so the get-only properties are never null after construction.
        /// </summary>
        public QuickActionsCardViewModel(ObservableCollection<ActionItemViewModel> actions, ICommand moreActionsCommand)
        {
            Actions = actions ?? throw new System.ArgumentNullException(nameof(actions));
            MoreActionsCommand = moreActionsCommand ?? throw new System.ArgumentNullException(nameof(moreActionsCommand));
        }
    }
}
