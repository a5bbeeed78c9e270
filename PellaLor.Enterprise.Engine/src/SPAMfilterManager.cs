/*
 * Discovers spam filter types in assemblies under the Filters subfolder of
 * Configuration.AssemblyPath and registers each once, keyed by its module GUID, in the shared
 * mFilterInfo table, then sorts the processing order. The constructor runs Reload under the
 * SyncObject writer lock. NewInstanceOf asks the base manager first and falls back to building an
 * instance from the recorded file and type name.
 */
using System;
using System.IO;
using PellaLor.Enterprise.Filters;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.Tools;

namespace PellaLor.Enterprise
{
	public class SPAMfilterManager: BaseFilterManager
	{
		internal const string SW_MODULE_GUID = "{19A685D4-FDa8-4237-8932-866BFF9FDDCA}";
		internal const string SW_REGISTRY_ROOT = "Software\\PellaLor\\Enterprise\\Settings\\Filters";
		internal const string _filterPath = "Filters";

		protected class SPAMfilterTypeInfo : FilterTypeInfo
		{
			public SPAMfilterTypeInfo(string pFilename, string pTypeName, Guid pGuid,int filterDefaultOrder) : base(pFilename, pTypeName, pGuid, filterDefaultOrder)
			{
			}
			public override IFilter CreateInstance()
			{
				try
				{
					// The as cast gives null instead of throwing when the object does not
					// implement ISPAMfilter; a thrown error is published at Error level and null
					// is returned.
					return(AssemblyInspector.CreateInstance(Typename, Filename) as ISPAMfilter);
				}
				catch (Exception ex)
				{
					ExceptionManager.Publish(ex,EXCEPTION_LOG_LEVEL.Error,ExceptionManager.GenerateCollection(ModuleGuid.ToString("D"),Filename, Typename));
				}
				return(null);
			}
		}

		//ctor
		internal SPAMfilterManager(): base("SPAMfilterManager", SW_REGISTRY_ROOT)
		{
			Reload();
		}
		public override void Reload()
		{
			// The lock is held for the whole reload, including the early return, because the
			// finally block releases it on every path.
			SyncObject.AcquireWriterLock();
			try
			{
				//locate filters
				AssemblyInspector ai = new AssemblyInspector(System.IO.Path.Combine(Configuration.AssemblyPath,_filterPath), typeof(ISPAMfilter));
				ai.RequiresMarshalByRef = true;
				if (ai.PerformSearch() > 0)
				{
					ISPAMfilter iSPAMfilter;
					foreach (AssemblyInspector.AssemblyInformation ai_info in ai.FoundAssemblies)
					{
						foreach (string typeName in ai_info.TypeNames)
						{
							try
							{
								// A probe instance is created only to read its GUID and default
								// order; a type whose GUID is already registered is skipped, so
								// the first one found wins.
								iSPAMfilter = (AssemblyInspector.CreateInstance(typeName, ai_info.Filename) as ISPAMfilter);
								if (iSPAMfilter != null && !(mFilterInfo.ContainsKey(iSPAMfilter.ModuleGUID)))
								{
									mFilterInfo.Add(iSPAMfilter.ModuleGUID, 
										new SPAMfilterTypeInfo(ai_info.Filename,typeName,iSPAMfilter.ModuleGUID,iSPAMfilter.DefaultFilterOrder));
									ReleaseInstanceOf(iSPAMfilter.ModuleGUID, iSPAMfilter);
								}
							}
							catch (Exception e)
							{
								// A failure for one type is logged as a warning, and the scan goes
								// on with the next type.
								ExceptionManager.Publish(e,EXCEPTION_LOG_LEVEL.Warning,ExceptionManager.GenerateCollection(ai_info.Filename,typeName));
							}
						}
					}
				}
				else
				{
					ExceptionManager.Publish(new Exception("No filters loaded - failed to find filter assemblies"),EXCEPTION_LOG_LEVEL.Error);
					// Returning here skips SortFilters.
					return;
				}
	
				// check if filters are running in optimal order
				SortFilters(ref mFilterInfo, ref mProcessingOrder);

			}
			finally
			{
				SyncObject.ReleaseWriterLock();
			}
		}

		//utilities
		public override IFilter NewInstanceOf(Guid pFilterGuid)
		{
			if (mFilterInfo.ContainsKey(pFilterGuid))
			{
				IFilter returnValue = base.NewInstanceOf(pFilterGuid);
				return (returnValue == null) ? (((SPAMfilterTypeInfo)mFilterInfo[pFilterGuid]).CreateInstance()) : returnValue;
			}

			return null;
		}
	}
}
