/*
 * Wraps a client Folder for binding: Name reads and writes the folder directly and raises a change
 * on every set, while Id and OwnerId are read-only.
 */
namespace Velvarel.Node.Configuration
{
	using Velvarel.Control.Client.Model;
	using Velvarel.Core;
	using Velvarel.Node.Application;

	public class CloudFolderViewModel : ViewModelBase
	{
		public const string NamePropertyName = "Name";

		private Folder folder;

		public CloudFolderViewModel(Folder folder)
		{
			this.folder = folder;
		}

		#region Properties

		public string Name
		{
			get
			{ 
				return this.folder.Name;
			}

			set
			{
				this.folder.Name = value;
				this.OnPropertyChanged(NamePropertyName);
			}
		}

		/// <summary>
		/// Stored only on this wrapper; Browse renames a folder automatically only while this is
		/// false.
		/// </summary>
		public bool ManualName
		{
			get;
			set;
		}

		public ulong Id
		{
			get
			{ 
				return this.folder.Id; 
			}
		}

		public OverlayId OwnerId
		{
			get
			{ 
				return this.folder.OwnerNodeId; 
			}
		}

		#endregion

		public override string ToString()
		{
			return this.Name;
		}
	}
}
