using System;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// The wizard's window: moves through the pages, and holds Next back while a page asks to check first.
	/// </summary>
	public class MainWindowViewModel : ViewModelBase
	{
		private readonly ConfigPageRepository pageRepository;

		public MainWindowViewModel(ConfigPageRepository pageRepository)
		{
			this.pageRepository = pageRepository;
			IsMoveNextAllowed = true;
		}

		/// <summary>
		/// Raised when Next is asked for while moving on is not allowed.
		/// </summary>
		public event EventHandler MoveNextRequested;

		public bool IsMoveNextAllowed { get; set; }

		public bool IsBusy
		{
			get { return pageRepository.IsBusy; }
			set { pageRepository.IsBusy = value; }
		}

		public bool DisplayProgress
		{
			get { return pageRepository.DisplayProgress; }
			set { pageRepository.DisplayProgress = value; }
		}

		/// <summary>
		/// With moving on allowed, Next advances only if the repository agrees and
		/// MoveNextRequested is not raised. Otherwise the event is raised and the page stays put,
		/// so a listener can check first.
		/// </summary>
		public void MoveNext()
		{
			if (IsMoveNextAllowed)
			{
				if (pageRepository.CanMoveNext())
				{
					pageRepository.MoveNext();
				}
				return;
			}

			// Copied to a local so a handler removed between the null check and the call does not
			// cause a null call.
			var handler = MoveNextRequested;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
