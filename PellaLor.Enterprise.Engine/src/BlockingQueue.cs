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
                            Statistics.Collect.UpdateBlocked(mailMsg.Owner.Username, mailMsg.SenderEmail, mailMsg.BlockedByFilterGUID);
                            Engine.Current.MailServer.BlockMessage(mailMsg);
                        }
                        catch (Exception ex) {
                            // A failure on one message is logged and does not stop the worker. The
                            // message is still counted below.
                            ExceptionManager.Publish(ex);
                        }

                        // The mail server module moves the message on its own thread and disposes
                        // it there, so it is not disposed here.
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
