using System.Windows.Controls;

using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    /// <summary>
    /// Shows the program and its version.
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        public StatusBarControl()
        {
            InitializeComponent();

            ProductText.Text = $"{Product.Name} {Product.VersionWithoutRevision}";
        }
    }
}
