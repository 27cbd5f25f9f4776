/*
 * Adapts one AspNetServer, created in the constructor, to the Windows service control events of a
 * service named "raltazo". Start and continue call server.Start, while stop, pause and shutdown
 * all call server.Stop, so a pause is simply a full stop. Each handler writes log lines before and
 * after the call. Dispose stops and then closes the server.
 */
using System.ServiceProcess;

using Velvarel.Core.Web;

using log4net;

namespace Velvarel.Node.Web
{
	public class WebUIService : ServiceBase
	{
		private AspNetServer server;

		public WebUIService(string prefix, string virtualPath, string physicalPath)
		{
			ServiceName = "raltazo";

			CanStop = true;
			CanShutdown = true;
			// Enabling pause and continue makes OnPause and OnContinue reachable; they reuse Stop
			// and Start rather than keeping a separate paused state.
			CanPauseAndContinue = true;
			CanHandleSessionChangeEvent = false;
			CanHandlePowerEvent = false;

			server = new AspNetServer(prefix, virtualPath, physicalPath);
		}

		protected override void Dispose(bool disposing)
		{
			// The server is stopped and closed only when disposing is true, and it is stopped
			// before it is closed.
			if (disposing && server != null)
			{
				server.Stop();
				server.Close();
			}

			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			if (server == null) return;

			log.Info("Velvarel Web UI starting.");
			server.Start();
			log.Info("Velvarel Web UI started.");
		}

		protected override void OnStop()
		{
			if (server == null) return;

			log.Info("Velvarel Web UI stopping.");
			server.Stop();
			log.Info("Velvarel Web UI stopped.");
		}

		protected override void OnPause()
		{
			if (server == null) return;

			log.Info("Velvarel Web UI pausing.");
			server.Stop();
			log.Info("Velvarel Web UI paused.");
		}

		protected override void OnContinue()
		{
			if (server == null) return;

			log.Info("Velvarel Web UI continuing.");
			server.Start();
			log.Info("Velvarel Web UI continued.");
		}

		protected override void OnShutdown()
		{
			if (server == null) return;

			log.Info("Velvarel Web UI shutting down.");
			server.Stop();
			log.Info("Velvarel Web UI shut down.");
		}

		private static readonly ILog log = LogManager.GetLogger(typeof(WebUIService));
	}
}
