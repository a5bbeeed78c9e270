/*
 * An abstract base for filters that implements ISPAMfilter with do-nothing defaults, so a derived
 * filter only has to supply its identity members. As a MarshalByRefObject, it can be reached
 * across application domain boundaries through a proxy.
 */
using System;
using System.Collections.Specialized;
using System.Data;

namespace PellaLor.Enterprise.Interface
{
	public abstract class SPAMfilter : MarshalByRefObject, ISPAMfilter
	{
        #region IModule implementations
        public abstract string ModuleShortName { get; }
        public abstract string ModuleDescription { get; }
        public abstract string ModuleFullName { get; }
        public abstract Guid ModuleGUID { get; }
        #endregion

        #region ISPAMfilter implementations

        /// <summary>
        /// The default verdict is adUnspecified, the zero value, so a filter that does not override
        /// this method gives no decision.
        /// </summary>
        public virtual FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties) {
            return FILTER_MESSAGE_RESPONSE.adUnspecified;
        }

        public virtual void ProcessClientMessages(ref IMailMessage message, ref string clientMessage,
            ref StringDictionary filterProperties) { 
        }
        public virtual string FilterAdmin { get { return ""; } }

        /// <summary>
        /// Callers get null here unless the derived filter overrides it, so they must handle a
        /// missing DataSet.
        /// </summary>
        public virtual DataSet GetFilterSettings() { return null; }

		public virtual void SetFilterSettings(DataSet newSettings) {	}

        public virtual DataSet GetFilterStatistics() { return null; }

        /// <summary>
        /// Not virtual, so derived filters cannot override it to release their own resources.
        /// </summary>
        public void Dispose() { }
        #endregion
    }
}
