using System;
using System.Threading;
using System.Collections;
using PellaLor.Enterprise.MailServer;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise {
    /// <summary>
    /// Summary description for BaseQueue.
    /// </summary>
    internal abstract class BaseQueue: Queue, IDisposable {
        private Thread[] processingThreads;

        private string queueName;

        private readonly object syncObject = new object();

        private bool IsDisposing = false;

        private int counter = 0;

        public abstract void ProcessQueue();

        /// <summary>
        /// Threads start inside the constructor, so ProcessQueue can run before any derived-class
        /// constructor body finishes. Put derived setup in PreQueueInitialization.
        /// </summary>
        public BaseQueue(int threadCount, string queueName) : base() {
            this.queueName = queueName;
            PreQueueInitialization();
            InitializeThreads(threadCount);
        }

        private void InitializeThreads(int threadCount) {
            // snipet of the Monitor: see MSDN
            lock (syncObject) {
                processingThreads = new Thread[threadCount];
                for ( int i = 0; i < threadCount; i++ ) {
                    processingThreads[i] = new Thread(new ThreadStart(ProcessQueue));
                    processingThreads[i].Name = queueName + " processor #" + i;
                    processingThreads[i].Start();
                }
            }
        }

        protected virtual void PreQueueInitialization() {

        }

        /// <summary>
        /// Messages offered after Dispose starts are dropped silently.
        /// </summary>
        public void Enqueue(IMailMessage message) {
            if (IsDisposing) return;

            // snipet of the Monitor: see MSDN
            lock (syncObject) {
                base.Enqueue(message);
                counter++;

                // This is here to prevent the processing queues of being paralyzed. The throttling
                // on the smtp service is a bit aggresive, and i didn't want to do dangerous
                // changes to the message handling pipeline. All helper queues that the smtpsrv have will
                // disapear in future releases and therefore I didn't found it neccesarry to find the root cause of this issue.

                if (counter > 50) {
                    try {
                        for (int i = 0; i < processingThreads.Length; i++) {
                            if (processingThreads[i] == null || !processingThreads[i].IsAlive) {
                                processingThreads[i] = null;
                                processingThreads[i] = new Thread(new ThreadStart(ProcessQueue));
                                processingThreads[i].Name = queueName + " processor #" + i;
                                processingThreads[i].Start();
                            }
                        }
                    } catch (Exception ex) {
                        ExceptionManager.Publish(ex);
                    } finally {
                        counter = 0;
                    }
                }

                // Waiters are woken only on the transition from empty to one item. Waiters wait
                // only while the queue is empty, so later enqueues need no pulse.
                if (Count == 1) {
                    Monitor.PulseAll(syncObject);
                }
            }
        }

        /// <summary>
        /// Blocks until a message is available. It returns null if the dequeued item is not an
        /// IMailMessage or if dequeuing throws.
        /// </summary>
        public IMailMessage Dequeue() {
            IMailMessage retval;

            // snipet of the Monitor: see MSDN
            lock (syncObject) {
                while (Count == 0) {
                    Monitor.Wait(syncObject);
                }

                try {
                    retval = base.Dequeue() as IMailMessage;
                } catch {
                    retval = null;
                }
            }

            return retval;
        }

        #region IDisposable Members

        /// <summary>
        /// Aborts every worker thread without draining the queue, so messages still queued are not
        /// processed.
        /// </summary>
        public void Dispose() {
            IsDisposing = true;
            for (int i = 0; i < processingThreads.Length; i++) {
                processingThreads[i].Abort();
            }
        }

        #endregion
    }
}
