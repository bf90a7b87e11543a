using System.Collections;
using System.Collections.Generic;

namespace Welronix.Collection
{
	/// <summary>
	/// Tells whether a node's data is the one searched for (Node.FindNode and FindNodes).
	/// </summary>
	public interface INodeComparer<T>
	{
		bool Equals(T data);
	}

	/// <summary>
	/// A named, searchable dictionary of one domain.
	/// </summary>
	public interface IWelronixDictionary<K, V>
	{
		string Domain { get; }
		string Name { get; }
		IEnumerable<KeyValuePair<K, V>> Search(string query, bool b);
	}

	/// <summary>
	/// Double-ended queue. PopFront and PopBack return default(T) when it is empty.
	/// </summary>
	public class Deque<T> : IEnumerable<T>
	{
		private readonly LinkedList<T> items = new LinkedList<T>();

		public int Count { get { return items.Count; } }

		public void PushFront(T item)
		{
			items.AddFirst(item);
		}

		public void PushBack(T item)
		{
			items.AddLast(item);
		}

		public T PopFront()
		{
			if (items.Count == 0)
				return default(T);
			T item = items.First.Value;
			items.RemoveFirst();
			return item;
		}

		public T PopBack()
		{
			if (items.Count == 0)
				return default(T);
			T item = items.Last.Value;
			items.RemoveLast();
			return item;
		}

		public void Clear()
		{
			items.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Thread-safe list. Enumeration walks a copy, so items may be added or removed meanwhile.
	/// </summary>
	public class ConcurrentList<T> : IEnumerable<T>
	{
		private readonly List<T> items = new List<T>();

		public int Count { get { lock (items) return items.Count; } }

		public void Add(T item)
		{
			lock (items) items.Add(item);
		}

		public bool Remove(T item)
		{
			lock (items) return items.Remove(item);
		}

		public void Clear()
		{
			lock (items) items.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			lock (items) return new List<T>(items).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
