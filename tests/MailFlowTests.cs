/*
 * Sends messages end to end through the running services. An external driver process stores mail,
 * the registered sink reaches the engine, and the tests watch the item's location, its
 * filter-status header, the engine's counters and its logs. Each test gets a new instance: the
 * constructor enables filtering for jo, disables it for ann, and adds a black-listed address and a
 * white-listed domain to the sender filter, and Dispose writes back the saved sender settings. The
 * work happens in the service, so most checks poll through Eventually.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.MailServer;
using PellaLor.Enterprise.UserDirectory;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// The main job through the running chain: the driver does Exchange's part, the registered sink
	/// calls the service over remoting, the queues run the filters (Sender filter first, as the
	/// registry seed orders them) and the blocking queue moves what they block.
	/// </summary>
	public class MailFlowTests : IDisposable
	{
		private const string Spammer = "spammer@junk.example";
		/// <summary>
		/// Settings as read before the constructor changed them; Dispose writes them back.
		/// </summary>
		private readonly DataSet _senderSettings;

		public MailFlowTests()
		{
			SetFilterEnabled("jo", true);
			SetFilterEnabled("ann", false);
			_senderSettings = EngineTests.Engine.GetFilterSettings(EngineTests.SenderFilterGuid);
			// Changes go into a copy, so the saved DataSet keeps the original values.
			DataSet lists = _senderSettings.Copy();
			lists.Tables[0].Rows[0]["GBLE"] = Spammer;
			lists.Tables[0].Rows[0]["GWLD"] = "friends.example";
			EngineTests.Engine.SetFilterSettings(EngineTests.SenderFilterGuid, lists);
		}

		public void Dispose()
		{
			EngineTests.Engine.SetFilterSettings(EngineTests.SenderFilterGuid, _senderSettings);
		}

		private static void SetFilterEnabled(string username, bool enabled)
		{
			DataSet users = EngineTests.Engine.GetUserlist();
			// The username is pasted into the Select filter text, so it must contain no quote.
			users.Tables[0].Select("Username='" + username + "'")[0]["FilterEnabled"] = enabled;
			EngineTests.Engine.UpdateUserlist(users);
		}

		/// <summary>
		/// Runs the Exchange driver (beside the tests, with the sink's assembly) and returns the
		/// URL of the item it stored.
		/// </summary>
		private static string Driver(params string[] args)
		{
			// Starts ExchangeDriver.exe under mono from the test assembly's folder. Every argument
			// is wrapped in double quotes, so subjects and paths containing spaces stay one
			// argument each.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(MailFlowTests).Assembly.Location), "ExchangeDriver.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			Process driver = Process.Start(start);
			// Both streams are read to the end before WaitForExit. A non-zero exit fails the test
			// and shows the driver's error output.
			string output = driver.StandardOutput.ReadToEnd();
			string error = driver.StandardError.ReadToEnd();
			driver.WaitForExit();
			Assert.True(driver.ExitCode == 0, error);
			// Takes the first output line from after its first space. For example, "word url"
			// followed by further lines gives "url".
			return output.Split('\n')[0].Substring(output.IndexOf(' ') + 1).Trim();
		}

		private static string Mail(string from, string subject)
		{
			string file = Path.GetTempFileName();
			// A null sender leaves out the From header altogether; the no-sender case in the flow
			// tests relies on this.
			File.WriteAllText(file, (from == null ? "" : "From: " + from + "\r\n") + "To: someone@corp.example\r\nSubject: " + subject + "\r\n\r\nHello.\r\n");
			return file;
		}

		private static string Deliver(string alias, string from, string subject)
		{
			return Driver("deliver", "corp.example", alias, Mail(from, subject));
		}

		private static bool Exists(string url)
		{
			try
			{
				// Opening the item and closing it again is the existence test; a missing item
				// raises COMException.
				Store.Open(Store.Connect(url), url, false).Close();
				return true;
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				return false;
			}
		}

		private static bool Eventually(Func<bool> condition)
		{
			// Polls up to 100 times, 200 ms apart, which is about 20 s, then evaluates once more
			// so the result reflects the final state.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(200);
			return condition();
		}

		private static long Count(string filterGuid, string counter)
		{
			DataSet statistics = filterGuid == null ? EngineTests.Engine.GetGlobalStatistics() : EngineTests.Engine.GetFilterStatistics(filterGuid);
			// A counter that is still null counts as 0.
			return statistics.Tables[0].Rows[0].IsNull(counter) ? 0 : Convert.ToInt64(statistics.Tables[0].Rows[0][counter]);
		}

		private static string Logged()
		{
			// The service's log in the PELLALOR_RUN folder. A missing file reads as empty, so
			// tests can poll before anything has been logged.
			string log = Path.Combine(Environment.GetEnvironmentVariable("PELLALOR_RUN"), "PellaLor.log");
			return File.Exists(log) ? File.ReadAllText(log) : "";
		}

		private static bool EngineLogged(string message)
		{
			foreach (EventLogEntry entry in new EventLog("Application").Entries)
				if (entry.Message.StartsWith(message))
					return true;
			return false;
		}

		private static int Failures()
		{
			// Split gives one more piece than there are matches, so this returns the failure count
			// plus one; only differences between two calls are compared.
			return Logged().Split(new[] { "Community filter failure" }, StringSplitOptions.None).Length;
		}

		private static string SpamFolder(string alias, string subject)
		{
			return Store.Mailbox(alias) + "/PellaLor/" + subject + ".EML";
		}

		[Fact]
		public void ABlackListedSenderIsMovedToTheSpamFolderAndCounted()
		{
			// The engine and its counters are shared by all tests, so values are read first and
			// only the changes are asserted.
			long blocked = Count(EngineTests.SenderFilterGuid, "Blocked"), total = Count(null, "Blocked");
			long community = Count(EngineTests.CommunityFilterGuid, "Processed");
			string url = Deliver("jo", "Spam King <" + Spammer + ">", "Cheap offer");

			Assert.True(Eventually(() => Exists(SpamFolder("jo", "Cheap offer"))));
			Assert.False(Exists(url));
			// The status header names the deciding response and filter, here a block by the sender
			// filter.
			Assert.Equal("SfSf::adBlock::" + EngineTests.SenderFilterGuid, Store.Open(Store.Connect(url), SpamFolder("jo", "Cheap offer"), false).Fields["urn:schemas:mailheader:X-SEM-FILTER-STATUS"].Value);
			Assert.Equal(blocked + 1, Count(EngineTests.SenderFilterGuid, "Blocked"));
			Assert.True(Eventually(() => Count(null, "Blocked") == total + 1));
			// the first deciding filter ends the chain
			Assert.Equal(community, Count(EngineTests.CommunityFilterGuid, "Processed"));
		}

		[Fact]
		public void OtherMailStaysInTheInboxAndIsCountedAsProcessed()
		{
			long processed = Count(null, "Processed"), community = Count(EngineTests.CommunityFilterGuid, "Processed");
			string url = Deliver("jo", "friend@elsewhere.example", "Lunch");
			// no decision by the Sender filter: the Community filter runs too, and cannot rate it here
			Assert.True(Eventually(() => Count(null, "Processed") == processed + 2));
			Assert.Equal(community + 1, Count(EngineTests.CommunityFilterGuid, "Processed"));
			Assert.True(Exists(url));

			// adIgnore delivers at once; a filter that throws (no sender) leaves the next one to run
			string friend = Deliver("jo", "pal@friends.example", "Party");
			string nobody = Deliver("jo", null, "Anonymous");
			// Worked: Lunch adds 2. Party adds 1, because the sender filter's adIgnore ends the
			// chain. Anonymous adds 2, because the sender filter that throws is still counted and
			// the Community filter runs after it. That gives 5, and the Community filter ran for
			// Lunch and Anonymous only, giving 2.
			Assert.True(Eventually(() => Count(null, "Processed") == processed + 5));
			Assert.Equal(community + 2, Count(EngineTests.CommunityFilterGuid, "Processed"));
			Assert.True(Exists(friend) && Exists(nobody));
		}

		[Fact]
		public void MailboxesWithoutFilteringAndUnknownMailboxesAreNotFiltered()
		{
			long processed = Count(null, "Processed");
			string url = Deliver("ann", "Spam King <" + Spammer + ">", "Offer for Ann");
			Deliver("nobody", "Spam King <" + Spammer + ">", "Offer for nobody");
			Assert.True(Eventually(() => Logged().Contains("User with mailbox username nobody was not found in the UserDirectory")));
			Assert.True(Exists(url));
			// ann has filtering off and "nobody" is unknown, so neither message changes the global
			// Processed count.
			Assert.Equal(processed, Count(null, "Processed"));
		}

		[Fact]
		public void EnablingAMailboxBeforeItsFirstMailWritesItsConfigurationMessage()
		{
			DataSet toolbar = EngineTests.Engine.GetToolbarSettings();
			DataSet newToolbar = toolbar.Copy();
			newToolbar.Tables[0].Rows[0]["ToolbarURI"] = "http://toolbar.example/kim";
			newToolbar.Tables[0].Rows[0]["ToolbarIMGData"] = Convert.ToBase64String(new byte[] { 66, 77, 9, 9 });
			// Changed before kim is enabled, so the configuration message written when enabling
			// carries the new toolbar values; the finally block restores both the toolbar and kim.
			EngineTests.Engine.SetToolbarSettings(newToolbar);
			try
			{
				SetFilterEnabled("kim", true);
				const string Field = "http://www.pellalor.com/enterprise/";
				Assert.Equal(true, Store.ConfigurationField("kim", Field + "filters/enabled"));
				Assert.Equal("http://toolbar.example/kim", Store.ConfigurationField("kim", Field + "toolbar/uri"));
				// The spam folder's entry id is stored as 40 upper-case hex digits.
				Assert.Matches("^[0-9A-F]{40}$", (string)Store.ConfigurationField("kim", Field + "spamfolder/entryid"));
				string url = Store.Mailbox("kim") + "/Inbox/SFCfg.EML";
				ADODB.Stream text = new ADODB.Stream();
				text.Open(Store.Open(Store.Connect(url), url, false), ADODB.ConnectModeEnum.adModeRead, ADODB.StreamOpenOptionsEnum.adOpenStreamFromRecord, "", "");
				// Read as ASCII text so the stored MIME source can be searched for the attachment
				// header.
				text.Charset = "ascii";
				Assert.Contains("Content-Disposition: attachment; filename=\"toolbar.bmp\"", text.ReadText(-1));
			}
			finally
			{
				SetFilterEnabled("kim", false);
				EngineTests.Engine.SetToolbarSettings(toolbar);
			}
		}

		[Fact]
		public void TheTimerRescansUnreadInboxMessages()
		{
			// "put" stores the item, which the next line finds still in place; the timer run then
			// moves it.
			string url = Driver("put", "corp.example", "jo", Mail(Spammer, "Unread offer"));
			Assert.True(Exists(url));
			Driver("timer");
			Assert.True(Eventually(() => Exists(SpamFolder("jo", "Unread offer"))));
		}

		[Fact]
		public void ClientMessagesReachEveryFilter()
		{
			int failures = Failures();
			const string Query = "http://www.pellalor.com/enterprise/query/";
			// Three items: "block" and "Unblock" each count as a vote despite the different case,
			// while "maybe" does not.
			string url = Driver("put", "corp.example", "jo", Mail("jo@corp.example", "Vote"), Query + "count=3", Query + "item0=block", Query + "item1=Unblock", Query + "item2=maybe");
			// the sink hands the notes on before the driver returns; the Community filter passes
			// each vote (not other text) to the rating component, which Mono cannot create
			Assert.Equal(failures + 2, Failures());
			Assert.Equal("0", Store.Open(Store.Connect(url), url, false).Fields["http://www.pellalor.com/enterprise/query/count"].Value);
		}

		[Fact]
		public void TwoSinkClientsOfOneProcessBothReachTheService()
		{
			// a process of its own, as the store's event sinks run in Exchange's
			AppDomain sinks = AppDomain.CreateDomain("store event sinks", null, SharedTests.TestsDomain);
			sinks.DoCallBack(CallFromTwoSinkClients);
			AppDomain.Unload(sinks);
		}

		private static void CallFromTwoSinkClients()
		{
			// Two clients, one after the other, in the same domain; the test passes when neither
			// call throws.
			new ExchangeServerClient().ProcessClientMessage(Store.Mailbox("jo"), 0);
			new ExchangeServerClient().ProcessClientMessage(Store.Mailbox("jo"), 0);
		}

		[Fact]
		public void TheUsersOwnListsComeFromTheirConfigurationMessage()
		{
			StringDictionary lists = new StringDictionary();
			lists["UWLE"] = Spammer;
			// the client's side: a module of its own (on any free port) writes the user's lists
			Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Enterprise\Modules\MS\Exchange").SetValue("Remoting", 0);
			ExchangeServer client = new ExchangeServer();
			IUser jo = new ActiveDirectory()["jo", "corp.example"];
			// Puts the globally black-listed address on jo's own white list, so the user list has
			// to win over the global list set in the constructor.
			client.SetFilterProperties(EngineTests.SenderFilterGuid, jo, lists);
			try
			{
				string url = Deliver("jo", Spammer, "Wanted offer");
				// the filter's decision is on the message before the engine logs it processed
				Assert.True(Eventually(() => EngineLogged("Message processed: Wanted offer")));
				// adIgnore in the header shows that the user's white list decided, and the message
				// is still at its Inbox URL.
				Assert.Equal("SfSf::adIgnore::" + EngineTests.SenderFilterGuid, Store.Open(Store.Connect(url), url, false).Fields["urn:schemas:mailheader:X-SEM-FILTER-STATUS"].Value);
			}
			finally
			{
				// The list is cleared by writing an empty string, then the second module is
				// disposed.
				lists["UWLE"] = "";
				client.SetFilterProperties(EngineTests.SenderFilterGuid, jo, lists);
				client.Dispose();
				Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Enterprise\Modules\MS\Exchange", true).DeleteValue("Remoting", false);
			}
		}
	}
}
