/*
 * Wraps delegates as a WPF ICommand. Execute passes the parameter to the required execute
 * delegate, and CanExecute asks the optional predicate or returns true when there is none.
 */
using System;
using System.Windows.Input;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

/// <summary>
/// Minimal ICommand over an execute delegate and an optional CanExecute delegate.
/// </summary>
internal sealed class RelayCommand : ICommand
{
	private readonly Action<object> _execute;
	private readonly Func<object, bool> _canExecute;

	public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
	{
		_execute = execute ?? throw new ArgumentNullException("execute");
		_canExecute = canExecute;
	}

	/// <summary>
	/// Handlers subscribe to CommandManager.RequerySuggested, so WPF asks CanExecute again after
	/// its own input and focus changes.
	/// </summary>
	public event EventHandler CanExecuteChanged
	{
		add
		{
			CommandManager.RequerySuggested += value;
		}
		remove
		{
			CommandManager.RequerySuggested -= value;
		}
	}

	public bool CanExecute(object parameter)
	{
		return _canExecute?.Invoke(parameter) ?? true;
	}

	public void Execute(object parameter)
	{
		_execute(parameter);
	}
}
