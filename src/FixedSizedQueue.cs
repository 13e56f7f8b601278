/*
 * A queue that drops its oldest items on enqueue so it never holds more than a set count.
 */
using System.Collections.Generic;

public class FixedSizedQueue<T> : Queue<T>
{
    private readonly int _maxQueueSize;
    private readonly object _syncRoot = new object();

    public FixedSizedQueue(int maxQueueSize)
    {
        this._maxQueueSize = maxQueueSize;
    }
    /// <summary>
    /// This hides Queue.Enqueue and does not override it, so trimming happens only when called
    /// through this type; with a limit of 3, a fourth item evicts the first.
    /// </summary>
    public new void Enqueue(T item)
    {
        lock (_syncRoot)
        {
            base.Enqueue(item);
            while (base.Count > _maxQueueSize)
            {
                Dequeue();
            }
        }
    }
}
