using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace TimeQueue
{
	/// <summary>
	/// <para>Basic implementation for <see cref="ITimeQueue{T}"/>.</para>
	/// </summary>
	public class TimeQueue<T> : ITimeQueue<T>
	{
		private readonly LinkedList<TimeValue<T>> _list;

		/// <summary>
		/// Creates an instance of <see cref="TimeQueue{T}"/> by copying parameters from <paramref name="queue"/>.
		/// </summary>
		/// <param name="queue"></param>
		public TimeQueue(ITimeQueue<T> queue) : this(queue.ItemLifetime, queue.MaxItemCount)
		{
			// The chained constructor sets lifetime and limit, and then the list is rebuilt from
			// the source items. Their timestamps and order are kept, so copied items expire on the
			// source's schedule.
			_list = new LinkedList<TimeValue<T>>(queue.Items);
		}
		/// <summary>
		/// Creates infinite queue.
		/// </summary>
		public TimeQueue() : this(TimeSpan.MaxValue, int.MaxValue) { }
		/// <summary>
		/// Creates queue with <paramref name="maxItemsCount"/> max items.
		/// </summary>
		/// <param name="maxItemsCount">Max count of items.</param>
		public TimeQueue(int maxItemsCount) : this(TimeSpan.MaxValue, maxItemsCount) { }
		/// <summary>
		/// Creates queue with <paramref name="itemsLifetime"/> items lifetime.
		/// </summary>
		/// <param name="itemsLifetime">Lifetime of elements</param>
		public TimeQueue(TimeSpan itemsLifetime) : this(itemLifeTime: itemsLifetime, maxItemCount: int.MaxValue) { }
		/// <summary>
		/// Creates queue with <paramref name="itemLifeTime"/> items lifetime, and <paramref name="maxItemCount"/> max count of items.
		/// </summary>
		/// <param name="itemLifeTime">Items lifetime</param>
		/// <param name="maxItemCount">Max count of items</param>
		public TimeQueue(TimeSpan itemLifeTime, int maxItemCount)
		{
			_list = new LinkedList<TimeValue<T>>();
			ItemLifetime = itemLifeTime;
			MaxItemCount = maxItemCount;
		}

		/// <summary>
		/// Removing old items.
		/// </summary>
		public void Update()
		{
			var time = System.DateTime.UtcNow;
			// New items always go to the end with the current UTC time, so the first node is the
			// oldest and the loop can stop at the first item that is not expired. With
			// TimeSpan.MaxValue no age exceeds the lifetime, so nothing is removed here. With a
			// lifetime of 5 seconds, an item added 7 seconds ago is removed.
			while (_list.Count > 0 && time - _list.First.Value.Time > ItemLifetime)
				RemoveFirst();
			// The count pass runs after the age pass and drops the oldest items first. With a
			// limit of 3 and 5 items, the first two are removed. A limit of zero or less empties
			// the queue.
			while (_list.Count > 0 && _list.Count > MaxItemCount)
				RemoveFirst();
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			return _list.Select(e => e.Value).GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Adds item to the end of the queue.
		/// </summary>
		/// <param name="item">Item to add.</param>
		/// <param name="update">Update this <see cref="TimeQueue{T}"/> after adding new element. (False by default)</param>
		public void Add(T item, bool update = false)
		{
			// The timestamp is taken here in UTC, and Update measures age against UtcNow. The two
			// must use the same clock for ages to be right.
			_list.AddLast(new TimeValue<T>(item, System.DateTime.UtcNow));
			if (update)
				Update();
		}
		/// <summary>
		/// Removes all items from this queue.
		/// </summary>
		public void Clear()
		{
			_list.Clear();
		}
		/// <summary>
		/// Returns true if this queue contains <paramref name="item"/>
		/// </summary>
		public bool Contains(T item)
		{
			return _list.Any(e => EqualityComparer<T>.Default.Equals(e.Value, item));
		}
		/// <summary>
		/// Removes first element from the queue.
		/// </summary>
		public void RemoveFirst()
		{
			_list.RemoveFirst();
		}

		/// <summary>
		/// Returns the amount of elements in this queue.
		/// </summary>
		public virtual int Count => _list.Count;
		/// <summary>
		/// Returns an item lifetime.
		/// </summary>
		public TimeSpan ItemLifetime { get; }
		/// <summary>
		/// Returns max amount of items.
		/// </summary>
		public int MaxItemCount { get; }
		/// <summary>
		/// Returns current items.
		/// </summary>
		public IReadOnlyCollection<TimeValue<T>> Items => _list;
	}
}
