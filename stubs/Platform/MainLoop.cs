// Stand-in for the Android main (UI) thread's looper: one loop that runs posted work in order, with
// its own SynchronizationContext so awaits inside main-thread work come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Xamarin.Forms
{
    public sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        int threadId = -1;

        public bool IsOnLoop => Thread.CurrentThread.ManagedThreadId == threadId;

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsOnLoop)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        /// <summary>
        /// Runs the loop on the calling thread until cancelled. An exception escaping posted work
        /// is printed, as a crash report would be, and the loop goes on.
        /// </summary>
        public void Run(CancellationToken cancel)
        {
            threadId = Thread.CurrentThread.ManagedThreadId;
            SetSynchronizationContext(this);
            try
            {
                foreach (var (callback, state) in queue.GetConsumingEnumerable(cancel))
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[crash] " + e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
