/*
 * Declares the verdicts a filter can return and the filter contract, which takes messages and
 * properties by reference and exchanges settings and statistics as DataSets.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Interface
{
	public enum FILTER_MESSAGE_RESPONSE
	{
		/// <summary>
		/// The values are 0, 2 and 4, and a default-initialized response is adUnspecified.
		/// </summary>
		adUnspecified	= 0,
   	    adIgnore		= 2,
		adBlock			= 4,
	}

	public interface ISPAMfilter : IDisposable, IModule
	{
 		/// <summary>
 		/// The ref parameters let a filter replace the message or dictionary object held by the
 		/// caller.
 		/// </summary>
 		FILTER_MESSAGE_RESPONSE	FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties);
		void ProcessClientMessages(ref IMailMessage message, ref string clientMessage, ref StringDictionary filterProperties);
        string FilterAdmin { get; }
        DataSet GetFilterSettings();
		void SetFilterSettings(DataSet newSettings);
		
		DataSet GetFilterStatistics();
	}
}
