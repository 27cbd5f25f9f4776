/*
 * Backs the final wizard page, which applies the collected settings and shows a growing status
 * log. OnActivated marks the page as activated, which disables moving back, then runs
 * Model.ApplySettings with StatusUpdate as its progress callback. Each message is appended as a
 * new line and announced as a Status change, followed by a success or failure line. A non-fatal
 * exception is logged and reported to the user with the log file path.
 */
using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;
using Velvarel.Core;
using log4net;
using System;
using System.Globalization;
using System.Text;

namespace Velvarel.Node.Configuration
{
	public class ProgressPageViewModel : ConfigPageViewModel
	{
		private static log4net.ILog log = LogManager.GetLogger (typeof(ProgressPageViewModel));

		public const string StatusPropertyName = "Status";
		/// <summary>
		/// Holds every status line since construction; Status returns its full text each time.
		/// </summary>
		private StringBuilder statusBuilder = new StringBuilder ();
		private bool hasBeenActivated;

		public ProgressPageViewModel (IMachineConfigModel model) :
			base (model)
		{
			DisplayName = Resources.ProgressPageName;

			EvaluateContext ();
		}

		public override bool BlockingOnActivated {
			get { return true; }
		}

		public override bool AllowMovePrevious {
			// Once applying has started, stepping back is blocked.
			get { return !hasBeenActivated; }
		}

		public override bool HandlesProgress {
			get { return true; }
		}

		public override string CloseDisplayName {
			get { return Resources.CloseDisplayName; }
		}

		public override bool DisplayCloseConfirmation {
			get { return false; }
		}

		public string Status {
			get { return statusBuilder.ToString (); }
		}

		public override void OnActivated ()
		{
			// Set before applying so the back restriction holds even if ApplySettings throws.
			hasBeenActivated = true;

			try {
				// Keep in mind we are running on a background thread here, so be careful with what methods you call.
				if (Model.ApplySettings (StatusUpdate))
					StatusUpdate (Resources.ConfigSuccess);
				else
					StatusUpdate (Resources.ConfigFailure);
			} catch (Exception ex) {
				if (ExceptionUtil.IsFatal (ex))
					throw;

				// The user sees where to find the log, while the exception detail goes only to the
				// log itself.
				string display = string.Format (CultureInfo.CurrentCulture, Resources.ApplySettingsUnhandledException, ViewModelUtils.GetLogFilePath ());
				StatusUpdate (display);
				log.Error ("Non fatal Exception caught from ApplySettings");
				log.Error (ex);
			}
		}

		protected override void EvaluateContext ()
		{
			Valid = true;
			Applicable = true;
		}

		private void StatusUpdate (string statusMessage)
		{
			// Called both from the ApplySettings callback and directly, so messages appear in the
			// order they are reported.
			statusBuilder.AppendLine (statusMessage);
			OnPropertyChanged (StatusPropertyName);
		}
	}
}
