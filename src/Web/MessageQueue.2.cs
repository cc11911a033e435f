using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Threading;

namespace WelriFen.Extension.Web
{
    [Export(typeof(IMessageQueue))]
    class MessageQueue : IMessageQueue, IDisposable
    {
        /// <summary>
        /// Single source for the consumer's lifetime; after Dispose, queued actions are no longer
        /// run.
        /// </summary>
        private readonly CancellationTokenSource CancelToken;
        private readonly ConcurrentQueue<Action> TaskQueue = new ConcurrentQueue<Action>();
        private readonly SemaphoreSlim Signal = new SemaphoreSlim(0);

        [ImportingConstructor]
        internal MessageQueue()
        {
            this.CancelToken = new CancellationTokenSource();
            this.StartConsumer();
        }

        public void Enqueue(Action task)
        {
            this.TaskQueue.Enqueue(task);
            // One Release per Enqueue keeps the semaphore count equal to the queue length, so each
            // wake-up finds exactly one action.
            this.Signal.Release();
        }

        public void Dispose()
        {
            CancelToken.Cancel();
        }

        private void StartConsumer()
        {
            // Consumer runs on the joinable task factory, so actions run in order, one at a time.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                while (!CancelToken.IsCancellationRequested)
                {
                    try
                    {
                        await this.Signal.WaitAsync(CancelToken.Token);
                        TaskQueue.TryDequeue(out var task);
                        // An exception from an action other than cancellation is not caught here
                        // and ends the loop, so later actions would not run.
                        task();
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            });
        }
    }
}
