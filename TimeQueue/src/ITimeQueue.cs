using System;
using System.Collections.Generic;

namespace TimeQueue
{
	/// <summary>
	/// <para>Represents a queue</para>
	/// </summary>
	/// <typeparam name="T">Type of items</typeparam>
	public interface ITimeQueue<T> : System.Collections.Generic.IReadOnlyCollection<T>
	{
		/// <summary>
		/// An item whose age exceeds this value is removed by Update. TimeSpan.MaxValue means items
		/// never expire.
		/// </summary>
		TimeSpan ItemLifetime { get; }
		/// <summary>
		/// Update removes the oldest items while the count is above this value.
		/// </summary>
		int MaxItemCount { get; }
		/// <summary>
		/// Gives each item with its added time, oldest first, so a new queue can be built as a copy
		/// with the same ages.
		/// </summary>
		IReadOnlyCollection<TimeValue<T>> Items { get; }
		/// <summary>
		/// Removes old items if there are any.
		/// </summary>
		void Update();
		/// <summary>
		/// Adds item as last element.
		/// </summary>
		/// <param name="item">Added item.</param>
		/// <param name="update">If true, will immediately update after adding </param>
		void Add(T item, bool update = false);
		/// <summary>
		/// Clears all <see cref="Items"/>.
		/// </summary>
		void Clear();
		/// <summary>
		/// Returns true if queue contains specific <paramref name="item"/>
		/// </summary>
		/// <param name="item">Item to find</param>
		bool Contains(T item);
		/// <summary>
		/// Removes first item.
		/// </summary>
		void RemoveFirst();
	}
}
