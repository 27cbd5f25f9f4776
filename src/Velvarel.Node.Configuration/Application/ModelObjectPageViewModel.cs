/*
 * Holds the list of model objects a configuration page offers and the index of the one picked. It
 * raises property changes for the list, the index and the selected object. Setting the index moves
 * the PropertyChanged subscription from the old selection to the new one, passes the new one to
 * the subclass through SaveSelectedModelObject, and calls EvaluateContext. A change on the
 * selected object also calls EvaluateContext.
 */
using System.ComponentModel;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// A page where the user picks one model object from a list (or asks for a new one).
	/// </summary>
	public abstract class ModelObjectPageViewModel : ConfigPageViewModel
	{
		public const string ModelObjectListPropertyName = "ModelObjectList";
		public const string SelectedModelObjectIndexPropertyName = "SelectedModelObjectIndex";
		public const string SelectedModelObjectPropertyName = "SelectedModelObject";

		/// <summary>
		/// -1 means no selection; SelectedModelObject maps any index outside the list to null.
		/// </summary>
		private int selectedModelObjectIndex = -1;

		protected ModelObjectPageViewModel(IMachineConfigModel model)
			: base(model)
		{
			ModelObjectList = new NotifyChangesCollection<ModelObjectViewModel>(() => OnPropertyChanged(ModelObjectListPropertyName));
		}

		public NotifyChangesCollection<ModelObjectViewModel> ModelObjectList { get; private set; }

		public int SelectedModelObjectIndex
		{
			get
			{
				return selectedModelObjectIndex;
			}

			set
			{
				// Unsubscribe before the index changes, because SelectedModelObject reads the
				// index; otherwise the old object would stay subscribed.
				if (SelectedModelObject != null)
				{
					SelectedModelObject.PropertyChanged -= SelectedModelObjectPropertyChanged;
				}
				selectedModelObjectIndex = value;
				if (SelectedModelObject != null)
				{
					SelectedModelObject.PropertyChanged += SelectedModelObjectPropertyChanged;
					// Only a non-null selection is saved, so setting -1 or an out-of-range index
					// saves nothing but still raises both notifications.
					SaveSelectedModelObject(SelectedModelObject);
				}
				OnPropertyChanged(SelectedModelObjectIndexPropertyName);
				OnPropertyChanged(SelectedModelObjectPropertyName);
				EvaluateContext();
			}
		}

		public ModelObjectViewModel SelectedModelObject
		{
			get
			{
				return selectedModelObjectIndex < 0 || selectedModelObjectIndex >= ModelObjectList.Count
					? null
					: ModelObjectList[selectedModelObjectIndex];
			}
		}

		protected abstract void SaveSelectedModelObject(ModelObjectViewModel selectedModelObject);

		private void SelectedModelObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EvaluateContext();
		}
	}
}
