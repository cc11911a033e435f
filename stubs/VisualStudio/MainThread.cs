// Stands in for Visual Studio's main (UI) thread: one thread that runs what is posted to it, in order.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Stubs.VisualStudio
{
    public sealed class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> m_queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public Thread Thread { get; }

        public JoinableTaskContext JoinableTaskContext { get; private set; }

        public MainThread()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "Visual Studio main thread" };
            Thread.Start();
            Send(_ =>
            {
                // Visual Studio's main thread is a COM thread. Off Windows, COM is the stand-in's native
                // ole32 beside this assembly (loaded by path, so that Mono finds it by its name later).
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var folder = System.IO.Path.GetDirectoryName(new Uri(typeof(MainThread).Assembly.CodeBase).LocalPath);
                    dlopen(System.IO.Path.Combine(folder, "libole32.so"), 0x102);
                }
                CoInitializeEx(IntPtr.Zero, 2);
                // ThreadHelper keeps the context and the UI thread in private members that Visual
                // Studio sets at its start.
                JoinableTaskContext = new JoinableTaskContext(Thread, this);
                typeof(ThreadHelper).GetField("_joinableTaskContextCache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, JoinableTaskContext);
                typeof(ThreadHelper).GetMethod("SetUIThread", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }, null);
        }

        [System.Runtime.InteropServices.DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);

        [System.Runtime.InteropServices.DllImport("ole32")]
        private static extern int CoInitializeEx(IntPtr reserved, uint flags);

        public override void Post(SendOrPostCallback d, object state) => m_queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try { d(s); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }, state);
                done.Wait();
            }
            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs an async operation as Visual Studio runs its work: started on the main thread, the
        /// caller blocked until it is done.
        /// </summary>
        public T Run<T>(Func<Task<T>> work)
        {
            var result = new TaskCompletionSource<T>();
            Post(async _ =>
            {
                try { result.SetResult(await work()); }
                catch (Exception ex) { result.SetException(ex); }
            }, null);
            return result.Task.GetAwaiter().GetResult();
        }

        public void Run(Func<Task> work) => Run(async () => { await work(); return true; });

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in m_queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }
    }
}
