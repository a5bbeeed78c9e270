/*
 * Feeds engine activity into Windows performance counters. InitializePerfMon starts a low-priority
 * background thread, which creates the counter category if it is missing, opens one writable
 * counter for each of four definitions and stores them in a shared table keyed by enum value.
 * Until that thread sets the initialized flag, IncrementCounter and DecrementCounter return at
 * once, so calls made earlier are dropped, not queued. UnInitializePerfMon closes the counters,
 * empties the table and removes the category from the machine.
 */
using System;
using System.Collections;

namespace PellaLor.Enterprise
{
	internal class EnginePerfMon
	{
        /// <summary>
        /// Each value is a single bit, so callers may OR several together, and the update methods
        /// test each bit on its own. Only four flags get a counter below.
        /// AddToBlockQueueMilliseconds and ProcessTimeMilliseconds have no table entry, so a call
        /// that passes only those changes nothing.
        /// </summary>
        [Flags]
        public enum PerfMonCounters {
            InboundQueueSize = 0x0002,
            BlockQueueSize = 0x0004,
            InboundQueueItemProcessed = 0x0008,
            BlockQueueItemProcessed = 0x0010,
            AddToBlockQueueMilliseconds = 0x0020,
            ProcessTimeMilliseconds = 0x0040
        }


        /// <summary>
        /// Set last inside the lock in InternalInitializePerfMon and read without a lock by the
        /// update methods.
        /// </summary>
        private static bool        initialized  = false;
        /// <summary>
        /// Maps a PerfMonCounters value to its open PerformanceCounter. It is shared by every
        /// thread that updates counters.
        /// </summary>
        private static Hashtable   counters     = new Hashtable(4);

        private static System.Threading.Thread setupThread;

        /// <summary>
        /// When Configuration.Perfmon is false nothing starts, initialized stays false, and every
        /// counter call is a no-op. The thread is a background thread, so it does not keep the
        /// process alive at exit.
        /// </summary>
        public static void InitializePerfMon() {
			//Enable performance monitor
			if (Configuration.Perfmon) {
				setupThread = new System.Threading.Thread(new System.Threading.ThreadStart(EnginePerfMon.InternalInitializePerfMon));
				setupThread.Priority = System.Threading.ThreadPriority.BelowNormal;
				setupThread.IsBackground = true;
				setupThread.Start();
			}
		}

		/// <summary>
		/// The category is created only when it is absent, so an existing category keeps its own
		/// counter set. Each counter is then opened only if the category contains it, and the
		/// update methods skip any counter that is not in the table.
		/// </summary>
		public static void InternalInitializePerfMon() {
            if (initialized)
                return;
            
            lock(typeof(PerfMonCounters)) {
                if (!System.Diagnostics.PerformanceCounterCategory.Exists("SEM Engine")) {
                    // All four definitions go into one collection because the counters of a
                    // category are fixed when the category is created.
                    System.Diagnostics.CounterCreationDataCollection coll  = new System.Diagnostics.CounterCreationDataCollection();
                    System.Diagnostics.CounterCreationData cd              = new System.Diagnostics.CounterCreationData();

                    cd.CounterName = "Inboud Queue Size";
                    cd.CounterHelp = "Queue size of the queue containing items ready for processing";
                    cd.CounterType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;
                    coll.Add(cd);

                    cd             = new System.Diagnostics.CounterCreationData();
                    cd.CounterName = "Block Queue Size";
                    cd.CounterHelp = "Queue size of the queue containing items ready to be blocked";
                    cd.CounterType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;
                    coll.Add(cd);

                    cd             = new System.Diagnostics.CounterCreationData();
                    cd.CounterName = "Processed";
                    cd.CounterHelp = "Mails processed pr. second";
                    // RateOfCountsPerSecond32 displays the change per second between samples, so
                    // each Increment adds one event. The two queue-size counters are
                    // NumberOfItems32 and display the raw value, so they only stay accurate when
                    // every Increment is matched by a Decrement.
                    cd.CounterType = System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32;
                    coll.Add(cd);

                    cd             = new System.Diagnostics.CounterCreationData();
                    cd.CounterName = "Blocked";
                    cd.CounterHelp = "Mails blocked pr. second";
                    cd.CounterType = System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32;
                    coll.Add(cd);

                    System.Diagnostics.PerformanceCounterCategory.Create("SEM Engine", "PellaLor Exchange Module Engine Performance Data", coll);
                }

                // "." is the local machine. The last constructor argument, false, opens the
                // counter for writing, and "SEM" is the instance name that all four counters
                // share.
                if (System.Diagnostics.PerformanceCounterCategory.CounterExists("Inboud Queue Size", "SEM Engine", "."))
                    counters.Add(PerfMonCounters.InboundQueueSize, new System.Diagnostics.PerformanceCounter("SEM Engine", "Inboud Queue Size", "SEM", false));

                if (System.Diagnostics.PerformanceCounterCategory.CounterExists("Block Queue Size", "SEM Engine", "."))
                    counters.Add(PerfMonCounters.BlockQueueSize, new System.Diagnostics.PerformanceCounter("SEM Engine", "Block Queue Size", "SEM", false));

                if (System.Diagnostics.PerformanceCounterCategory.CounterExists("Processed", "SEM Engine", "."))
                    counters.Add(PerfMonCounters.InboundQueueItemProcessed, new System.Diagnostics.PerformanceCounter("SEM Engine", "Processed", "SEM", false));

                if (System.Diagnostics.PerformanceCounterCategory.CounterExists("Blocked", "SEM Engine", "."))
                    counters.Add(PerfMonCounters.BlockQueueItemProcessed, new System.Diagnostics.PerformanceCounter("SEM Engine", "Blocked", "SEM", false));

                // Set only after the table is filled, so an update method that sees the flag also
                // sees the counters.
                initialized = true;
            }
        }

        /// <summary>
        /// Counters are closed under the table's lock before the category is deleted, so a later
        /// InitializePerfMon recreates the category from the definitions above. initialized stays
        /// true, but the table is empty, so the ContainsKey checks turn updates into no-ops.
        /// </summary>
        public static void UnInitializePerfMon() {
            lock (counters) {
                System.Collections.IDictionaryEnumerator ide = counters.GetEnumerator();

                while (ide.MoveNext())
                    ((System.Diagnostics.PerformanceCounter)ide.Value).Close();

                counters.Clear();
            }
            System.Diagnostics.PerformanceCounterCategory.Delete("SEM Engine");
        }

        /// <summary>
        /// Each of the four bits is checked separately. For example, BlockQueueSize |
        /// BlockQueueItemProcessed (0x0004 | 0x0010 = 0x0014) increments both counters. A bit whose
        /// counter was not opened is skipped by ContainsKey.
        /// </summary>
        public static void IncrementCounter(PerfMonCounters counter) {
            if (!initialized) return;

            if ((counter & PerfMonCounters.BlockQueueItemProcessed) == PerfMonCounters.BlockQueueItemProcessed && counters.ContainsKey(PerfMonCounters.BlockQueueItemProcessed))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.BlockQueueItemProcessed]).Increment();

            if ((counter & PerfMonCounters.BlockQueueSize) == PerfMonCounters.BlockQueueSize && counters.ContainsKey(PerfMonCounters.BlockQueueSize))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.BlockQueueSize]).Increment();

            if ((counter & PerfMonCounters.InboundQueueItemProcessed) == PerfMonCounters.InboundQueueItemProcessed && counters.ContainsKey(PerfMonCounters.InboundQueueItemProcessed))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.InboundQueueItemProcessed]).Increment();

            if ((counter & PerfMonCounters.InboundQueueSize) == PerfMonCounters.InboundQueueSize && counters.ContainsKey(PerfMonCounters.InboundQueueSize))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.InboundQueueSize]).Increment();
        }

        /// <summary>
        /// Uses the same bit tests as IncrementCounter but calls Decrement. On a rate counter this
        /// lowers the running count.
        /// </summary>
        public static void DecrementCounter(PerfMonCounters counter) {
            if (!initialized) return;

            if ((counter & PerfMonCounters.BlockQueueItemProcessed) == PerfMonCounters.BlockQueueItemProcessed && counters.ContainsKey(PerfMonCounters.BlockQueueItemProcessed))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.BlockQueueItemProcessed]).Decrement();

            if ((counter & PerfMonCounters.BlockQueueSize) == PerfMonCounters.BlockQueueSize && counters.ContainsKey(PerfMonCounters.BlockQueueSize))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.BlockQueueSize]).Decrement();

            if ((counter & PerfMonCounters.InboundQueueItemProcessed) == PerfMonCounters.InboundQueueItemProcessed && counters.ContainsKey(PerfMonCounters.InboundQueueItemProcessed))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.InboundQueueItemProcessed]).Decrement();

            if ((counter & PerfMonCounters.InboundQueueSize) == PerfMonCounters.InboundQueueSize && counters.ContainsKey(PerfMonCounters.InboundQueueSize))
                ((System.Diagnostics.PerformanceCounter)counters[PerfMonCounters.InboundQueueSize]).Decrement();
        }
 
	}
}
