/*
 * Base class for view models that provides property change notification, a settable dispatcher
 * service and a disposed flag. Dispose(bool) only sets that flag, and derived classes override it.
 */
using System;
using System.ComponentModel;

namespace Velvarel.Node.Application
{
	public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual string DisplayName { get; set; }

		public IDispatcherService DispatcherService { get; set; }

		protected bool IsDisposed { get; private set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			IsDisposed = true;
		}

		protected void OnPropertyChanged(string propertyName)
		{
			// Copying the delegate means that a handler removed on another thread between the
			// check and the call can't cause a null reference.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Assigns and raises PropertyChanged every time, even when the new value equals the old
		/// one.
		/// </summary>
		protected void SetProperty<T>(ref T field, T value, string propertyName)
		{
			field = value;
			OnPropertyChanged(propertyName);
		}
	}
}
