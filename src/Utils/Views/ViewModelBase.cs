/*
 * A base for view models that raise PropertyChanged, can mute that event, and marshal work onto
 * the form's thread through a SynchronizationContext the owning form must assign. Derived classes
 * implement ViewReady and ViewClosing and extend ReleaseManagedResources.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Pelritro.Jaltelio.Commissining.App.Utils.Extensions;

namespace Pelritro.Jaltelio.Commissining.App.Utils.Views
{
	public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
	{
        public abstract void ViewReady(Form form);

		public abstract void ViewClosing();

		private bool _propertyChangedNotifyEnabled = true;

		public event PropertyChangedEventHandler PropertyChanged;

        public bool FormIsClosing;

        public void SuspendPropertyChangedNotify()
		{
			_propertyChangedNotifyEnabled = false;
		}

		public void ResumePropertyChangedNotify()
		{
			_propertyChangedNotifyEnabled = true;
		}

		private SynchronizationContext _syncContext;

		public SynchronizationContext SyncContext
		{
			get
			{
				// Reading this before it is assigned, or after disposal clears it, throws instead
				// of returning null, so Post fails at once.
				if (_syncContext.IsNull()) throw new InvalidOperationException("SyncContext cannot be null. You must be sure that the parent Forms will fill this property.");
				return _syncContext;
			}
			set { _syncContext = value; }
		}

		/// <summary>
		/// Post queues the callback on the context and returns without waiting for it.
		/// </summary>
		public void Post(SendOrPostCallback d)
		{
			SyncContext.Post(d, null);
		}

		public void Post(SendOrPostCallback d, object state)
		{
			SyncContext.Post(d, state);
		}

        protected void OnPropertyChanged(string propertyName)
        {
	        // Changes raised while muted are dropped, not queued. After resuming, they must be
	        // raised again if the view needs them.
	        if (!_propertyChangedNotifyEnabled) return;
            var handler = PropertyChanged;
			handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Unmanaged cleanup runs on both paths. Managed cleanup runs only from Dispose(), not from
		/// the finalizer.
		/// </summary>
		private void Dispose(bool disposing)
		{
			ReleaseUnmanagedResources();
			if (disposing)
			{
				ReleaseManagedResources();
			}
		}

		protected virtual void ReleaseUnmanagedResources()
		{
			// free native resources here if there are any.
		}

		protected virtual void ReleaseManagedResources()
		{
			// free any managed objects here
			_syncContext = null;
		}

		~ViewModelBase()
		{
			Dispose(false);
		}
	}
}
