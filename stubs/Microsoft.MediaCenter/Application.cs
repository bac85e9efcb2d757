// Stand-in for the media-centre host's application thread (Microsoft.MediaCenter.UI.Application):
// one dispatcher thread, run by the host, that carries out deferred calls in the order they
// fall due; workers run on their own threads and report back on the dispatcher.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.MediaCenter.UI
{
    public static class Application
    {
        private static readonly object queueLock = new object();
        private static readonly List<KeyValuePair<DateTime, KeyValuePair<DeferredHandler, object>>> queue = new List<KeyValuePair<DateTime, KeyValuePair<DeferredHandler, object>>>();
        private static Thread applicationThread;
        private static bool running;

        public static bool IsApplicationThread
        {
            get { return Thread.CurrentThread == applicationThread; }
        }

        public static void DeferredInvoke(DeferredHandler method, object args)
        {
            DeferredInvoke(method, args, TimeSpan.Zero);
        }

        public static void DeferredInvoke(DeferredHandler method, object args, TimeSpan delay)
        {
            lock (queueLock)
            {
                DateTime due = DateTime.UtcNow + delay;
                int index = queue.FindLastIndex(entry => entry.Key <= due) + 1;
                queue.Insert(index, new KeyValuePair<DateTime, KeyValuePair<DeferredHandler, object>>(due, new KeyValuePair<DeferredHandler, object>(method, args)));
                Monitor.PulseAll(queueLock);
            }
        }

        /// <summary>
        /// Runs worker on a thread of its own, then notify on the application thread.
        /// </summary>
        public static void DeferredInvokeOnWorkerThread(DeferredHandler worker, DeferredHandler notify, object args)
        {
            new Thread(() =>
            {
                try
                {
                    worker(args);
                    DeferredInvoke(notify, args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Worker failed: " + e);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The host's part: makes the calling thread the application thread and carries out the
        /// deferred calls until Stop.
        /// </summary>
        public static void Run()
        {
            applicationThread = Thread.CurrentThread;
            running = true;
            while (true)
            {
                KeyValuePair<DeferredHandler, object> call;
                lock (queueLock)
                {
                    while (running)
                    {
                        TimeSpan wait = queue.Count == 0 ? TimeSpan.FromSeconds(1) : queue[0].Key - DateTime.UtcNow;
                        if (wait <= TimeSpan.Zero)
                        {
                            break;
                        }
                        Monitor.Wait(queueLock, wait);
                    }
                    if (!running)
                    {
                        return;
                    }
                    call = queue[0].Value;
                    queue.RemoveAt(0);
                }
                try
                {
                    call.Key(call.Value);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Deferred call failed: " + e);
                }
            }
        }

        public static void Stop()
        {
            lock (queueLock)
            {
                running = false;
                queue.Clear();
                Monitor.PulseAll(queueLock);
            }
        }
    }
}
