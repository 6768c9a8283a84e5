// Stand-in for Android's main looper: the phone's single UI thread. Everything that touches Xamarin.Forms runs here;
// Device.BeginInvokeOnMainThread, timers and `await` continuations (through its SynchronizationContext) post to it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android
{
    internal sealed class UiLoop : SynchronizationContext
    {
        static readonly Lazy<UiLoop> main = new Lazy<UiLoop>(() => new UiLoop());
        public static UiLoop Main => main.Value;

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
            thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;

        public void Post(Action action)
        {
            lock (queue) { queue.Enqueue(action); Monitor.PulseAll(queue); }
        }

        /// <summary>Runs the function on the UI thread and waits for its result (inline when already on it).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsUiThread) return f();
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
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
