/*
 * Keeps a collection that raises a Reset whenever any item it holds raises PropertyChanged, so
 * bound views refresh on item edits as well as on adds and removes. OnCollectionChanged attaches
 * the handler to added items and detaches it from removed or replaced items before it forwards the
 * event. ClearItems detaches the handler from every item before the items are dropped. The base
 * event is raised on the WPF application dispatcher thread, using a synchronous Invoke when the
 * change comes from another thread, so Application.Current must exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

namespace DorriNor.Controls.Collections
{
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
		/// <summary>
		/// Handler bookkeeping runs on the calling thread before the event is forwarded. Move and
		/// Reset skip it, because a move keeps the same items and a Reset carries no item lists.
		/// </summary>
		protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                this.RegisterPropertyChanged(e.NewItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                this.UnRegisterPropertyChanged(e.OldItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                this.UnRegisterPropertyChanged(e.OldItems);
                this.RegisterPropertyChanged(e.NewItems);
            }
            // Dispatcher.Invoke blocks until the UI thread has raised the event, so changes made
            // by one worker thread reach listeners in order.
            if (System.Threading.Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    base.OnCollectionChanged(e);
                }));

            }
            else
            {
                base.OnCollectionChanged(e);
            }
        }

        /// <summary>
        /// ClearItems raises a Reset, which carries no old items, so handlers must be detached here
        /// while the items are still in the collection. Otherwise cleared items would keep raising
        /// Resets on this collection.
        /// </summary>
        protected override void ClearItems()
        {
            UnRegisterPropertyChanged(this);
            base.ClearItems();
        }

        private void RegisterPropertyChanged(IList items)
        {
            // The foreach casts each element to INotifyPropertyChanged, which T is constrained to,
            // and it skips null entries.
            foreach (INotifyPropertyChanged item in items)
            {
              if (item != null)
	            {
	                    item.PropertyChanged += new PropertyChangedEventHandler(this.Item_PropertyChanged);
	            }
            }
        }

        private void UnRegisterPropertyChanged(IList items)
        {
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged -= new PropertyChangedEventHandler(this.Item_PropertyChanged);
                }
            }
        }

		private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			// A Reset attaches or detaches no handlers in the override, and the override raises it
			// on the UI dispatcher thread.
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
