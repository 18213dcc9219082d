/*
 * Stores each item with the UTC time it was added, in a concurrent first-in-first-out queue.
 * Update first drops items from the front that are older than ItemLifetime, then drops more from
 * the front until Count is at most MaxItemCount. Items only expire when Update runs, either called
 * directly or through Add with update set to true.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TimeQueue
{
	public class ConcurrentTimeQueue<T> : ITimeQueue<T>
	{
		private ConcurrentQueue<TimeValue<T>> _list;
		private readonly object _updateLock = new object();

		/// <summary>
		/// Copies the source's items with their original timestamps, so they age from when they
		/// entered the source rather than from this copy.
		/// </summary>
		public ConcurrentTimeQueue(ITimeQueue<T> queue) : this(queue.ItemLifetime, queue.MaxItemCount)
		{
			_list = new ConcurrentQueue<TimeValue<T>>(queue.Items);
		}
		public ConcurrentTimeQueue() : this(System.TimeSpan.MaxValue, int.MaxValue) { }
		public ConcurrentTimeQueue(int maxItemsCount) : this(System.TimeSpan.MaxValue, maxItemsCount) { }
		public ConcurrentTimeQueue(System.TimeSpan itemsLifetime) : this(itemsLifeTime: itemsLifetime, maxItemsCount: int.MaxValue) { }
		public ConcurrentTimeQueue(System.TimeSpan itemsLifeTime, int maxItemsCount)
		{
			_list = new ConcurrentQueue<TimeValue<T>>();
			ItemLifetime = itemsLifeTime;
			MaxItemCount = maxItemsCount;
		}

		public void Update()
		{
			// One Update runs at a time: two passes that peek the same expired front item would
			// otherwise both remove a front item, and the second one would drop a newer item.
			lock (_updateLock)
			{
				var time = System.DateTime.UtcNow;
				while (_list.Count > 0)
				{
					TimeValue<T> item;
					// Stops at the first item that has not expired, because later items were added
					// later; with a 5-second lifetime, an item added 7 seconds ago is removed.
					if (_list.TryPeek(out item) && time - item.Time > ItemLifetime)
						RemoveFirst();
					else
						break;
				}
				// With MaxItemCount 3 and 5 items, the two oldest are removed.
				while (_list.Count > 0 && _list.Count > MaxItemCount && TryRemoveFirst()) { }
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _list.Select(elem => elem.Value).GetEnumerator();
		}

		public void Add(T item) => Add(item, false);
		public void Add(T item, bool update)
		{
			_list.Enqueue(new TimeValue<T>(item, System.DateTime.UtcNow));
			if (update)
				Update();
		}
		public void Clear()
		{
			_list = new ConcurrentQueue<TimeValue<T>>();
		}
		public bool Contains(T item)
		{
			return _list.Any(elem => EqualityComparer<T>.Default.Equals(elem.Value, item));
		}
		public void RemoveFirst()
		{
			_list.TryDequeue(out _);
		}
		public bool TryRemoveFirst()
		{
			return _list.TryDequeue(out _);
		}

		public int Count => _list.Count;
		public System.TimeSpan ItemLifetime { get; }
		public int MaxItemCount { get; }
		public IReadOnlyCollection<TimeValue<T>> Items => _list;
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
