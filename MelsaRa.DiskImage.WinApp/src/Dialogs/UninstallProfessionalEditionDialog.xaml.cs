/*
 * Asks a yes/no question and reports the answer through DialogResult, true for Yes and false for
 * No. Both buttons record the do-not-ask-again check box in DoNotAskAgain, so that choice is kept
 * whichever answer is given.
 */
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for UninstallProfessionalEditionDialog.xaml
    /// </summary>
    public partial class UninstallProfessionalEditionDialog : Window
    {
        public bool DoNotAskAgain { get; private set; }

        public UninstallProfessionalEditionDialog()
        {
            InitializeComponent();
        }

        #region OnClick

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate check box counts as false; closing the window any other way leaves
            // DoNotAskAgain false.
            DoNotAskAgain = DoNotAskAgainCheckBox.IsChecked.GetValueOrDefault();

            DialogResult = true;

            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DoNotAskAgain = DoNotAskAgainCheckBox.IsChecked.GetValueOrDefault();

            DialogResult = false;

            Close();
        }

        #endregion OnClick
    }
}
