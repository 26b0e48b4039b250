/*
 * A bounded first-in, first-out queue that raises collection-change events, for example so a bound
 * list can follow it. Every change to the inner queue happens under one lock. Each method reads
 * the handler inside that lock and calls it only after the lock is released, so subscribers never
 * run while the lock is held. A single Enqueue reports exact Remove and Add changes. EnqueueRange,
 * Clear and SetQueueLimit report one Reset instead.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace RaceAbsViewMvvm.Models
{
    public class ObservableQueue<T> : INotifyCollectionChanged, IEnumerable<T>
    {
        private readonly Queue<T> queue = new Queue<T>();
        /// <summary>
        /// When a new item makes the count exceed this limit, the oldest item is dropped, so the
        /// 101st Enqueue under the default discards the first item.
        /// </summary>
        private int queueLimit = 100; // Default limit
        private readonly object lockobj = new object();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void Enqueue(T item)
        {
            NotifyCollectionChangedEventHandler handler;
            T removedItem = default(T);
            bool itemRemoved = false;

            lock (lockobj)
            {
                queue.Enqueue(item);
                if (queue.Count > queueLimit)
                {
                    removedItem = queue.Dequeue();
                    itemRemoved = true;
                }
                handler = CollectionChanged;
            }

            if (handler == null)
            {
                return;
            }

            if (itemRemoved)
            {
                // The dropped item was at the front of the queue, so index 0 is given. The Remove
                // is raised before the Add, which lets a listener drop its first entry before
                // appending the new one.
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItem, 0));
            }
            handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        public void EnqueueRange(IEnumerable<T> items)
        {
            if (items == null) return;

            NotifyCollectionChangedEventHandler handler;
            lock (lockobj)
            {
                foreach (var item in items)
                {
                    queue.Enqueue(item);
                    if (queue.Count > queueLimit)
                    {
                        // Items dropped here raise no event of their own. With 100 items and a
                        // limit of 100, a range of 5 drops the five oldest and raises one Reset.
                        queue.Dequeue();
                    }
                }
                handler = CollectionChanged;
            }

            if (handler != null)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public T Dequeue()
        {
            T dequeuedItem;
            NotifyCollectionChangedEventHandler handler;
            lock (lockobj)
            {
                // On an empty queue this throws InvalidOperationException before any event is
                // raised.
                dequeuedItem = queue.Dequeue();
                handler = CollectionChanged;
            }

            if (handler != null)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, dequeuedItem, 0));
            }
            return dequeuedItem;
        }

        public void Clear()
        {
            NotifyCollectionChangedEventHandler handler;
            lock (lockobj)
            {
                queue.Clear();
                handler = CollectionChanged;
            }

            if (handler != null)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void SetQueueLimit(int limit)
        {
            // A lower limit drops the oldest items at once, so the queue keeps to it from now on.
            NotifyCollectionChangedEventHandler handler;
            lock (lockobj)
            {
                queueLimit = limit;
                // Lowering the limit from 100 to 60 with 100 items removes the 40 oldest, then
                // raises one Reset.
                while (queue.Count > queueLimit)
                {
                    queue.Dequeue();
                }
                handler = CollectionChanged;
            }

            if (handler != null)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Enumerates a copy taken under the lock, so items enqueued meanwhile on another thread
        /// do not break the enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            lock (lockobj)
            {
                return new List<T>(queue).GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator uses the same snapshot as the generic one.
            return GetEnumerator();
        }
    }

}
