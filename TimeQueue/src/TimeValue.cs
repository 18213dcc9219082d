using System;

namespace TimeQueue
{
	/// <summary>
	/// <para>Represent a struct that contains value and it's date</para>
	/// </summary>
	/// <typeparam name="T">Value type.</typeparam>
	public struct TimeValue<T>
	{
		/// <summary>
		/// Contains time when element was added.
		/// </summary>
		public readonly DateTime Time;
		/// <summary>
		/// Contains value.
		/// </summary>
		public readonly T Value;

		/// <summary>
		/// Creates a <see cref="TimeValue{T}"/> with <paramref name="value"/> and <paramref name="time"/>.
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="time">Time</param>
		public TimeValue(T value, DateTime time)
		{
			// Both fields are readonly, so an item's time cannot change after it is added. Its age
			// depends only on this value.
			Time = time;
			Value = value;
		}
	}
}
