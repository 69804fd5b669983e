// Part of the phone stand-in: the app's main thread, a single thread that runs posted work in order, as Android's main
// looper does. Device.BeginInvokeOnMainThread and every await on this thread post here.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace AndroidDevice
{
    public sealed class MainThread : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private int _pending;
        private long _lastWorkTicks = Environment.TickCount64;

        public MainThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        /// <summary>
        /// Milliseconds since the last queued work ended, or 0 while some is queued or running.
        /// </summary>
        public long IdleMilliseconds => Volatile.Read(ref _pending) > 0 ? 0 : Environment.TickCount64 - Interlocked.Read(ref _lastWorkTicks);

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; its exception is thrown here.
        /// </summary>
        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == _thread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                }, null);
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("E/AndroidRuntime: FATAL EXCEPTION: main {0}", ex);
                }
                Interlocked.Exchange(ref _lastWorkTicks, Environment.TickCount64);
                Interlocked.Decrement(ref _pending);
            }
        }
    }
}
