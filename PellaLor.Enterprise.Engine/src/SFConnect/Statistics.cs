/*
 * XML-serialized processed and blocked message counts, both in total and per filter keyed by
 * FilterGUID.
 */
using System.Xml.Serialization;
using System.Runtime.Remoting;

namespace PellaLor.Enterprise.SFConnect
{
	[XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
	public class Statistics
	{
		public long Processed;
		public long Blocked;
		/// <summary>
		/// Null entries are left out of the XML.
		/// </summary>
		[XmlArrayItemAttribute(IsNullable=false)]
		public FilterStatistics[] Filters;
	}
	[XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
	public class FilterStatistics
	{
		public string FilterGUID;
		public long Processed;
		public long Blocked;
	}
}
