/*
 * Finds filter types (ISPAMfilter implementations) in the engine's assembly directory, fixes the
 * order they run in, and drives each worker of this queue through that chain. The first queue to
 * initialise fills the static GUID-to-location table and the processing order under a lock. Each
 * worker then builds its own list in that order from the shared instance cache. For every dequeued
 * message, the worker calls the filters in turn until one returns something other than
 * adUnspecified, and that response decides whether the message goes to the engine for blocking or
 * is disposed here.
 */
namespace PellaLor.Enterprise {
    using System.Collections.Specialized;
    using System.Collections;
    using System.Threading;
    using System;
    using System.IO;

    /// <summary>
    /// Worker queue that runs each message through the filters in the configured order. The workers
    /// use the engine's instance of each filter, so that settings changed through the engine apply.
    /// </summary>
    internal class ProcessingQueue : BaseQueue {

        /// <summary>
        /// Holds the DLL's full path and the type name inside it, which is all FilterFactory needs
        /// to build a new instance later.
        /// </summary>
        public struct ISPAMfilterAssemblyInfo {
            public string   Filename;
            public string   ISPAMfilterType;

            public ISPAMfilterAssemblyInfo(string filename, string typename) {
                this.Filename = filename;
                this.ISPAMfilterType = typename;
            }
        }

        /// <summary>
        /// Keys are module GUIDs in "D" form (hyphens, no braces). The comparer ignores case, so a
        /// GUID written in another letter case still matches. Only LoadFilters writes to it.
        /// </summary>
        static Hashtable    FilterAssemblyInfo              = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
        /// <summary>
        /// GUID strings in run order. Each worker builds its chain from this list.
        /// </summary>
        static ArrayList    FilterProcessingOrder           = new ArrayList();
        /// <summary>
        /// Holds one shared filter object per GUID, created on demand by GetFilterByGUID. The
        /// synchronized wrapper covers single reads and writes, and an explicit lock guards the
        /// check-then-add.
        /// </summary>
        static Hashtable    SingleFilterInstances           = Hashtable.Synchronized(new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer()));

        /// <summary>
        /// Probes every *.dll in the assembly path and creates each valid type once, only to read
        /// its ModuleGUID; that instance is then dropped. When two types report the same GUID, the
        /// first one found is kept. A type that throws while being created is skipped silently,
        /// while a file that fails as a whole is logged at Medium level and the scan goes on.
        /// </summary>
        static void LoadFilters() {
            FileInfo[] fia  = (new DirectoryInfo(Framework.AssemblyPath)).GetFiles("*.dll");
            FilterFactory filterfact            = new FilterFactory();

            foreach (FileInfo fi in fia) {
                try {
                    string[]      typenames             = filterfact.ValidTypeNames(fi.FullName);

                    foreach (string typename in typenames) {
                        try {
                            PellaLor.Enterprise.Interface.ISPAMfilter inst = filterfact.CreateInstance(fi.FullName, typename);

                            if (inst != null) {
                                if (!FilterAssemblyInfo.ContainsKey(inst.ModuleGUID.ToString("D")))
                                    FilterAssemblyInfo.Add(inst.ModuleGUID.ToString("D"), new ISPAMfilterAssemblyInfo(fi.FullName, typename));
                            }
                        }
                        catch {
                        }
                    }
                }
                catch (Exception ex) {
                    ExceptionManager.Publish(ex, ExceptionLogLevel.Medium);
                }
            }

            // The list is rebuilt from scratch, so loading again does not duplicate entries.
            FilterProcessingOrder.Clear();

            {

                {
                    string[]                filterOrder         = Configuration.FilterOrder;

                    for (int i = 0; i < filterOrder.Length; i++) {
                        // Braces are stripped because the configuration may write GUIDs as
                        // "{...}", while the table keys have none.
                        string  guid    = filterOrder[i].Replace("{", "").Replace("}", "");

                        if (FilterAssemblyInfo.ContainsKey(guid)) {
                            // Configuration.FilterOrder is already in position order, so a position
                            // past the current end (a configured filter that is not loaded came
                            // before) is appended.
                            if (i < FilterProcessingOrder.Count)
                                FilterProcessingOrder.Insert(i, guid);
                            else
                                FilterProcessingOrder.Add(guid);
                        }
                    }

                    // Loaded filters that the configuration does not mention run after the
                    // configured ones, in hash table order. The comparison is lowercased to match
                    // the table's case-insensitive keys, so a configured GUID in upper case is not
                    // added a second time.
                    foreach (String key in FilterAssemblyInfo.Keys) {
                        int k;

                        for (k = 0; k < FilterProcessingOrder.Count; k++) {
                            if (key.ToLower() == FilterProcessingOrder[k].ToString().ToLower())
                                break;
                        }

                        if (k >= FilterProcessingOrder.Count)
                            FilterProcessingOrder.Add(key);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shared instance for a GUID and creates it on the first call. For an unknown
        /// GUID the unboxing cast throws, and the empty catch turns that into null; any failure in
        /// the factory also gives null. The first, unlocked check is the fast path for later calls.
        /// </summary>
        public static PellaLor.Enterprise.Interface.ISPAMfilter GetFilterByGUID(string filterGUID) {
            try {
                if (SingleFilterInstances.ContainsKey(filterGUID))
                    return SingleFilterInstances[filterGUID] as PellaLor.Enterprise.Interface.ISPAMfilter;
                else {
                    ISPAMfilterAssemblyInfo info = (ISPAMfilterAssemblyInfo)FilterAssemblyInfo[filterGUID];
                    lock (SingleFilterInstances.SyncRoot) {
                        // Another caller may have made the instance while this one waited.
                        if (SingleFilterInstances.ContainsKey(filterGUID))
                            return SingleFilterInstances[filterGUID] as PellaLor.Enterprise.Interface.ISPAMfilter;
                        FilterFactory filterfact    = new FilterFactory();
                        PellaLor.Enterprise.Interface.ISPAMfilter instance       = filterfact.CreateInstance(info.Filename, info.ISPAMfilterType);
                        SingleFilterInstances.Add(filterGUID, instance);
                        return instance;
                    }
                }
            }
            catch {
            }

            return null;
        }

        /// <summary>
        /// Builds new instances rather than the shared ones from GetFilterByGUID, so changes made
        /// to them do not reach running workers. The array follows hash table order, not the
        /// processing order.
        /// </summary>
        public static PellaLor.Enterprise.Interface.ISPAMfilter[] GetLoadedFilters() {
            ArrayList                               retArr      = new ArrayList();
            FilterFactory                           filterfact  = new FilterFactory();

            foreach (DictionaryEntry de in FilterAssemblyInfo) {
                retArr.Add(filterfact.CreateInstance(((ISPAMfilterAssemblyInfo)de.Value).Filename, ((ISPAMfilterAssemblyInfo)de.Value).ISPAMfilterType));
            }

            return retArr.ToArray(typeof(PellaLor.Enterprise.Interface.ISPAMfilter)) as PellaLor.Enterprise.Interface.ISPAMfilter[];
        }

        /// <summary>
        /// Also returns a new instance on every call, and null when the GUID is not in the table.
        /// </summary>
        public static PellaLor.Enterprise.Interface.ISPAMfilter GetFilterInstance(String filterGUID) {
            FilterFactory   filterfact  = new FilterFactory();

            if (FilterAssemblyInfo.ContainsKey(filterGUID)) {
                return filterfact.CreateInstance(((ISPAMfilterAssemblyInfo)FilterAssemblyInfo[filterGUID]).Filename, ((ISPAMfilterAssemblyInfo)FilterAssemblyInfo[filterGUID]).ISPAMfilterType);
            }

            return null;
        }

        public ProcessingQueue(int threadCount)
            : base(threadCount, "ProcessingQueue") {
		}

		/// <summary>
		/// Loading runs only while the table is empty and under its lock, so queues that initialise
		/// together scan the directory once. If a scan finds nothing, the next initialisation scans
		/// again.
		/// </summary>
		protected override void PreQueueInitialization() {
			lock(FilterAssemblyInfo.SyncRoot)	{
				if (FilterAssemblyInfo.Count == 0)
					LoadFilters();
			}

			base.PreQueueInitialization();
		}

		/// <summary>
		/// The chain is built once when the worker starts, so filters loaded later or a changed
		/// order do not reach a worker that is already running.
		/// </summary>
		public override void ProcessQueue() {
            ArrayList               filters     = new ArrayList();

            // A filter that fails to instantiate (GetFilterByGUID gives null) is left out of this
            // worker's chain.
            for (int i = 0; i < FilterProcessingOrder.Count; i++) {
                string guid = FilterProcessingOrder[i].ToString();

                if (FilterAssemblyInfo.ContainsKey(guid)) {
                    try {
                        PellaLor.Enterprise.Interface.ISPAMfilter filter = GetFilterByGUID(guid);
                        if (filter != null)
                            filters.Add(filter);
                    }
                    catch (Exception ex) {
                        ExceptionManager.Publish(ex, ExceptionLogLevel.Important);
                    }
                }
            }

            while (true) {
                try {
                    // A null result gets one immediate retry before the loop starts over.
                    PellaLor.Enterprise.Interface.IMailMessage mailMsg   = Dequeue();
                    
					if (mailMsg == null)
						mailMsg = Dequeue();
                
					if (mailMsg == null)
						continue;
                
					PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE frep         = PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adUnspecified;

                    for (int i = 0; i < filters.Count; i++) {
                        PellaLor.Enterprise.Interface.ISPAMfilter         filter      = filters[i] as PellaLor.Enterprise.Interface.ISPAMfilter;
                        // Settings are fetched for each filter and each message. Both the message
                        // and the settings are passed by ref, so a filter may replace either one.
                        StringDictionary      filterConfig    = Engine.Current.GetFilterProperties(filter.ModuleGUID.ToString("D"), ref mailMsg);

                        try {
                            // If the filter throws, frep keeps the value it had before the call.
                            // That value is always adUnspecified here, because any other value has
                            // already ended the loop, so the next filter still runs.
                            frep    = filter.FilterMessage(ref mailMsg, ref filterConfig);
                        }
                        catch (ThreadAbortException) {
                            return;
                        }
                        catch (Exception ex) {
                            ExceptionManager.Publish(ex);
                        }

                        // Counted for every filter that ran, including one that threw.
                        Statistics.Collect.UpdateProcessed(mailMsg.Owner.Username, mailMsg.SenderEmail, filter.ModuleGUID.ToString("D"));

                        if (frep != PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adUnspecified) {
                            mailMsg.BlockedByFilterGUID = filter.ModuleGUID.ToString("D");
                            // Example: a filter with short name "X" that answers adBlock writes
                            // "X::adBlock::" followed by its GUID.
                            mailMsg.SetHeader("X-SEM-FILTER-STATUS", filter.ModuleShortName + "::" + Enum.GetName(typeof(PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE), frep) + "::" + filter.ModuleGUID.ToString("D"));
                            break;
                        }
                    }

                    ExceptionManager.PublishMessage("Message processed: " + mailMsg.Subject);

                    // Only adBlock passes the message on without this worker disposing it.
                    // adIgnore, adUnspecified (no filter answered) and any other response end with
                    // Dispose here.
                    if (PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adBlock == frep)
                        Engine.Current.BlockMessage(mailMsg);
                    else {
                        if (PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adIgnore == frep)
                            Statistics.Collect.UpdateIgnored(mailMsg.Owner.Username, mailMsg.SenderEmail, mailMsg.BlockedByFilterGUID);

                        mailMsg.Dispose();
                        ExceptionManager.PublishMessage("Message ignored: " + mailMsg.Subject);
                    }

                    // Counted once per message, whatever the outcome.
                    EnginePerfMon.IncrementCounter(EnginePerfMon.PerfMonCounters.InboundQueueItemProcessed);
                    mailMsg = null;
                }
                catch (ThreadAbortException) {
                    break;
                }
                catch (Exception ex) {
                    ExceptionManager.Publish(ex);
                }
            }
        }

    }
}
