/*
 * A centered notice window with a single OK action that records the state of its do-not-ask-again
 * check box in DoNotAskAgain, then closes with a true DialogResult.
 */
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for ProfessionalEditionExistsDialog.xaml
    /// </summary>
    public partial class ProfessionalEditionExistsDialog : Window
    {
        public bool DoNotAskAgain { get; private set; }

        public ProfessionalEditionExistsDialog()
        {
            InitializeComponent();

            WindowEx.CenterWindow(this);
        }

        #region OnClick

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check box state counts as false.
            DoNotAskAgain = DoNotAskAgainCheckBox.IsChecked.GetValueOrDefault();

            DialogResult = true;

            Close();
        }

        #endregion OnClick
    }
}
