/*
 * Event arguments carrying one integer exit code, set once at construction.
 */
using System;

namespace Velvarel.Node
{
	public class ServiceStopEventArgs : EventArgs
	{
		public int ExitCode { get; private set; }

		public ServiceStopEventArgs(int exitCode)
		{
			ExitCode = exitCode;
		}
	}
}
