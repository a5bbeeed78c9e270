/*
 * Base for filter managers, which pools reusable filter objects by GUID and stores the filter
 * processing order. Callers take an instance with NewInstanceOf and hand it back with
 * ReleaseInstanceOf, and both lock the shared pool. The base never creates filters itself, so it
 * returns null once a GUID has no idle instance. Setting FilterProcessingOrder rewrites the
 * configuration section under the writer lock and then calls the subclass's Reload.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using PellaLor.Enterprise;
using PellaLor.Enterprise.Filters;
using PellaLor.Enterprise.Configuration;

namespace PellaLor.Enterprise
{
	public abstract class BaseFilterManager : IFilterManager
	{
        /// <summary>
        /// Describes a loadable filter type; subclasses supply CreateInstance to build the concrete
        /// filter.
        /// </summary>
        protected abstract class FilterTypeInfo
        {
            public string Filename;
            public string Typename;

            public Guid ModuleGuid;

            public int FilterDefaultOrder;

            public abstract IFilter CreateInstance();

            public FilterTypeInfo(string pFilename, string pTypeName, Guid pGuid, int filterDefaultOrder) {
                Filename = pFilename;
                Typename = pTypeName;
                ModuleGuid = pGuid;
                FilterDefaultOrder = filterDefaultOrder;
            }
        }

        // Pool for a specific filter type.
        // The objects get removed until the pool is empty,
        // and assigned. When a thread requests an object and
        // the pool is empty, null is returned.

        private class FilterObjectPool : IDisposable
        {
            /// <summary>
            /// Maps each filter GUID to a Stack of idle instances; the pool is not synchronized
            /// itself, so callers lock the pool object.
            /// </summary>
            private ListDictionary _filterDictionary = new ListDictionary();

            /// <summary>
            /// Creates and registers an empty stack on first lookup, so even a GetFilter miss
            /// leaves a key behind for Dispose to visit.
            /// </summary>
            private Stack GetFilterStack(Guid pFilterGuid) {
                Stack filters = null;
                if (!_filterDictionary.Contains(pFilterGuid)) {
                    filters = new Stack();
                    _filterDictionary.Add(pFilterGuid, filters);
                } else {
                    filters = _filterDictionary[pFilterGuid] as Stack;
                }

				return filters;
            }

            public IFilter GetFilter(Guid pFilterGuid) {
                Stack filters = GetFilterStack(pFilterGuid);

                if (filters.Count != 0) {
                    return filters.Pop() as IFilter;
                }

				return null;
            }

			public void ReleaseFilter(Guid pFilterGuid, IFilter pFilter) {
				Stack filters = GetFilterStack(pFilterGuid);

                filters.Push(pFilter);
            }

            public void Dispose() {
                // Each pooled filter is disposed before the stacks and the map are cleared; the
                // map is then set to null, so this pool must not be used afterwards.
                foreach(Guid key in _filterDictionary.Keys) {
                    Stack filters = GetFilterStack(key);
                    foreach (IFilter filter in filters)
                        filter.Dispose();
                    filters.Clear();
                }

                _filterDictionary.Clear();

                _filterDictionary = null;

                GC.SuppressFinalize(this);
            }
        }
			
		/// <summary>
		/// Synchronized wrapper with case-insensitive key hashing and comparison, so keys differing
		/// only in letter case share one entry.
		/// </summary>
		protected Hashtable mFilterInfo = Hashtable.Synchronized(new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer()));

        protected Guid[] mProcessingOrder = new Guid[0];
        public Guid[] FilterProcessingOrder {
            get { return mProcessingOrder; }
            set {
                if (value != null) {
                    try {
                        SyncObject.AcquireWriterLock();

                        using (Configuration.ConfigurationSection csec = Configuration.GetSection(_sRegistryPath, false, false)) {
                            // Remove all entries.
                            foreach (string key in csec.GetValueNames()) {
                                csec.ClearValue(key);
                            }
                    

                            // Each GUID becomes a value named by its hyphenated "D" form holding
                            // its position, e.g. {g1, g2} writes g1=0 and g2=1; earlier names were
                            // cleared so removed GUIDs do not linger.
                            for (int i = 0, n = value.Length; i != n; ++i) {
                                csec.SetInt32(value[i].ToString("D"), i);
                            }
                            csec.AcceptChanges();
                        }
                        // Reload runs after the changes are accepted and while the writer lock is
                        // still held.
                        Reload();
                    } finally {
                        SyncObject.ReleaseWriterLock();
                    }
                }
			}
        }
        public abstract void Reload();

        private readonly string _sFilterManagerName = "";
        private readonly string _sRegistryPath = "";

        private FilterObjectPool _filterObjectPool = new FilterObjectPool();

        protected readonly Tools.ReaderWriterLock SyncObject = new Tools.ReaderWriterLock();

        #region Constructor Methods

        protected BaseFilterManager() {
		}

        protected BaseFilterManager(string filterManagerName, string registryPath) {
            _sFilterManagerName = filterManagerName;
			_sRegistryPath      = registryPath;
		}

        #endregion

        #region Methods

		public virtual IFilter NewInstanceOf(Guid pFilterGuid)
		{
            IFilter retval;

            // snipet of the Monitor: see MSDN
            lock (_filterObjectPool) {
                // Returns null when no idle instance exists for the GUID; the base does not create
                // one.
                retval = _filterObjectPool.GetFilter(pFilterGuid);
            }

			return retval;
		}

		public void ReleaseInstanceOf(Guid pFilterGuid, IFilter pFilter)
		{
            // snipet of the Monitor: see MSDN
            lock (_filterObjectPool) {
                _filterObjectPool.ReleaseFilter(pFilterGuid, pFilter);
            }
		}

		public virtual void Dispose()
		{
			// After this the pool field is null, so NewInstanceOf and ReleaseInstanceOf must not
			// be called.
			_filterObjectPool.Dispose();
			_filterObjectPool = null;
		}

		#endregion
	}
}
