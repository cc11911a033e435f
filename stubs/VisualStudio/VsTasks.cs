// Stands in for Visual Studio's task scheduler service (SVsTaskSchedulerService) and its IVsTask objects,
// over .NET tasks: UI-thread contexts run on the stand-in's main thread, the others on the thread pool.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// Runs IVsTask bodies as .NET tasks. Creating a task gives an unstarted VsTask; Start waits
    /// for its parent VsTasks and then runs the body on the scheduler its context maps to. A
    /// completion source gives a task whose outcome is set from outside. Unlike Visual Studio,
    /// UI-thread contexts of every priority go to the one main-thread scheduler, with no ordering
    /// by priority.
    /// </summary>
    public sealed class VsTaskScheduler : IVsTaskSchedulerService, IVsTaskSchedulerService2, SVsTaskSchedulerService
    {
        private readonly MainThread m_mainThread;

        public VsTaskScheduler(MainThread mainThread)
        {
            m_mainThread = mainThread;
        }

        internal TaskScheduler SchedulerFor(uint context)
        {
            switch ((__VSTASKRUNCONTEXT)context)
            {
                case __VSTASKRUNCONTEXT.VSTC_BACKGROUNDTHREAD:
                case __VSTASKRUNCONTEXT.VSTC_BACKGROUNDTHREAD_LOW_IO_PRIORITY:
                    return TaskScheduler.Default;
                case __VSTASKRUNCONTEXT.VSTC_CURRENTCONTEXT:
                    return SynchronizationContext.Current == m_mainThread ? MainThreadScheduler : TaskScheduler.Default;
                default:
                    return MainThreadScheduler;
            }
        }

        private TaskScheduler m_mainThreadScheduler;

        private TaskScheduler MainThreadScheduler
        {
            get
            {
                if (m_mainThreadScheduler == null)
                {
                    m_mainThread.Send(_ => m_mainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext(), null);
                }
                return m_mainThreadScheduler;
            }
        }

        public object GetAsyncTaskContext() => m_mainThread.JoinableTaskContext;

        public object GetTaskScheduler(uint context) => SchedulerFor(context);

        public IVsTask CreateTask(uint context, IVsTaskBody pTaskBody) => CreateTaskEx(context, 0, pTaskBody, null);

        /// <summary>
        /// The options argument is ignored here, as in the other Ex methods, unlike Visual Studio,
        /// which acts on the task creation options.
        /// </summary>
        public IVsTask CreateTaskEx(uint context, uint options, IVsTaskBody pTaskBody, object pAsyncState) =>
            new VsTask(this, context, pTaskBody, pAsyncState, new IVsTask[0]);

        public IVsTask ContinueWhenAllCompleted(uint context, uint dwTasks, IVsTask[] pDependentTasks, IVsTaskBody pTaskBody) =>
            ContinueWhenAllCompletedEx(context, dwTasks, pDependentTasks, 0, pTaskBody, null);

        public IVsTask ContinueWhenAllCompletedEx(uint context, uint dwTasks, IVsTask[] pDependentTasks, uint options, IVsTaskBody pTaskBody, object pAsyncState)
        {
            var task = new VsTask(this, context, pTaskBody, pAsyncState, pDependentTasks.Take((int)dwTasks).ToArray());
            task.Start();
            return task;
        }

        public IVsTaskCompletionSource CreateTaskCompletionSource() => new VsTaskCompletionSource(this, null);

        public IVsTaskCompletionSource CreateTaskCompletionSourceEx(uint options, object AsyncState) => new VsTaskCompletionSource(this, AsyncState);
    }

    public sealed class VsTask : IVsTask, Microsoft.VisualStudio.Shell.IVsTaskJoinableTask, Microsoft.VisualStudio.Shell.IVsTaskEvents
    {
        private readonly VsTaskScheduler m_scheduler;
        private readonly uint m_context;
        private readonly IVsTaskBody m_body;
        private readonly IVsTask[] m_parents;
        private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        private readonly TaskCompletionSource<object> m_result = new TaskCompletionSource<object>();
        private int m_started;

        internal VsTask(VsTaskScheduler scheduler, uint context, IVsTaskBody body, object asyncState, IVsTask[] parents)
        {
            m_scheduler = scheduler;
            m_context = context;
            m_body = body;
            m_parents = parents;
            AsyncState = asyncState;
        }

        /// <summary>
        /// A task whose outcome is set from outside (by a completion source).
        /// </summary>
        internal VsTask(VsTaskScheduler scheduler, object asyncState) : this(scheduler, 0, null, asyncState, new IVsTask[0])
        {
            m_started = 1;
        }

        internal Task<object> Task => m_result.Task;

        internal void SetResult(object result) => m_result.TrySetResult(result);
        internal void SetCanceled() => m_result.TrySetCanceled();
        internal void SetFaulted(Exception error) => m_result.TrySetException(error);

        public void Start()
        {
            if (Interlocked.Exchange(ref m_started, 1) == 1)
            {
                return;
            }
            // Only parents that are this stub's VsTask are waited on. Any other IVsTask in the
            // list is passed to the body without waiting for it.
            var parents = m_parents.OfType<VsTask>().Select(p => (System.Threading.Tasks.Task)p.Task).ToArray();
            var ready = parents.Length == 0 ? System.Threading.Tasks.Task.CompletedTask : System.Threading.Tasks.Task.WhenAll(parents).ContinueWith(_ => { }, TaskScheduler.Default);
            ready.ContinueWith(_ =>
            {
                if (m_cancel.IsCancellationRequested)
                {
                    m_result.TrySetCanceled();
                    return;
                }
                try
                {
                    m_body.DoWork(this, (uint)m_parents.Length, m_parents, out var result);
                    m_result.TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    m_result.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    m_result.TrySetException(ex);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, m_scheduler.SchedulerFor(m_context));
        }

        public IVsTask ContinueWith(uint context, IVsTaskBody pTaskBody) => ContinueWithEx(context, 0, pTaskBody, null);

        public IVsTask ContinueWithEx(uint context, uint options, IVsTaskBody pTaskBody, object pAsyncState)
        {
            var next = new VsTask(m_scheduler, context, pTaskBody, pAsyncState, new IVsTask[] { this });
            next.Start();
            return next;
        }

        public void Cancel()
        {
            m_cancel.Cancel();
            if (m_body == null)
            {
                m_result.TrySetCanceled();
            }
        }

        public object GetResult()
        {
            Wait();
            return m_result.Task.Result;
        }

        public void AbortIfCanceled()
        {
            if (m_cancel.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        public void Wait() => WaitEx(Timeout.Infinite, 0);

        public bool WaitEx(int millisecondsTimeout, uint options)
        {
            try
            {
                return m_result.Task.Wait(millisecondsTimeout);
            }
            catch (AggregateException) when (m_result.Task.IsCompleted)
            {
                return true;
            }
        }

        public CancellationToken CancellationToken => m_cancel.Token;

        /// <summary>
        /// This is empty here, so the joinable task is not linked to this task, unlike Visual
        /// Studio.
        /// </summary>
        public void AssociateJoinableTask(object joinableTask)
        {
        }

        // Visual Studio raises these around blocking waits on the main thread; nothing waits so here.
        public event EventHandler OnBlockingWaitBegin { add { } remove { } }
        public event EventHandler OnBlockingWaitEnd { add { } remove { } }
        public event EventHandler<Microsoft.VisualStudio.Shell.BlockingTaskEventArgs> OnMarkedAsBlocking { add { } remove { } }

        public bool IsFaulted => m_result.Task.IsFaulted;
        public bool IsCompleted => m_result.Task.IsCompleted;
        public bool IsCanceled => m_result.Task.IsCanceled;
        public object AsyncState { get; }
        public string Description { get; set; }
    }

    public sealed class VsTaskCompletionSource : IVsTaskCompletionSource
    {
        private readonly VsTask m_task;

        internal VsTaskCompletionSource(VsTaskScheduler scheduler, object asyncState)
        {
            m_task = new VsTask(scheduler, asyncState);
        }

        public IVsTask Task => m_task;
        public void SetResult(object result) => m_task.SetResult(result);
        public void SetCanceled() => m_task.SetCanceled();
        public void SetFaulted(int hr) => m_task.SetFaulted(System.Runtime.InteropServices.Marshal.GetExceptionForHR(hr));
        /// <summary>
        /// This is empty here, so the added task is not linked to the completion source's task.
        /// </summary>
        public void AddDependentTask(IVsTask pTask)
        {
        }
    }
}
