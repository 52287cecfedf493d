using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading;

namespace DorriNor.Controls.Collections
{
    /// <summary>
    /// An ObservableCollection that may be filled from a worker thread. Change events are raised
    /// on the thread that created the collection (the UI thread for a list bound to a view), and
    /// the caller waits until they have been handled there.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public AsyncObservableCollection()
        {
        }

        public AsyncObservableCollection(IEnumerable<T> list)
            : base(list)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                base.OnCollectionChanged(e);
            }
            else
            {
                _synchronizationContext.Send(state => base.OnCollectionChanged(e), null);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                base.OnPropertyChanged(e);
            }
            else
            {
                _synchronizationContext.Send(state => base.OnPropertyChanged(e), null);
            }
        }
    }
}
