using System.Collections.Generic;

namespace Ec2ConfigLibrary.Ipc
{
    /// <summary>
    /// A queue that several threads may fill while one thread empties it.
    /// </summary>
    public class ThreadSafeQueue<T>
    {
        private readonly Queue<T> queue = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Takes every queued item at once, in queue order, and leaves the queue empty.
        /// </summary>
        public IEnumerable<T> DequeueAll()
        {
            lock (queue)
            {
                T[] items = queue.ToArray();
                queue.Clear();
                return items;
            }
        }
    }
}
