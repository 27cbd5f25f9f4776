/*
 * Exposes the repository's pages as a list for the view. Each page the repository adds gets an
 * activation command that asks the repository to activate that page.
 */
using System.Collections.Generic;

namespace Velvarel.Node.Application
{
	public class ConfigPageListViewModel : ViewModelBase
	{
		public const string PagesPropertyName = "Pages";

		private ConfigPageRepository pageRepository;

		public ConfigPageListViewModel(ConfigPageRepository pageRepository)
		{
			this.pageRepository = pageRepository;
			this.pageRepository.PageAdded += PageAdded;
			this.pageRepository.PageRemoved += PageRemoved;
		}

		public IList<ConfigPageViewModel> Pages
		{
			get
			{
				return pageRepository.GetPages();
			}
		}

		private void PageAdded(object sender, PageChangeEventArgs e)
		{
			var newPage = e.ChangedPage;
			var newCommand = new ViewModelCommand(execute =>
			{
				pageRepository.ActivatePage(newPage);
			},
				canExecute => newPage.Enabled
			)
			{
				DispatcherService = DispatcherService
			};
			// The command re-raises its can-execute change whenever the page's Enabled value
			// changes, and its predicate reads newPage.Enabled on each query, so a bound control
			// follows the page state.
			newPage.EnabledChanged += newCommand.OnCanExecuteChanged;
			newPage.Activate = newCommand;

			// Pages reads the repository on every get, so this notice only tells bindings to query
			// it again.
			OnPropertyChanged(PagesPropertyName);
		}

		private void PageRemoved(object sender, PageChangeEventArgs e)
		{
			e.ChangedPage.Activate = null;
			OnPropertyChanged(PagesPropertyName);
		}
	}
}
