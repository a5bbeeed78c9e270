/*
 * Drives the running engine service through the administration site's own client. The tests check
 * which filters and module versions it reports, that user-list changes are stored and written to
 * the mailbox configuration, and that toolbar and filter settings round-trip. The same engine also
 * serves the mail-flow tests, so any setting a test changes is written back, either in a finally
 * block or right after the check.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using PellaLor.Enterprise.Interface;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// The engine service started by tests/run, reached as the administration site reaches it.
	/// </summary>
	public class EngineTests
	{
		/// <summary>
		/// GUIDs of the two filters the engine loads; the mail-flow tests use them to reach each
		/// filter's settings and counters.
		/// </summary>
		internal const string SenderFilterGuid = "6a87adb0-c5ad-48cf-963d-c14f71732c5f";
		internal const string CommunityFilterGuid = "4e3e5411-9a5d-4280-84da-4a6a0cd3ba92";

		/// <summary>
		/// The site's own EngineClient (internal to the site's assembly), which connects to the engine's address.
		/// </summary>
		internal static IEngine Engine
		{
			get
			{
				// The client type is internal, so it is found by name in the site's assembly and
				// its static Current property is read. If either name does not match, this getter
				// throws instead of returning an engine.
				Type client = typeof(PellaLor.Enterprise.Administration.WebAdmin).Assembly.GetType("PellaLor.Enterprise.Administration.Web.EngineClient");
				return (IEngine)client.GetProperty("Current").GetValue(null, null);
			}
		}

		[Fact]
		public void StartPublishesTheEngineWithItsFiltersAndVersions()
		{
			DataTable filters = Engine.GetFilters().Tables[0];
			// Compared after sorting, so the order in which the engine lists its filters does not
			// matter.
			Assert.Equal(new[] { CommunityFilterGuid, SenderFilterGuid }, filters.Rows.Cast<DataRow>().Select(r => (string)r["ModuleGUID"]).OrderBy(g => g).ToArray());

			DataSet versions = Engine.GetVersionInfo();
			DataTable modules = versions.Tables["EngineVersionInfo"];
			// Rows 1 and 2 are checked by position, so the order of the engine's module rows is
			// part of what is tested.
			Assert.Equal(3, modules.Rows.Count);
			Assert.Equal("Microsoft Exchange Server Module", modules.Rows[1]["ModuleName"]);
			Assert.Equal("Microsoft Active Directory User Module", modules.Rows[2]["ModuleName"]);
			Assert.Equal(2, versions.Tables["FilterVersionInfo"].Rows.Count);
		}

		[Fact]
		public void UserListUpdatesAreKeptAndPushedToTheMailbox()
		{
			DataSet users = Engine.GetUserlist();
			Assert.Equal(new[] { "ann", "jo", "kim" }, users.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["Username"]).OrderBy(n => n).ToArray());
			// Read before the change so the expected count can be derived from it.
			long enabled = Engine.FilterEnabledUserCount;

			DataRow jo = users.Tables[0].Select("Username='jo'")[0];
			bool wasEnabled = (bool)jo["FilterEnabled"];
			jo["FilterEnabled"] = !wasEnabled;
			try
			{
				Engine.UpdateUserlist(users);
				// Example: with 2 enabled users and jo enabled, toggling jo gives an expected
				// count of 1; with jo disabled it would be 3.
				Assert.Equal(enabled + (wasEnabled ? -1 : 1), Engine.FilterEnabledUserCount);
				Assert.Equal(!wasEnabled, Engine.GetUserlist().Tables[0].Select("Username='jo'")[0]["FilterEnabled"]);
				Assert.Equal(!wasEnabled, Store.ConfigurationField("jo", "http://www.pellalor.com/enterprise/filters/enabled"));
			}
			finally
			{
				// Puts jo's flag back through the same DataSet even if an assertion failed. The
				// check after the finally confirms that the mailbox configuration followed the
				// restore.
				jo["FilterEnabled"] = wasEnabled;
				Engine.UpdateUserlist(users);
			}
			Assert.Equal(wasEnabled, Store.ConfigurationField("jo", "http://www.pellalor.com/enterprise/filters/enabled"));
		}

		[Fact]
		public void ToolbarSettingsRoundTrip()
		{
			DataSet settings = Engine.GetToolbarSettings();
			string uri = (string)settings.Tables[0].Rows[0]["ToolbarURI"];
			// Arbitrary bytes sent as base64. The engine is expected to write them to the file
			// named by ToolbarIMG and return the same base64.
			byte[] image = { 66, 77, 1, 2, 3, 4 };
			settings.Tables[0].Rows[0]["ToolbarURI"] = "http://toolbar.example/bar";
			settings.Tables[0].Rows[0]["ToolbarIMGData"] = Convert.ToBase64String(image);
			try
			{
				Engine.SetToolbarSettings(settings);
				DataRow saved = Engine.GetToolbarSettings().Tables[0].Rows[0];
				Assert.Equal("http://toolbar.example/bar", saved["ToolbarURI"]);
				Assert.Equal(image, File.ReadAllBytes((string)saved["ToolbarIMG"]));
				Assert.Equal(Convert.ToBase64String(image), saved["ToolbarIMGData"]);
			}
			finally
			{
				settings.Tables[0].Rows[0]["ToolbarURI"] = uri;
				settings.Tables[0].Rows[0]["ToolbarIMGData"] = DBNull.Value;
				Engine.SetToolbarSettings(settings);
			}
		}

		[Fact]
		public void FilterSettingsAndStatisticsGoThroughTheLoadedFilters()
		{
			Assert.Equal("PellaLor.Enterprise.Filter.SenderFilterAdmin,MilaVo", Engine.GetFilterAdminFullname(SenderFilterGuid));
			// An unknown GUID gives an empty string, not an exception.
			Assert.Equal("", Engine.GetFilterAdminFullname(Guid.NewGuid().ToString("D")));

			DataSet settings = Engine.GetFilterSettings(SenderFilterGuid);
			// Kept as object, so a DBNull can be written back unchanged at the end.
			object blackList = settings.Tables[0].Rows[0]["GBLE"];
			settings.Tables[0].Rows[0]["GBLE"] = "spammer@junk.example";
			Engine.SetFilterSettings(SenderFilterGuid, settings);
			Assert.Equal("spammer@junk.example", Engine.GetFilterSettings(SenderFilterGuid).Tables[0].Rows[0]["GBLE"]);
			settings.Tables[0].Rows[0]["GBLE"] = blackList;
			Engine.SetFilterSettings(SenderFilterGuid, settings);

			DataTable statistics = Engine.GetFilterStatistics(CommunityFilterGuid).Tables[0];
			Assert.Equal(new[] { "Processed", "Blocked", "User blocked", "User unblocked" }, statistics.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
			// The global statistics have only the first two of the per-filter counter columns.
			Assert.Equal(new[] { "Processed", "Blocked" }, Engine.GetGlobalStatistics().Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
		}
	}
}
