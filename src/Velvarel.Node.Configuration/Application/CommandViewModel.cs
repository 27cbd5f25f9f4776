/*
 * Pairs a display name with a command that must not be null, plus a settable flag marking it as
 * the default command.
 */
using System;

namespace Velvarel.Node.Application
{
	public class CommandViewModel : ViewModelBase
	{
		public CommandViewModel(string displayName, IViewModelCommand command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}
			DisplayName = displayName;
			Command = command;
		}

		public IViewModelCommand Command { get; private set; }

		public bool IsDefaultCommand { get; set; }
	}
}
