using System.Collections.Generic;

namespace GALVETIX.Audio.Utils
{
	/// <summary>
	/// Sync queue.
	/// </summary>
	internal class SyncQueue<T>
	{
		/// <summary>
		/// Inner queue.
		/// </summary>
		private Queue<T> m_innerQueue = new Queue<T>();
		/// <summary>
		/// Sync object.
		/// </summary>
		private object m_syncObject = new object();

		
		/// <summary>
		/// Sync object.
		/// </summary>
		public object SyncObject
		{
			// Exposed so callers can hold the lock across several calls, such as checking Count
			// and then dequeuing, without another thread taking the item.
			get { return m_syncObject; }
		}

		/// <summary>
		/// Count.
		/// </summary>
		public int Count
		{
			get
			{
				lock (m_syncObject)
				{
					return m_innerQueue.Count;
				}
			}
		}


		/// <summary>
		/// Put.
		/// </summary>
		/// <param name="item">Value.</param>
		public void Enqueue(T item)
		{
			lock (m_syncObject)
			{
				m_innerQueue.Enqueue(item);
			}
		}

		/// <summary>
		/// Get.
		/// </summary>
		/// <returns>Value.</returns>
		public T Dequeue()
		{
			lock (m_syncObject)
			{
				// Throws InvalidOperationException when the queue is empty.
				return m_innerQueue.Dequeue();
			}
		}

		/// <summary>
		/// Clear.
		/// </summary>
		public void Clear()
		{
			lock (m_syncObject)
			{
				m_innerQueue.Clear();
			}
		}
	}
}
