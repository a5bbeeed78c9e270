/*
 * Runs the two filters in-process against the registry. The tests cover the sender filter's
 * decisions from the global lists and the user's own lists, its settings and counters, and the
 * community filter's threshold setting. The assembly attribute turns off parallel runs for the
 * whole test assembly, because the test classes share the registry, environment variables and one
 * running engine.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using Microsoft.Win32;
using PellaLor.Enterprise.Filter;
using PellaLor.Enterprise.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaLor.Tests
{
	/// <summary>
	/// A message as a mail server module hands it to the filters: only the sender is read.
	/// </summary>
	internal class SenderOnlyMessage : IMailMessage
	{
		/// <summary>
		/// Apart from SenderEmail, every member returns an empty value or does nothing, so a filter
		/// sees an otherwise empty message.
		/// </summary>
		private string _sender;
		public SenderOnlyMessage(string sender) { _sender = sender; }
		public string SenderEmail { get { return _sender; } }
		public string[] Headers { get { return new string[0]; } }
		public string MessageBody { get { return ""; } }
		public string[] ToEmail { get { return new string[0]; } }
		public string[] BccEmail { get { return new string[0]; } }
		public string[] CcEmail { get { return new string[0]; } }
		public string OrginalMessage { get { return ""; } }
		public string[] Attachments { get { return new string[0]; } }
		public bool IsSpecifiedOriginalMessage { get { return true; } }
		public void SetHeader(string headerName, string headerValue) { }
		public IUser Owner { get { return null; } }
		public string[] ClientMessages { get { return new string[0]; } }
		public string Subject { get { return ""; } }
		public string BlockedByFilterGUID { get { return null; } set { } }
		public void Dispose() { }
	}

	public class SenderFilterTests
	{
		/// <summary>
		/// The sender filter's settings key, deleted before each filter is built so that no list
		/// from an earlier test is read.
		/// </summary>
		private const string Root = @"Software\PellaLor\Enterprise\Modules\SF\{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}";

		private static SenderFilter FilterWithLists(string gwle, string gwld, string gble, string gbld)
		{
			Registry.LocalMachine.DeleteSubKeyTree(Root, false);
			SenderFilter filter = new SenderFilter();
			DataSet settings = filter.GetFilterSettings();
			DataRow row = settings.Tables[0].Rows[0];
			// The four list columns, which the tests below fill with addresses or domains, are
			// saved through the filter's own settings DataSet.
			row["GWLE"] = gwle; row["GWLD"] = gwld; row["GBLE"] = gble; row["GBLD"] = gbld;
			filter.SetFilterSettings(settings);
			return filter;
		}

		private static FILTER_MESSAGE_RESPONSE Decide(SenderFilter filter, string sender, StringDictionary userLists)
		{
			IMailMessage message = new SenderOnlyMessage(sender);
			// FilterMessage takes both arguments by ref, so the locals take any replacement the
			// filter makes.
			return filter.FilterMessage(ref message, ref userLists);
		}

		private static StringDictionary Lists(params string[] pairs)
		{
			StringDictionary d = new StringDictionary();
			// Pairs are set through the indexer, so a repeated key keeps its last value.
			for (int i = 0; i < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
			return d;
		}

		[Fact]
		public void EmptySenderIsBlocked()
		{
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, Decide(FilterWithLists("", "", "", ""), "", Lists()));
		}

		[Fact]
		public void GlobalBlackListBlocksUnlessTheUserWhiteListsTheSender()
		{
			SenderFilter filter = FilterWithLists("", "", "spam@bad.example", "junk.example");
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, Decide(filter, "Spam@Bad.example", Lists()));
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, Decide(filter, "any@junk.example", Lists()));
			// A domain on the user's white list overrides the global domain block.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adIgnore, Decide(filter, "any@junk.example", Lists("UWLD", "junk.example")));
		}

		[Fact]
		public void GlobalWhiteListDeliversUnlessTheUserBlackListsTheSender()
		{
			SenderFilter filter = FilterWithLists("friend@good.example", "", "", "");
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adIgnore, Decide(filter, "friend@good.example", Lists()));
			// User lists are comma-separated, and one matching entry is enough to block despite
			// the global white list.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, Decide(filter, "friend@good.example", Lists("UBLE", "a@b.example,friend@good.example")));
		}

		[Fact]
		public void SenderOnNoGlobalListIsDecidedByTheUserListsOrLeftToTheOtherFilters()
		{
			SenderFilter filter = FilterWithLists("", "", "", "");
			// adUnspecified means no decision, which leaves the message to the next filter.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, Decide(filter, "someone@else.example", Lists()));
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adIgnore, Decide(filter, "someone@else.example", Lists("UWLE", "someone@else.example")));
			// With the address on the user's white list and its domain on the user's black list,
			// the block wins.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, Decide(filter, "someone@else.example", Lists("UWLE", "someone@else.example", "UBLD", "else.example")));
		}

		[Fact]
		public void SettingsAndCountersRoundTrip()
		{
			SenderFilter filter = FilterWithLists("a@w.example", "w.example", "b@x.example", "x.example");
			// A second instance reads the lists back from the registry rather than from the first
			// filter.
			DataRow settings = new SenderFilter().GetFilterSettings().Tables[0].Rows[0];
			Assert.Equal("a@w.example", settings["GWLE"]);
			Assert.Equal("x.example", settings["GBLD"]);

			Decide(filter, "b@x.example", Lists());
			Decide(filter, "c@elsewhere.example", Lists());
			DataRow counters = filter.GetFilterStatistics().Tables[0].Rows[0];
			Assert.Equal(2L, counters["Processed"]);
			Assert.Equal(1L, counters["Blocked"]);
		}
	}

	public class CommunityFilterTests
	{
		[Fact]
		public void ThresholdSettingsRoundTrip()
		{
			// With the threshold key deleted, the first read has no stored value and shows null.
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\PellaLor\Thresholds", false);
			CommunityFilter filter = new CommunityFilter();
			Assert.True(filter.GetFilterSettings().Tables[0].Rows[0].IsNull("FilterTreshold"));

			DataSet settings = filter.GetFilterSettings();
			settings.Tables[0].Rows[0]["FilterTreshold"] = 60;
			filter.SetFilterSettings(settings);
			Assert.Equal(60, new CommunityFilter().GetFilterSettings().Tables[0].Rows[0]["FilterTreshold"]);

			settings.Tables[0].Rows[0]["FilterTreshold"] = DBNull.Value;
			filter.SetFilterSettings(settings);
			// Writing null stores 50, so the value read back differs from the unset state checked
			// at the start.
			Assert.Equal(50, filter.GetFilterSettings().Tables[0].Rows[0]["FilterTreshold"]);
		}
	}
}
