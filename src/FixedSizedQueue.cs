/*
 * Keeps only the newest Limit items. Each Enqueue adds the item at the back, then drops items from
 * the front until the count is within Limit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace OmniaWCMService
{
	public class FixedSizedQueue<T>
	{
		ConcurrentQueue<T> q = new ConcurrentQueue<T>();

		public int Limit { get; set; }

		public void Enqueue(T obj)
		{
			q.Enqueue(obj);
			lock (this)
			{
				while (q.Count > Limit && q.TryDequeue(out T _)) ;
			}
		}

		public void Clear()
		{
			q = new ConcurrentQueue<T>();
		}

		public List<T> ToList()
		{
			return q.ToList();
		}
	}
}
