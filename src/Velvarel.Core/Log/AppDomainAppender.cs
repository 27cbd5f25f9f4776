using System;

using log4net.Appender;
using log4net.Core;

namespace Velvarel.Core.Log
{
	/// <summary>
	/// Creates a log appender specific to the current AppDomain. The standard
	/// technique of multiple processes attempting to append to the same file
	/// fails because log4net acquires an exclusive lock on the file. This
	/// class is used to log messages across AppDomain boundaries.
	/// </summary>
	public class AppDomainAppender : MarshalByRefObject, IBulkAppender, IOptionHandler
	{
		#region Fields (3)

		private IAppender appender;
		private IBulkAppender bulkAppender;
		private IOptionHandler optionHandler;

		#endregion Fields

		#region Constructors (1)

		/// <summary>
		/// Either interface may be missing on the wrapped appender; the matching calls then throw
		/// NotSupportedException.
		/// </summary>
		public AppDomainAppender(IAppender appender)
		{
			this.appender = appender;
			this.bulkAppender = appender as IBulkAppender;
			this.optionHandler = appender as IOptionHandler;
		}

		#endregion Constructors

		#region Properties (1)

		/// <summary>
		/// The name lives on the wrapped appender, so both see one value.
		/// </summary>
		public string Name
		{
			get { return appender.Name; }
			set { appender.Name = value; }
		}

		#endregion Properties

		#region Methods (5)

		// Public Methods (4) 

		public void ActivateOptions()
		{
            if (optionHandler != null)
            {
                optionHandler.ActivateOptions();
            }
            else
            {
                throw new NotSupportedException();
            }
		}

		public void Close()
		{
			appender.Close();
		}

        public void DoAppend(LoggingEvent loggingEvent)
		{
			appender.DoAppend(loggingEvent);
		}

        public void DoAppend(LoggingEvent[] loggingEvents)
		{
			if (bulkAppender != null)
			{
				bulkAppender.DoAppend(loggingEvents);
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		#endregion Methods

		/// <summary>
		/// A null lease means the remoting proxy never expires, so other AppDomains can keep
		/// logging through it for the life of the process.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
