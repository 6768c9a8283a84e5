// Stand-in for Android's main looper: the phone's single UI thread. Everything that touches Xamarin.Forms runs here;
// Device.BeginInvokeOnMainThread, timers and `await` continuations (through its SynchronizationContext) post to it.
// Work runs in the execution context it was posted from, so it keeps its app's phone (Owner) and data folder; work
// that an app posts after its phone quit is dropped, as Android ends a closed app's process.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android
{
    internal sealed class UiLoop : SynchronizationContext
    {
        static readonly Lazy<UiLoop> main = new Lazy<UiLoop>(() => new UiLoop());
        public static UiLoop Main => main.Value;

        /// <summary>The phone whose app the calling code belongs to; flows with the work it starts.</summary>
        public static readonly AsyncLocal<Phone> Owner = new AsyncLocal<Phone>();

        readonly Queue<Action> queue = new Queue<Action>();
        readonly Thread thread;
        bool busy;

        /// <summary>Called on the UI thread each time the queue has drained (the phone re-renders then).</summary>
        public Action Idle;
        /// <summary>Called on the UI thread with an exception a work item threw (the loop goes on).</summary>
        public Action<Exception> Error = e => Console.Error.WriteLine("[phone] unhandled exception on the UI thread: " + e);

        UiLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "phone UI thread" };
            using (ExecutionContext.SuppressFlow()) thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Queues work of the calling app: dropped once its phone has quit, unless `keep` (the phone's own work).</summary>
        public void Post(Action action, bool keep = false)
        {
            var owner = Owner.Value;
            var context = ExecutionContext.Capture();
            Action item = () =>
            {
                if (!keep && owner != null && owner.HasQuit) return;
                if (context == null) action(); else ExecutionContext.Run(context, _ => action(), null);
            };
            lock (queue) { queue.Enqueue(item); Monitor.PulseAll(queue); }
        }

        /// <summary>Runs the function on the UI thread and waits for its result (inline when already on it).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsUiThread) return f();
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } }, true);
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>Waits until the queue is empty and nothing runs (the idle handler included). False on timeout.</summary>
        public bool WaitDrained(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (queue)
            {
                while (queue.Count > 0 || busy)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || IsUiThread) return false;
                    Monitor.Wait(queue, left);
                }
                return true;
            }
        }

        void Run()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action next;
                bool idle = false;
                lock (queue)
                {
                    while (queue.Count == 0) { busy = false; Monitor.PulseAll(queue); Monitor.Wait(queue); }
                    busy = true;
                    next = queue.Dequeue();
                }
                try { next(); } catch (Exception e) { Error?.Invoke(e); }
                lock (queue) idle = queue.Count == 0;
                if (idle && Idle != null)
                    try { Idle(); } catch (Exception e) { Error?.Invoke(e); }
            }
        }
    }
}
