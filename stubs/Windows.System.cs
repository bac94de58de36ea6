// Stand-in for Windows on Linux: a UI thread's queue; work queued on it runs on the pool.
namespace Windows.System;

public delegate void DispatcherQueueHandler();

public sealed class DispatcherQueue
{
    public bool TryEnqueue(DispatcherQueueHandler callback) => ThreadPool.QueueUserWorkItem(_ => callback());
}
