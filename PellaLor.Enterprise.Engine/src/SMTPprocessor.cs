/*
 * Runs SMTP messages through a pool of filter sets for the engine. The constructor builds
 * _queueLength slots, each with its own filter instances in processing order and a parallel list
 * of GUID strings. ShouldProcessMessage uses the user directory to return 2 for outbound, 1 for
 * inbound or 0 for no processing. ProcessSMTPMessage claims a free slot, gets or creates the
 * cached message info and runs that slot's filters in order, reusing cached results per filter. It
 * stops at BLOCK or DELETE, then releases the slot and logs the outcome. Dispose disposes every
 * filter instance in every slot.
 */
using System;
using System.Collections;
using PellaLor;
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
	/// <summary>Class igniting processing of SMTP messages from the Engine.</summary>
	public class SMTPProcessor
		: IMailProcessor, IDisposable
	{
		#region Private data member: disposal, thread locking
		/// <summary>
		/// _disposed stops the managed cleanup from running twice.
		/// </summary>
		private			bool							_disposed		= false;
		/// <summary>
		/// Set at the start of Dispose; both entry points check it and refuse new work once it is
		/// true.
		/// </summary>
		private			bool							_isDisposing	= false;
		/// <summary>
		/// Guards the slot bitmap, _lastQueueIdx and the filter lists, and is the monitor that
		/// waiting callers sleep on.
		/// </summary>
		private readonly object							_syncObject		= new Object();
		#endregion

		#region Filter objects
		/// <summary>
		/// _lFilters[j] holds the instances of slot j, and _lFilterGUIDs[j] holds their GUID
		/// strings at the same indexes.
		/// </summary>
		private			ArrayList[]						_lFilters				= null;
		private			ArrayList[]						_lFilterGUIDs			= null;
		/// <summary>
		/// Bit j is true while slot j is in use by a message.
		/// </summary>
		private			BitArray						_queueManager			= null;
		/// <summary>
		/// The search for a free slot starts just after this index, which spreads use over all
		/// slots.
		/// </summary>
		private			int								_lastQueueIdx			= 0;
		private			int								_queueLength			= 0;
		#endregion

		private			Random							_randomGenerator		= new Random();

		private PellaLor.Enterprise.UserDirectory.IUserDirectory
														_userDirectory			= null;
		private IMessageInfoCache						_messageInfoCache		= null;
		private bool									_initialized			= false;
		private StringFormatter							_stringFormatter		= new StringFormatter();
		/// <summary>
		/// Guards the one-time fetch of the user directory and message cache.
		/// </summary>
		private readonly object							_initSyncObject			= new Object();

		/// <summary>Constructor.</summary>
		public SMTPProcessor(int queueLength)
		{
			try
			{
				lock (_syncObject)
				{
					if (null == _lFilters)
					{
						this._queueLength = queueLength;
						// A negative queueLength makes the BitArray constructor throw, and the
						// exception is logged and rethrown below.
						this._queueManager = new BitArray(this._queueLength, false);
						this._lFilters = new ArrayList[this._queueLength];
						this._lFilterGUIDs = new ArrayList[this._queueLength];
						this._lastQueueIdx = 0;
						// Create SMTP filters.
						IFilterManager filterManager = FilterManagerFactory.GetFilterManager(FilterManagerType.SMTPfilterManager);
						// Each slot gets its own instances, so a filter instance serves one
						// message at a time; with queueLength 4 and 3 filters there are 12
						// NewInstanceOf calls.
						for (int j = 0; j != this._queueLength; j++)
						{
							this._lFilters[j] = new ArrayList();
							this._lFilterGUIDs[j] = new ArrayList();
							// Both lists follow FilterProcessingOrder, so index i in _lFilters[j]
							// and _lFilterGUIDs[j] refers to the same filter. A filter that
							// NewInstanceOf cannot give (null) is left out of both.
							foreach (Guid filterGuid in filterManager.FilterProcessingOrder)
							{
								object filter = filterManager.NewInstanceOf(filterGuid);
								if (null == filter)
									continue;
								this._lFilters[j].Add(filter);
								this._lFilterGUIDs[j].Add(filterGuid.ToString("D"));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A processor that could not make its filters is not handed out half built.
				ExceptionManager.Publish(ex);
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		/// <summary>Destructor.</summary>
		~SMTPProcessor()
		{
			// The finalizer passes false, so it leaves the filter lists alone and only marks the
			// object disposed.
			this.Dispose(false);
		}

		/// <summary>
		/// Trace with 3 slots, last index 1 and bits [T,F,T]: slot 2 is busy, the index wraps to
		/// slot 0, which is busy, and slot 1 is free and taken. After queueLength busy checks in a
		/// row the caller waits without timeout and then scans again.
		/// </summary>
		private int TakeProcessorID()
		{
			lock (_syncObject)
			{
				int result;
				int idx = this._lastQueueIdx;
				int repeats = 0;

				while (true)
				{
					if (++idx == this._queueLength)
					{
						idx = 0;
					}
					if (false == this._queueManager[idx])
					{
						this._lastQueueIdx = idx;
						this._queueManager[idx] = true;
						result = idx;
						break;
					}
					if (++repeats == this._queueLength)
					{
						// Monitor.Wait releases _syncObject while waiting, which lets
						// ReleaseProcessorID enter and pulse.
						System.Threading.Monitor.Wait(_syncObject);
						repeats = 0;
					}
				}
				return result;
			}
		}

		private void ReleaseProcessorID(int idx)
		{
			// -1 means no slot was taken, so there is nothing to free.
			if (-1 != idx)
			{
				lock (_syncObject)
				{
					this._queueManager[idx] = false;
					// PulseAll wakes every waiter, and each one rechecks the bitmap because only
					// one of them can get this slot.
					System.Threading.Monitor.PulseAll(_syncObject);
				}
			}
		}
		
		public int ShouldProcessMessage(ref string[] toAddrs, ref string fromAddrs)
		{
			int		result		= 0;
			IUser	aUser		= null;

			try
			{
				// Once Dispose has started, every message gets 0.
				if (false == this._isDisposing)
				{
					// Double-checked, so the directory and cache are fetched once under
					// _initSyncObject.
					if (false == this._initialized)
					{
						lock (this._initSyncObject)
						{
							if (false == this._initialized)
							{
								if (null == this._userDirectory)
								{
									// Fetched once from EngineBase.Current and kept for the life
									// of the processor.
									this._userDirectory = EngineBase.Current.UserDirectory;
								}
								if (null == this._messageInfoCache)
								{
									this._messageInfoCache = EngineBase.Current.MessageInfoCache;
								}
								this._initialized = true;
							}
						}
					}
					
					#region From addresses from internal and hosted domains - OutBound Mail
					if (0 == result)
					{
						// The outbound check runs only when outbound checking is on and the sender
						// is in the directory; a result of 2 needs an included user with antivirus
						// (with VIRUSfighter installed) or filtering enabled.
						if (Configuration.VIRUSfighterOutboundCheck
							&& this._userDirectory.SMTPAddressExists(fromAddrs))
						{
							string[] emailParts = CommonFunc.ExtractEmailParts(fromAddrs);
							if (null != emailParts)
							{
								aUser = this._userDirectory[emailParts[0], emailParts[1]
															, USER_TYPE.ADDRESS_INCOMING_LOCAL];
								if (null != aUser)
								{
									if (aUser.IncludeUser)
									{
										if ((aUser.AntivirusEnabled 
													&& Configuration.VIRUSfighterInstalled)
											|| aUser.FilterEnabled)
										{
											result = 2;
										}
									}
								}
							}
						}
					}
					#endregion

					#region email to internal and hosted domains - InBound Mail; from external domains
					// Recipients are checked only when the sender check did not match; the first
					// qualifying recipient gives 1 and ends the loop.
					if (0 == result)
					{
						foreach(string toAddr in toAddrs)
						{
							if (this._userDirectory.SMTPAddressExists(toAddr))
							{
								string[] emailParts = CommonFunc.ExtractEmailParts(toAddr);
								if (null != emailParts)
								{
									aUser = this._userDirectory[emailParts[0], emailParts[1]
																, USER_TYPE.ADDRESS_INCOMING_LOCAL];
									if (null != aUser)
									{
										if (aUser.IncludeUser)
										{
											if ((aUser.AntivirusEnabled && Configuration.VIRUSfighterInstalled)
												|| aUser.FilterEnabled)
											{
												// In hosted mode the user must also have a
												// UserGroupID other than -1.
												if (!Configuration.IsHosted
													|| (Configuration.IsHosted
														&& -1 != aUser.UserGroupID))
												{
													result = 1;
													break;
												}
											}
										}
									}
								}
							}
						}
					}
					#endregion
				}
				else
				{
					result = 0;
				}
			}
			catch (Exception ex)
			{
				// Any exception gives 0, so the message is not processed.
				ExceptionManager.Publish(ex);
				result = 0;
			}
			finally
			{
				aUser = null;
			}

			return result;
		}

		public FILTER_RESPONSE ProcessSMTPMessage(ref string messageID, ref string filename
			, ref string fromAddr, ref string[] toAddrs
			, out string response)
		{
			FILTER_RESPONSE result	= FILTER_RESPONSE.PROCESSED;
			response				= null;
			string filterShortName	= null;
			string processorGuid	= null;
			IFilterConfiguration filterConfiguration = null;

			// While disposing, nothing runs and the message is logged as processed.
			if (false == this._isDisposing)
			{
				int		idx					= -1;
				IMessageInfo messageInfo = null;

				try
				{
					// This call may block until another call releases a slot.
					idx = this.TakeProcessorID();
					ArrayList filters = this._lFilters[idx];
					ArrayList filterGUIDs = this._lFilterGUIDs[idx];

					PerformanceCounter.IncrementTotalCurrentlyProcessing();

					// Load message meta data.
					lock(this._messageInfoCache) // In case that other filter instance is parsing the same mail right now.
					{
						// Lookup and insert happen under the cache lock, so concurrent calls with
						// the same messageID share one record; when a record already exists, the
						// file at filename is deleted and the cached record is used instead.
						messageInfo = this._messageInfoCache.GetMessageInfo(ref messageID);
						if (messageInfo == null)
						{
							messageInfo = new MessageInfo(filename, messageID);
							this._messageInfoCache.SetMessageInfo(ref messageID, ref messageInfo);
						}
						else
						{
							FileUtilities.DeleteFile(filename);
						}
					}


					string[] fromAddrs = new string[] {fromAddr}; 

					// Apply all configured filters in active and priority order.
					for (int fIdx = 0, fCount = filters.Count; fIdx != fCount; fIdx++)
					{
						processorGuid = filterGUIDs[fIdx] as String;
						// A cached Result of -1 means this filter has not yet filtered the
						// message.
						IFilterResult fResult = messageInfo.GetFilterResult(processorGuid);
						
						PerformanceCounter.IncrementFilterCurrentlyProcessing(processorGuid);

						// The assignment loads the cached verdict into result; when it is not -1
						// the filter is not called again, so a cached DELETE ends the chain at
						// once.
						if ((int)(result = fResult.Result) == -1)
						{
							// A filter that does not filter this message leaves it processed.
							result = FILTER_RESPONSE.PROCESSED;
							ISMTPfilter processor	= filters[fIdx] as ISMTPfilter;
							// fromDetected is false, so both the configuration lookup and the
							// check use toAddrs.
							bool fromDetected		= false;

							if (!fromDetected)
							{
								filterConfiguration = processor.GetFilterConfiguration(ref toAddrs);
							}
							else
							{
								filterConfiguration = processor.GetFilterConfiguration(ref fromAddrs);
							}
							if ((null != filterConfiguration) && filterConfiguration.DoFilterMessage)
							{
								if ((!fromDetected && processor.ShouldFilterMessage(ref toAddrs))
									|| (fromDetected && Configuration.VIRUSfighterOutboundCheck && processor.ShouldFilterMessage(ref fromAddrs)))
								{
									// Each filter that runs overwrites response, so the caller
									// gets the response of the last filter that ran.
									result = processor.FilterMessage(messageInfo, ref filterConfiguration, out response);

									// Only filters with CacheResult store a verdict, and a
									// non-empty response, that later calls for the same message ID
									// reuse.
									if (processor.CacheResult)
									{
										if ((null != response) && response.Length > 0)
										{
											messageInfo.SaveMessage(ref response);
										}
										fResult.Result = result;
										messageInfo.SetFilterResult(processorGuid, fResult);
									}
								}
							}
						}

						PerformanceCounter.DecrementFilterCurrentlyProcessing(processorGuid);
						// BLOCK and DELETE end the chain, and later filters never see the message.
						// filterShortName receives the module short name for the log line.
						if ((result == FILTER_RESPONSE.BLOCK)
							|| (result == FILTER_RESPONSE.DELETE))
						{
							filterShortName = ((ISMTPfilter)filters[fIdx]).ModuleShortName;
							if (result == FILTER_RESPONSE.DELETE)
							{
								PerformanceCounter.IncrementFilterDeleted(processorGuid);
							}
							break;
						}
					}
				}
				catch (Exception ex)
				{
					// After an exception, result keeps the last value assigned before the failure.
					ExceptionManager.Publish(ex);
				}
				finally
				{
					if (null != messageInfo)
					{
						messageInfo.Dispose();
						messageInfo = null;
					}

					// Running in finally means an exception cannot leave a slot marked busy and
					// block waiting callers forever.
					ReleaseProcessorID(idx);

					PerformanceCounter.DecrementTotalCurrentlyProcessing();
					// Every call that got past the disposing check counts as processed, whatever
					// its result.
					PerformanceCounter.IncrementSMTPTotalProcessed();
				}
			}

			// processorGuid is the GUID of the last filter examined, which is the stopping filter
			// for BLOCK and DELETE.
			if (FILTER_RESPONSE.BLOCK == result)
			{
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.MESSAGE_BLOCKED, STATUS_TYPE.VALID
					, this._stringFormatter.Format("SMTP : Message blocked ; Message-ID: {0} ; BlockFilter: {1}::{2}"
													, messageID, filterShortName, processorGuid));
			}
			else if(FILTER_RESPONSE.DELETE == result)
			{
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.MESSAGE_DELETED, STATUS_TYPE.VALID
					, this._stringFormatter.Format("SMTP : Message deleted ; Message-ID: {0} ; DeleteFilter: {1}::{2}"
													, messageID, filterShortName, processorGuid));
			}
			else if (FILTER_RESPONSE.IGNORE == result)
			{
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.MESSAGE_IGNORED, STATUS_TYPE.VALID
					, this._stringFormatter.Format("SMTP : Message ignored ; Message-ID: {0} ; IgnoreFilter: {1}::{2}"
													, messageID, filterShortName, processorGuid));
			}
			else
			{
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.MESSAGE_PROCESSED, STATUS_TYPE.VALID
					, this._stringFormatter.Format("SMTP : Message processed ; Message-ID: {0}"
													, messageID));
			}

			return result;
		}

		#region IDisposable Members
		public void Dispose()
		{
			// Set before the check so that calls in flight see the flag even when Dispose is
			// called a second time.
			this._isDisposing = true;
			if (false == this._disposed)
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}
		
		/// <summary>
		/// With disposing true, each filter instance in every slot is disposed and its entry
		/// cleared under _syncObject; calls already running keep their own references to the lists
		/// of their slot.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// If disposing equals true, dispose all managed and unmanaged resources.
			if (disposing)
			{
				lock (this._syncObject)
				{
					if (null != this._lFilters)
					{
						for(int j = 0; j < this._queueLength; j++)
						{
							for(int i= 0, count = this._lFilters[j].Count; i != count; i++)
							{
								ISMTPfilter filter = this._lFilters[j][i] as ISMTPfilter;
								if (null != filter)
								{
									filter.Dispose();
								}
								filter = null;
								this._lFilters[j][i] = null;	
							}
						}
						this._lFilters = null;
						this._lFilterGUIDs = null;
					}
				}
			}
			
			this._disposed = true;
		}
		#endregion
	}
}
