/*
 * Command that toggles the status window of the application's main window when that window is a
 * MainWindow; it can always execute.
 */
using System;
using System.Windows.Input;

namespace MelsaRa.DiskImage.TrayApp
{
	public class ShowMessageCommand : ICommand
	{
		public void Execute(object parameter)
		{
			((System.Windows.Application.Current.MainWindow as MainWindow))?.ToggleStatusControlWindowVisibility();
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}
		
		public event EventHandler CanExecuteChanged;
	}
}
