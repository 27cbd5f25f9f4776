/*
 * A command built from an execute delegate and an optional can-execute predicate; without a
 * predicate it can always execute.
 */
using System;

namespace Velvarel.Node.Application
{
	public class ViewModelCommand : IViewModelCommand
	{
		private readonly Action<object> execute;
		private readonly Predicate<object> canExecute;

		public ViewModelCommand(Action<object> execute)
			: this(execute, null)
		{
		}

		public ViewModelCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
			{
				throw new ArgumentNullException("execute");
			}
			this.execute = execute;
			this.canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public IDispatcherService DispatcherService { get; set; }

		public bool CanExecute(object parameter)
		{
			return canExecute == null || canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			execute(parameter);
		}

		public void OnCanExecuteChanged(object sender, EventArgs e)
		{
			// When a dispatcher service is set, the event is raised through it; otherwise it is
			// raised on the calling thread.
			if (DispatcherService != null)
			{
				DispatcherService.Invoke(new EventHandler(RaiseCanExecuteChanged), sender, e);
				return;
			}
			RaiseCanExecuteChanged(sender, e);
		}

		private void RaiseCanExecuteChanged(object sender, EventArgs e)
		{
			var handler = CanExecuteChanged;
			if (handler != null)
			{
				// The incoming sender is replaced by this command and the args by EventArgs.Empty.
				handler(this, EventArgs.Empty);
			}
		}
	}
}
