using System;
using System.Windows.Input;

namespace Pelritro.Jaltelio.Commissining.App.Utils.Commands
{
	/// <summary>
	/// Command that runs an action. It can always execute, so CanExecuteChanged is never raised.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		private readonly Action _execute;

		public DelegateCommand(Action execute)
		{
			_execute = execute;
		}

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		/// <summary>
		/// Runs the action; the parameter is ignored.
		/// </summary>
		public void Execute(object parameter)
		{
			_execute();
		}
	}
}
