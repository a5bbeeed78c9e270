namespace PellaLor.Enterprise {
    using System.Threading;
    using System;

	/// <summary>
	/// Worker queue that hands messages blocked by a filter to the mail server and records the
	/// block.
	/// </summary>
	internal class BlockingQueue : BaseQueue {

		public BlockingQueue(int threadCount)
            : base(threadCount, "BlockingQueue") {
		}

        public override void ProcessQueue() {
            try {
                // Runs until the thread is aborted. A null from Dequeue is skipped and the loop
                // polls again.
                while (true) {
                    PellaLor.Enterprise.Interface.IMailMessage mailMsg = Dequeue();

                    if (mailMsg != null) {
                        try {
                            Engine.Current.MailServer.BlockMessage(ref mailMsg);
                            Statistics.Collect.UpdateBlocked(mailMsg.Owner.UniqueID, mailMsg.SenderEmail, mailMsg.BlockedByFilterGUID);
                        }
                        catch (Exception ex) {
                            // A failure on one message is logged and does not stop the worker. The
                            // message is still disposed and counted below.
                            ExceptionManager.Publish(ex);
                        }

                        // The message is disposed only after the mail server and the statistics
                        // have used it.
                        mailMsg.Dispose();
                        mailMsg = null;
                        EnginePerfMon.IncrementCounter(EnginePerfMon.PerfMonCounters.BlockQueueItemProcessed);
                    }
                }
            }
            catch (ThreadAbortException) {
            }
            catch (Exception ex) {
                ExceptionManager.Publish(ex);
            }
        }
	}
}
