using System.Windows;

namespace MelsaRa.DiskImage.WinApp.Main
{

  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : System.Windows.Window
  {
    /*----------------------------------------------------------------------
    INNERS
    ----------------------------------------------------------------------*/

    public enum StageEnum
    { CreateBackup, CreateClone, Dashboard, ManageBackups, CreateRestore,Tools }
  }
}
