/*
 * A modal window that asks how a file should be opened. The constructor preselects Open and can
 * hide the Mount option. The OK and Cancel buttons set DialogResult and close the window. After an
 * OK close, SelectedOption turns the checked option into a FileOpenAction.
 */
using System.Windows;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for ChooseOptionDialog.xaml
    /// </summary>
    public partial class ChooseOptionDialog : Window
    {
        /// <summary>
        /// Returns None unless the dialog was closed with OK, so a cancelled or closed
        /// window never yields an action even though Open stays checked.
        /// </summary>
        public AppParameters.FileOpenAction SelectedOption
        {
            get
            {
                if (DialogResult == true)
                {
                    // Options are tested in the order Open, Mount, Restore, and the first checked
                    // one wins; if none is checked the getter falls through to None.
                    if (OptionOpen.IsChecked == true)
                        return AppParameters.FileOpenAction.Manage;
                    if (OptionMount.IsChecked == true)
                        return AppParameters.FileOpenAction.Mount;
                    if (OptionRestore.IsChecked == true)
                        return AppParameters.FileOpenAction.Restore;
                }
                return AppParameters.FileOpenAction.None;
            }
        }
        public ChooseOptionDialog(bool allowMount = true)
        {
            InitializeComponent();
            WindowEx.CenterScreen(this); 

            // Open is preselected, so clicking OK without changing anything yields Manage.
            OptionOpen.IsChecked = true;

            // Mount is collapsed rather than disabled, so it takes no layout space; Open stays
            // checked, so Mount cannot be reached through SelectedOption here.
            if (allowMount == false)
                OptionMount.Visibility = Visibility.Collapsed;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
