/*
 * Code-behind for a dashboard card that only loads its markup layout.
 */
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    public partial class ProtectionJourneyCard : UserControl
    {
        public ProtectionJourneyCard()
        {
            InitializeComponent();
        }
    }
}
