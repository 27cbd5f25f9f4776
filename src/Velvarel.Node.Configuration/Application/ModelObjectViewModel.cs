/*
 * Abstract base for view models that wrap a model object. It adds an Action choice, abstract name,
 * description and contact email properties, and string constants matching those property names.
 */
using System.Xml.Serialization;

namespace Velvarel.Node.Application
{
    public abstract class ModelObjectViewModel : ViewModelBase
    {
        public const string NamePropertyName = "Name";
        public const string DescriptionPropertyName = "Description";
        public const string ContactEmailPropertyName = "ContactEmail";

        public ModelObjectAction Action { get; set; }
        public bool CreateNewActionSelected { get { return Action == ModelObjectAction.CreateNew; } }

        public abstract string Name { get; set; }
        public abstract string Description { get; set; }
        public abstract string ContactEmail { get; set; }

        /// <summary>
        /// A non-null model object sets Action to UseExisting. With null, Action keeps its default
        /// of None, so CreateNewActionSelected stays false until a caller sets CreateNew.
        /// </summary>
        public ModelObjectViewModel(object modelObject)
        {
            if (modelObject != null)
            {
                Action = ModelObjectAction.UseExisting;
            }
        }
    }
}
