/*
 * Event data naming the configuration page that changed.
 */
using System;

namespace Velvarel.Node.Application
{
	public class PageChangeEventArgs : EventArgs
	{
		public PageChangeEventArgs(ConfigPageViewModel changedPage)
		{
			ChangedPage = changedPage;
		}

		public ConfigPageViewModel ChangedPage { get; private set; }
	}
}
