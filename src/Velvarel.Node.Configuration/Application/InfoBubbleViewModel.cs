/*
 * Holds the state of a hint shown beside a field. Each setter passes its backing field and
 * property name to SetProperty. Update sets the type, message and link in one call and leaves
 * visibility and applicability as they are. A new bubble starts visible and not applicable.
 */
namespace Velvarel.Node.Application
{
	/// <summary>
	/// A hint shown beside a field: a message of some kind, optionally with a help link.
	/// </summary>
	public class InfoBubbleViewModel : ViewModelBase
	{
		public const string InfoTypePropertyName = "InfoType";
		public const string MessagePropertyName = "Message";
		public const string LinkMessagePropertyName = "LinkMessage";
		public const string LinkUriPropertyName = "LinkUri";
		public const string IsVisiblePropertyName = "IsVisible";
		public const string IsApplicablePropertyName = "IsApplicable";

		private InfoBubbleType infoType;
		private string message;
		private string linkMessage;
		private string linkUri;
		/// <summary>
		/// This starts true, unlike IsApplicable, so a bubble shows until it is hidden.
		/// </summary>
		private bool isVisible = true;
		private bool isApplicable;

		public enum InfoBubbleType
		{
			Information,
			/// <summary>
			/// Info is another name for Information with the same value, so the two compare equal.
			/// </summary>
			Info = Information,
			MoreInfo,
			OpenIcon,
			Medium,
			Help,
			Okay,
			Warning,
			Error
		}

		public InfoBubbleType InfoType
		{
			get { return infoType; }
			set { SetProperty(ref infoType, value, InfoTypePropertyName); }
		}

		public string Message
		{
			get { return message; }
			set { SetProperty(ref message, value, MessagePropertyName); }
		}

		public string LinkMessage
		{
			get { return linkMessage; }
			set { SetProperty(ref linkMessage, value, LinkMessagePropertyName); }
		}

		public string LinkUri
		{
			get { return linkUri; }
			set { SetProperty(ref linkUri, value, LinkUriPropertyName); }
		}

		public bool IsVisible
		{
			get { return isVisible; }
			set { SetProperty(ref isVisible, value, IsVisiblePropertyName); }
		}

		public bool IsApplicable
		{
			get { return isApplicable; }
			set { SetProperty(ref isApplicable, value, IsApplicablePropertyName); }
		}

		public static void Update(InfoBubbleViewModel bubble, InfoBubbleType infoType, string message, string linkMessage, string linkUri)
		{
			// Each assignment goes through its setter and SetProperty, one field at a time.
			bubble.InfoType = infoType;
			bubble.Message = message;
			bubble.LinkMessage = linkMessage;
			bubble.LinkUri = linkUri;
		}
	}
}
