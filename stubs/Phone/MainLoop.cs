// Part of the phone stand-in: the one UI thread. It runs what is posted to it and counts the
// async void operations in flight, so the phone reads its next command only when the app is idle.
using System.Collections.Concurrent;
using System.Threading;

namespace Phone
{
    public class MainLoop : SynchronizationContext
    {
        public static new readonly MainLoop Current = new MainLoop();

        readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        int inFlight;

        public Thread Thread { get; private set; }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void OperationStarted() => Interlocked.Increment(ref inFlight);

        public override void OperationCompleted() => Interlocked.Decrement(ref inFlight);

        public void Attach()
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
        }

        /// <summary>
        /// Runs posted work until nothing is queued and no async void operation is in flight;
        /// an exception of the app ends the run, as it ends the app on a phone.
        /// </summary>
        public void RunUntilIdle()
        {
            while (queue.Count > 0 || Volatile.Read(ref inFlight) > 0)
            {
                if (queue.TryTake(out var work, 50))
                    work.callback(work.state);
            }
        }
    }
}
