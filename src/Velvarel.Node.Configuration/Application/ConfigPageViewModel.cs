/*
 * Base for one configuration page. It holds the page's valid, applicable, enabled and selected
 * flags and reports changes through plain events, property-change notices or both. Only derived
 * pages can set Valid and Applicable. Each page must supply EvaluateContext, which runs whenever
 * the model reports that its nodes changed. Overridable members with fixed defaults let a page opt
 * into blocking, progress display, custom captions and close confirmation.
 */
using Velvarel.Node.Application.Properties;
using System;

namespace Velvarel.Node.Application
{
	public abstract class ConfigPageViewModel : ViewModelBase
	{
		public const string EnabledPropertyName = "Enabled";
		public const string SelectedPropertyName = "Selected";
		public const string BusyMessagePropertyName = "BusyMessage";
		public const string ShowCustomerSelectionPropertyName = "ShowCustomerSelection";

		/// <summary>
		/// Backing flags for the four state properties. Each setter acts only when the value really
		/// changes, so writing the same value again raises nothing.
		/// </summary>
		private bool valid;
		private bool applicable;
		private bool enabled;
		private bool selected;

		/// <summary>
		/// Delegate fields behind the custom event accessors. OnStateChanged and
		/// OnCloseDisplayNameChanged read these fields directly to raise the events.
		/// </summary>
		private EventHandler validChanged;
		private EventHandler applicableChanged;
		private EventHandler enabledChanged;
		private EventHandler closeDisplayNameChanged;

		/// <summary>
		/// Starts as the resource default. The setter replaces it and notifies even when the new
		/// text equals the old.
		/// </summary>
		private string busyMessage = Resources.BusyMessage;

		public ConfigPageViewModel(IMachineConfigModel model)
		{
			Model = model;
			// A null model is accepted but leaves the page unsubscribed, so node changes never
			// reach EvaluateContext. ShowCustomerSelection and GetEffectiveFreeSpace read Model
			// and need it set.
			if (Model != null)
			{
				Model.ModelDiscoveryCompleted += ModelDiscoveryCompleted;
				Model.NodesChanged += ModelNodesChanged;
			}
		}

		public event EventHandler ValidChanged
		{
			// Lock-free subscribe: combine with the delegate just read and install the result only
			// if the field still holds that delegate. If another thread changed it meanwhile,
			// CompareExchange returns the newer value and the loop retries with it, so no
			// concurrent add or remove is lost.
			add
			{
				EventHandler handler = this.validChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Combine(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.validChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
			remove
			{
				EventHandler handler = this.validChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Remove(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.validChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
		}

		public event EventHandler ApplicableChanged
		{
			add
			{
				EventHandler handler = this.applicableChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Combine(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.applicableChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
			remove
			{
				EventHandler handler = this.applicableChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Remove(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.applicableChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
		}

		public event EventHandler EnabledChanged
		{
			add
			{
				EventHandler handler = this.enabledChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Combine(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.enabledChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
			remove
			{
				EventHandler handler = this.enabledChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Remove(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.enabledChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
		}

		public event EventHandler CloseDisplayNameChanged
		{
			add
			{
				EventHandler handler = this.closeDisplayNameChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Combine(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.closeDisplayNameChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
			remove
			{
				EventHandler handler = this.closeDisplayNameChanged;
				EventHandler newHandler;
				do
				{
					newHandler = handler;
					EventHandler newEvent = (EventHandler)System.Delegate.Remove(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref this.closeDisplayNameChanged, newEvent, newHandler);
				}
				while (handler != newHandler);
			}
		}

		public bool Valid
		{
			get
			{
				return valid;
			}

			// Raises ValidChanged only, with no property-change notice, unlike Enabled.
			protected set
			{
				if (valid != value)
				{
					valid = value;
					OnStateChanged(validChanged);
				}
			}
		}

		public bool Applicable
		{
			get
			{
				return applicable;
			}

			protected set
			{
				if (applicable != value)
				{
					applicable = value;
					OnStateChanged(applicableChanged);
				}
			}
		}

		public bool Enabled
		{
			get
			{
				return enabled;
			}

			// Raises both the Enabled property notice and EnabledChanged. ConfigPageListViewModel
			// hooks EnabledChanged to refresh the activation command's can-execute state.
			set
			{
				if (enabled != value)
				{
					enabled = value;
					OnPropertyChanged(EnabledPropertyName);
					OnStateChanged(enabledChanged);
				}
			}
		}

		public bool Selected
		{
			get
			{
				return selected;
			}

			set
			{
				if (selected != value)
				{
					selected = value;
					OnPropertyChanged(SelectedPropertyName);
				}
			}
		}

		public bool ShowCustomerSelection
		{
			get
			{
				// True only when the model reports the logged-in user type as Customer. This class
				// raises no change notice for it.
				return Model.LoggedInUserType == Control.Client.Model.OrganizationType.Customer;
			}
		}

		public IViewModelCommand Activate { get; set; }

		/// <summary>
		/// Overridable defaults: no blocking, moving back allowed, no progress handling or content,
		/// empty captions, and close confirmation shown.
		/// </summary>
		public virtual bool BlockingOnCanProceed
		{
			get
			{
				return false;
			}
		}

		public virtual bool BlockingOnActivated
		{
			get
			{
				return false;
			}
		}

		public virtual bool AllowMovePrevious
		{
			get
			{
				return true;
			}
		}

		public virtual bool HandlesProgress
		{
			get
			{
				return false;
			}
		}

		public virtual string BusyMessage
		{
			get
			{
				return busyMessage;
			}

			set
			{
				busyMessage = value;
				OnPropertyChanged(BusyMessagePropertyName);
			}
		}

		public virtual ViewModelBase ProgressContent
		{
			get
			{
				return null;
			}
		}

		public virtual string CloseDisplayName
		{
			get
			{
				return string.Empty;
			}
		}

		public virtual string MoveNextDisplayName
		{
			get
			{
				return string.Empty;
			}
		}

		public virtual bool DisplayCloseConfirmation
		{
			get
			{
				return true;
			}
		}

		protected IMachineConfigModel Model { get; private set; }

		/// <summary>
		/// The default gate for moving on is just Valid.
		/// </summary>
		public virtual bool CanProceed()
		{
			return Valid;
		}

		public virtual void OnNavigatingAway(NavigationDirection direction)
		{
		}

		public virtual void OnActivated()
		{
		}

		/// <summary>
		/// Subscribed to the model in the constructor. When a DispatcherService is set, the handler
		/// is handed to it; otherwise the handler runs directly on the raising thread.
		/// </summary>
		public void ModelDiscoveryCompleted(object sender, EventArgs e)
		{
			if (DispatcherService != null)
			{
				DispatcherService.Invoke(new EventHandler(ModelDiscoveryCompletedHandler), sender, e);
				return;
			}
			ModelDiscoveryCompletedHandler(sender, e);
		}

		protected virtual void ModelDiscoveryCompletedHandler(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Every node change re-evaluates the page; an override that skips the base call loses
		/// that.
		/// </summary>
		protected virtual void ModelNodesChanged(object sender, EventArgs e)
		{
			EvaluateContext();
		}

		protected abstract void EvaluateContext();

		/// <summary>
		/// Lets a derived page announce a new CloseDisplayName. Copying the delegate to a local
		/// keeps it from turning null between the check and the call.
		/// </summary>
		protected void OnCloseDisplayNameChanged()
		{
			EventHandler handler = closeDisplayNameChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Returns free space plus space already contributed. For example, 200 free and 50
		/// contributed gives 250, while a reported free space of 0 returns long.MaxValue instead.
		/// </summary>
		protected long GetEffectiveFreeSpace()
		{
			// MaxValue if free space on volume is reported as 0, since drive error is > 10 TB.
			if (Model.ContributionVolumeFreeSpace == 0)
			{
				return long.MaxValue;
			}

			// Contribution size not included in free space calculation.
			return Model.ContributionVolumeFreeSpace + Model.ContributedSpace;
		}

		/// <summary>
		/// Receives the field's value as an argument, so the delegate is read once and stays
		/// non-null between check and call.
		/// </summary>
		private void OnStateChanged(EventHandler handler)
		{
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
