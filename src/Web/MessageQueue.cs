/*
 * Runs queued actions one at a time, in the order they were queued, on a loop that the constructor
 * starts. Enqueue adds an action and releases the semaphore once, so the number of successful
 * waits matches the number of actions queued. The loop waits, dequeues and runs each action in
 * turn; Dispose cancels the wait, which ends the loop.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Threading;

namespace WelriFen.Extension.Web
{
    [Export(typeof(IMessageQueue))]
    internal class MessageQueue : IMessageQueue, IDisposable
    {
        private readonly CancellationTokenSource CancelToken;
        private readonly ConcurrentQueue<Action> TaskQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Counts actions queued but not yet taken; it starts at zero, so the loop blocks until the
        /// first Enqueue.
        /// </summary>
        private readonly SemaphoreSlim Signal = new SemaphoreSlim(0);

        [ImportingConstructor]
        internal MessageQueue()
        {
            
            CancelToken = new CancellationTokenSource();
            
            StartConsumer();
        }

        public void Enqueue(Action task)
        {
            TaskQueue.Enqueue(task);
            Signal.Release();
        }

        public void Dispose()
        {
            CancelToken.Cancel();
        }

        private void StartConsumer()
        {
            // Not awaited, so the constructor returns while the loop waits for its first signal.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                while (!CancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // A cancelled wait ends the loop; an action that fails is dropped and the
                        // next one runs.
                        await Signal.WaitAsync(CancelToken.Token);
                        
                        TaskQueue.TryDequeue(out Action task);
                        
                        task();    
                    }
                    catch (OperationCanceledException) when (CancelToken.IsCancellationRequested)
                    {
                        // Only a cancellation caused by Dispose ends the loop.
                        break; 
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }
}
