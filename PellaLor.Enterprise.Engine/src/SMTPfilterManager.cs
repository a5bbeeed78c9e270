/*
 * Finds and registers SMTP filter types for the engine. Reload scans the "Filters" folder under
 * Configuration.AssemblyPath for assemblies with ISMTPfilter types. It creates each type once to
 * read its module GUID and default order, records that in mFilterInfo keyed by GUID, and then
 * sorts the records into mProcessingOrder, all under the writer lock of SyncObject. NewInstanceOf
 * first asks the base manager for an instance, and otherwise builds a new one through the stored
 * SMTPfilterTypeInfo. The constructor runs Reload once, so the table is filled before the manager
 * is handed out.
 */
using System;
using System.IO;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.Filters;
using PellaLor.Enterprise.Resources;
using PellaLor.Enterprise.Tools;
using PellaLor.Enterprise.Tools.IO;
using PellaLor.Enterprise.Collections;
using PellaLor.Enterprise.UserDirectory;

namespace PellaLor.Enterprise
{
	/// <summary>Manager of SMTP filters.</summary>
	public class SMTPfilterManager : BaseFilterManager
	{
		/// <summary>Wrapper for GUID of this filter manager module.</summary>
		internal const string SW_MODULE_GUID		= "{6F2C675C-C884-481a-8B81-05FC7A2F672F}";
		/// <summary>Wrapper for the location of this filter managera settings in the Windows registry.</summary>
		internal const string SW_REGISTRY_ROOT		= "Software\\PellaLor\\Enterprise\\Settings\\Filters\\SMTP";

		/// <summary>
		/// Subfolder name that Reload combines with Configuration.AssemblyPath to get the folder it
		/// scans.
		/// </summary>
		internal const string _filterPath			= "Filters";
		internal static Guid _moduleGuid;

		/// <summary>Constructor.</summary>
		internal SMTPfilterManager() : base("SMTPfilterManager", SMTPfilterManager.SW_REGISTRY_ROOT)
		{
			Reload();
		}

		/// <summary>Reload both filters and their possible configurations.</summary>
		public override void Reload()
		{
			// The writer lock covers the scan, the registration and the sort, so readers of
			// mFilterInfo and mProcessingOrder never see a half-built table; the finally block
			// releases it on every exit path.
			this.SyncObject.AcquireWriterLock();
			try
			{
				// List assemblies and types with implemented filter interface.
				AssemblyInspector aInspector = new AssemblyInspector(Path.Combine
					(Configuration.AssemblyPath
					,	SMTPfilterManager._filterPath), typeof(ISMTPfilter));
				// The flag is set before PerformSearch so that it applies to the search.
				aInspector.RequiresMarshalByRef = true;
				// When PerformSearch finds nothing, a critical error is logged and the method
				// returns without sorting; entries already in mFilterInfo stay as they were.
				if (0 < aInspector.PerformSearch())
				{
					#region Process assemblies and instanciated types to register new filters.
					ISMTPfilter newFilter;
					foreach (AssemblyInspector.AssemblyInformation aInfo in aInspector.FoundAssemblies)
					{
						foreach (string typeName in aInfo.TypeNames)
						{
							try
							{
								// The instance is created only to read ModuleGUID and
								// DefaultFilterOrder; the as cast yields null for an object that
								// is not an ISMTPfilter, and such a type is skipped without
								// logging.
								newFilter = (AssemblyInspector.CreateInstance(typeName, aInfo.Filename) as ISMTPfilter);
								if (null != newFilter)
								{
									// Add new information about the filter.
									if (false == this.mFilterInfo.ContainsKey(newFilter.ModuleGUID))
									{
										this.mFilterInfo.Add(newFilter.ModuleGUID
											, new SMTPfilterTypeInfo(aInfo.Filename, typeName
													, newFilter.ModuleGUID
													, newFilter.DefaultFilterOrder));
										base.ReleaseInstanceOf(newFilter.ModuleGUID, newFilter);
									}
								}
							}
							catch (Exception ex)
							{
								// A failure in one type is logged with its file and type name, and
								// the loop goes on with the next type.
								ExceptionManager.Publish(ex
										, EXCEPTION_LOG_LEVEL.SEVERE
										, ExceptionManager.GenerateCollection(aInfo.Filename, typeName));
							}
						}
					}
					#endregion
				}
				else
				{
					ExceptionManager.Publish(new Exception("No filters loaded - failed to find filter assemblies")
						, EXCEPTION_LOG_LEVEL.CRITICAL);
					// This return skips SortFilters, but the finally block still releases the
					// writer lock.
					return;
				}

				// Sort records about filters.
				SortFilters(ref this.mFilterInfo, ref this.mProcessingOrder);
			}
			finally
			{
				this.SyncObject.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// An unknown GUID returns null; a known one is first requested from the base manager, and
		/// a fresh instance is built only when that gives null.
		/// </summary>
		public override IFilter NewInstanceOf(Guid pFilterGuid)
		{
			if (this.mFilterInfo.ContainsKey(pFilterGuid))
			{
				IFilter filter = base.NewInstanceOf(pFilterGuid);
				if (null == filter)
				{
					// Reload stores SMTPfilterTypeInfo records, and this cast relies on that.
					filter = ((SMTPfilterTypeInfo)this.mFilterInfo[pFilterGuid]).CreateInstance();
				}
				return filter;
			}
			return null;
		}

		/// <summary>Class wrapping information about given filter type and possibly a shared instance.</summary>
		protected class SMTPfilterTypeInfo : BaseFilterManager.FilterTypeInfo
		{
			/// <summary>
			/// Passes all values to the base record unchanged.
			/// </summary>
			public SMTPfilterTypeInfo(string pFilename, string pTypeName, Guid pGuid, int filterDefaultOrder)
				: base(pFilename, pTypeName, pGuid, filterDefaultOrder)
			{
			}

			public override IFilter CreateInstance()
			{
				try
				{
					// Any creation error is logged as critical with the GUID in "D" form, the file
					// and the type name, and the method then returns null.
					return (AssemblyInspector.CreateInstance(this.Typename, this.Filename) as ISMTPfilter);
				}
				catch (Exception ex)
				{
					ExceptionManager.Publish(ex
						, EXCEPTION_LOG_LEVEL.CRITICAL
						, ExceptionManager.GenerateCollection(this.ModuleGuid.ToString("D")
															, this.Filename, this.Typename));
				}
				return null;
			}
		}
	}
}
