/*
 * Receives store events as a pooled, transactional COM+ component and hands them to one shared
 * ExchangeServerClient. OnSyncSave chooses by flags: committed, delivered items go to
 * ProcessMessage, and committed new items whose URL ends in ".eml" go to ProcessClientMessage with
 * the raw flags. Other saves and all deletes are ignored. Database startup, shutdown and timer
 * events become URIs passed to ProcessTimer. Every handler catches and logs all exceptions, so
 * each returns normally and [AutoComplete] votes to commit even when forwarding failed.
 */
using System;
using System.EnterpriseServices;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CDO;

namespace PellaLor.Enterprise.MailServer
{
    [Guid("39AaF165-7EfA-9300-6090-0DD9D8FD64EF")]
    [EventTrackingEnabled(true)]
    [ObjectPooling(MinPoolSize = 5, MaxPoolSize = 20)]
    [Transaction(TransactionOption.Required)]
    [ProgId("PellaLor.SinkProcessor")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ExchangeStoreEventHandler : ServicedComponent, IExStoreSyncEvents, IExStoreSystemEvents
    {
        /// <summary>
        /// Shared by all instances in the process and created on the first event that needs it.
        /// </summary>
        private static ExchangeServerClient _connector = null;

        public ExchangeStoreEventHandler()
        {
        }

        #region IExStoreSyncEvents Members

        [AutoComplete]
        public void OnSyncSave(IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags)
        {
            try
            {
                EVT_SINK_FLAGS flags = (EVT_SINK_FLAGS)lFlags;
                // Tested first, so a committed save that is also delivered goes to ProcessMessage
                // even when its URL ends in ".eml" and the new-item flag is set.
                if (((flags & EVT_SINK_FLAGS.EVT_SYNC_COMMITTED) == EVT_SINK_FLAGS.EVT_SYNC_COMMITTED) && ((flags & EVT_SINK_FLAGS.EVT_IS_DELIVERED) == EVT_SINK_FLAGS.EVT_IS_DELIVERED))
                {
                    if (_connector == null)
                    {
                        _connector = new ExchangeServerClient();
                    }
                    if (_connector != null)
                    {

                        _connector.ProcessMessage(bstrURLItem);

                    }
                }
                else if (bstrURLItem.ToLower().EndsWith(".eml") && ((flags & EVT_SINK_FLAGS.EVT_SYNC_COMMITTED) == EVT_SINK_FLAGS.EVT_SYNC_COMMITTED) && ((flags & EVT_SINK_FLAGS.EVT_NEW_ITEM) == EVT_SINK_FLAGS.EVT_NEW_ITEM))
                {
                    if (_connector == null)
                    {
                        _connector = new ExchangeServerClient();
                    }
                    if (_connector != null)
                    {

                        // Reached only for saves without the delivered flag; an item like "x.EML"
                        // also matches, since the URL is lowercased before the suffix check.
                        _connector.ProcessClientMessage(bstrURLItem, lFlags);

                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The full exception text, stack trace included, is logged under a separate
                    // source name from the connector's "PellaLor" entries.
                    EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(), EventLogEntryType.Error);
                }
                catch { ; } //eventlog can be denied, catch to escape crash

            }

        }

        /// <summary>
        /// Deletes are ignored; with an empty body the method always returns normally, so
        /// [AutoComplete] lets the transaction complete.
        /// </summary>
        [AutoComplete]
        public void OnSyncDelete(IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags)
        {
        }

        #endregion

        #region IExStoreSystemEvents Members

        [AutoComplete]
        public void OnMDBStartUp(string bstrMDBGuid, string bstrMDBName, int lFlags)
        {
            try
            {
                if (_connector == null)
                {
                    _connector = new ExchangeServerClient();
                }
                _connector.ProcessTimer("message://MDBStartup/" + bstrMDBGuid + "/" + bstrMDBName);
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(), EventLogEntryType.Error);
                }
                catch { ; } //eventlog can be denied, catch to escape crash
            }
        }

        [AutoComplete]
        public void OnMDBShutDown(string bstrMDBGuid, int lFlags)
        {
            try
            {
                if (_connector == null)
                {
                    _connector = new ExchangeServerClient();
                }
                // Only the GUID is sent, since this event carries no database name.
                _connector.ProcessTimer("message://MDBShutDown/" + bstrMDBGuid);
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(), EventLogEntryType.Error);
                }
                catch { ; } //eventlog can be denied, catch to escape crash
            }
        }

        [AutoComplete]
        public void OnTimer(string bstrURLItem, int lFlags)
        {
            try
            {
                if (_connector == null)
                {
                    _connector = new ExchangeServerClient();
                }
                // Timer events pass their item URL through unchanged, unlike the startup and
                // shutdown events, which build a URI.
                _connector.ProcessTimer(bstrURLItem);
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(), EventLogEntryType.Error);
                }
                catch { ; } //eventlog can be denied, catch to escape crash
            }
        }

        #endregion


        // Overrides ServicedComponent's, which answers false, so that the pooling set above applies.
        protected override bool CanBePooled() {
            return true;
        }        
    }
}
