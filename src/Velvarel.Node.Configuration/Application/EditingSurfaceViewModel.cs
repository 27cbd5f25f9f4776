/*
 * Mirrors the repository's active page for the view and raises an ActivePage notice whenever the
 * repository reports the active page changed.
 */
namespace Velvarel.Node.Application
{
	public class EditingSurfaceViewModel : ViewModelBase
	{
		public const string ActivePagePropertyName = "ActivePage";

		private ConfigPageRepository pageRepository;

		public EditingSurfaceViewModel(ConfigPageRepository pageRepository)
		{
			this.pageRepository = pageRepository;
			this.pageRepository.ActivePageChanged += ActivePageChanged;
		}

		public ConfigPageViewModel ActivePage
		{
			get
			{
				// Read live from the repository, so no local copy can go stale.
				return pageRepository.ActivePage;
			}
		}

		private void ActivePageChanged(object sender, PageChangeEventArgs e)
		{
			OnPropertyChanged(ActivePagePropertyName);
		}
	}
}
