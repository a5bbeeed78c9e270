/*
 * Tests the Exchange mail server module directly, against a store folder of its own. The tests
 * cover reading a delivered message, keeping filter properties in a hidden configuration message,
 * moving blocked mail into a spam folder, clearing client messages after one read, concurrent
 * user-state updates and event sink registration. ExchangeFixture builds one server for the whole
 * class. It switches EXCHANGE_STORE to a fresh temporary folder and plants a stale sink
 * registration before the server starts, and it undoes both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using ADODB;
using Microsoft.Win32;
using Record = ADODB.Record;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.MailServer;
using PellaLor.Enterprise.UserDirectory;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// One ExchangeServer for the process (it publishes itself over remoting), with the directory
	/// stand-in, on an Exchange store of its own: EXCHANGE_STORE points at a fresh folder while
	/// these tests run (they do not run in parallel with others) and back at the service's after.
	/// </summary>
	public class ExchangeFixture : IDisposable
	{
		/// <summary>
		/// The system mailbox folder that holds sink registrations; the fixture plants one here,
		/// and the sink test reads back the ones the module writes.
		/// </summary>
		internal const string Events = "file://./backofficestorage/corp.example/MBX/SystemMailbox{0F3A1C2B-5D4E-4F60-8A7B-9C0D1E2F3A4B}/StoreEvents/GlobalEvents/";
		private const string ModuleKey = @"Software\PellaLor\Enterprise\Modules\MS\Exchange";
		/// <summary>
		/// Field initializers run before the constructor body, so this captures the service's value
		/// before it is replaced.
		/// </summary>
		private readonly string _serviceStore = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "exchange-store-" + Guid.NewGuid().ToString("N"));
		public readonly ExchangeServer Server;

		public ExchangeFixture()
		{
			// Set first, so that the stale record and the server are both created in the fresh
			// folder.
			Environment.SetEnvironmentVariable("EXCHANGE_STORE", _folder);
			// a registration of an earlier install, which the module removes when it starts
			Record stale = new Record();
			// adCreateNonCollection makes the record an item rather than a folder.
			stale.Open(Events + "OldSink", Store.Connect(Events), ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateNonCollection, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			stale.Fields["http://schemas.microsoft.com/exchange/events/SinkClass"].Value = "PellaLor.SinkProcessor";
			stale.Fields.Update();
			// any free port for its remoting channel, so that a running engine's 2410 does not clash
			Registry.LocalMachine.CreateSubKey(ModuleKey).SetValue("Remoting", 0);
			Server = new ExchangeServer();
		}

		public void Dispose()
		{
			// Teardown order: the server is disposed, then the registry value and the variable are
			// restored, and the folder is removed last, recursively.
			Server.Dispose();
			Registry.LocalMachine.CreateSubKey(ModuleKey).DeleteValue("Remoting", false);
			Environment.SetEnvironmentVariable("EXCHANGE_STORE", _serviceStore);
			Directory.Delete(_folder, true);
		}
	}

	public class ExchangeTests : IClassFixture<ExchangeFixture>
	{
		private const string Query = "http://www.pellalor.com/enterprise/query/";
		private const string Sink = "http://schemas.microsoft.com/exchange/events/";
		private readonly ExchangeServer _server;

		public ExchangeTests(ExchangeFixture fixture)
		{
			_server = fixture.Server;
		}

		private static IUser User(string name)
		{
			return new ActiveDirectory()[name, "corp.example"];
		}

		/// <summary>
		/// fields must alternate name and value. The driver stores the MIME text in the alias's
		/// mailbox with those extra fields and returns the item's URL.
		/// </summary>
		private static string Deliver(string alias, string mime, params string[] fields)
		{
			Dictionary<string, object> extra = new Dictionary<string, object>();
			for (int i = 0; i < fields.Length; i += 2)
				extra[fields[i]] = fields[i + 1];
			return ExchangeStore.Driver.Put("corp.example", alias, mime, extra);
		}

		private static Fields Read(string url)
		{
			// Throws COMException for an item that does not exist, which the move and sink tests
			// assert on.
			return Store.Open(Store.Connect(url), url, false).Fields;
		}

		[Fact]
		public void ReadsADeliveredMessage()
		{
			string mime = "Sender: Ann Other <ann@corp.example>\r\nReply-To: other@else.example\r\nTo: jo@corp.example\r\nSubject: Lunch\r\n\r\nAt noon?\r\n";
			string url = Deliver("jo", mime);
			ExchangeMailMessage mail = new ExchangeMailMessage(User("jo"), url);
			Assert.Equal(url, mail.PermanentLocation);
			Assert.Equal("ann@corp.example", mail.SenderEmail);
			Assert.Equal(new[] { "jo@corp.example" }, mail.ToEmail);
			Assert.Equal(mime, mail.OrginalMessage);

			// an item gone before the module reads it
			ExchangeMailMessage gone = new ExchangeMailMessage(User("jo"), Store.Mailbox("jo") + "/Inbox/Gone.EML");
			// A missing item gives a one-element array holding an empty string, not an empty array
			// or an exception.
			Assert.Equal(new[] { "" }, gone.ToEmail);
			Assert.Equal(new[] { "" }, gone.BccEmail);
		}

		[Fact]
		public void FilterPropertiesAreKeptInTheConfigurationMessageMadeWhenMissing()
		{
			IUser ann = User("ann");
			Deliver("ann", "Subject: hello\r\n\r\n");
			StringDictionary properties = new StringDictionary();
			properties.Add("UWLE", "a@x.example,b@y.example");
			// No SFCfg.EML exists yet, so this call has to create it, hidden, in the Inbox.
			_server.SetFilterProperties("1b4f8e2a-0c3d-4e5f-9a6b-7c8d9e0f1a2b", ann, properties);

			Assert.Equal(true, Read("file://./backofficestorage/corp.example/MBX/ann/Inbox/SFCfg.EML")["DAV:ishidden"].Value);
			StringDictionary read = _server.GetFilterProperties("1b4f8e2a-0c3d-4e5f-9a6b-7c8d9e0f1a2b", ann);
			// Exactly one entry must come back, so nothing else stored in the message shows up as
			// a filter property.
			Assert.Single(read);
			Assert.Equal("a@x.example,b@y.example", read["UWLE"]);
		}

		[Fact]
		public void BlockMessageMovesIntoTheSpamFolderMadeWhenMissingAndRenamesOnAClash()
		{
			IUser ann = User("ann");
			string first = Deliver("ann", "Subject: Offer\r\n\r\nBuy now\r\n");
			IMailMessage mail = new ExchangeMailMessage(ann, first);
			_server.BlockMessage(ref mail, true);
			string second = Deliver("ann", "Subject: Offer\r\n\r\nBuy now\r\n");
			// Same subject, same URL: the name is free again only because the first block moved
			// the message away.
			Assert.Equal(first, second);
			mail = new ExchangeMailMessage(ann, second);
			_server.BlockMessage(ref mail, true);

			object count;
			Store.Connect(first).Execute("SELECT * FROM SCOPE('SHALLOW TRAVERSAL OF \"file://./backofficestorage/corp.example/MBX/ann/PellaLor\"') WHERE \"DAV:isfolder\" = False", out count, -1);
			// Two items in the spam folder: the second move found Offer.EML taken and stored the
			// message as Offerx.EML.
			Assert.Equal(2, count);
			Read("file://./backofficestorage/corp.example/MBX/ann/PellaLor/Offer.EML");
			Read("file://./backofficestorage/corp.example/MBX/ann/PellaLor/Offerx.EML");
			// The original Inbox item is gone after the move.
			Assert.Throws<System.Runtime.InteropServices.COMException>(() => Read(first));
		}

		[Fact]
		public void ClientMessagesAreReadOnceAndCleared()
		{
			IUser jo = User("jo");
			// The client messages are a count field plus item0 up to item(count-1).
			string url = Deliver("jo", "Subject: query\r\n\r\n", Query + "count", "2", Query + "item0", "first", Query + "item1", "second");
			Assert.Equal(new[] { "first", "second" }, new ExchangeMailMessage(jo, url).ClientMessages);
			// A second reader gets nothing because the first read cleared the fields, as the
			// stored count of "0" and the null item show.
			Assert.Empty(new ExchangeMailMessage(jo, url).ClientMessages);
			Fields fields = Read(url);
			Assert.Equal("0", fields[Query + "count"].Value);
			Assert.Null(fields[Query + "item0"].Value);
		}

		[Fact]
		public void ConcurrentUserStateUpdatesAllFinish()
		{
			// the toolbar settings come from the running engine
			_server.PellaLorEngine = EngineTests.Engine;
			IUser jo = User("jo");
			Thread[] updates = new Thread[8];
			for (int i = 0; i < updates.Length; i++)
			{
				updates[i] = new Thread(() => _server.UpdateUserState(jo));
				// Background threads, so an update that hangs cannot keep the test process alive
				// after the join times out.
				updates[i].IsBackground = true;
			}
			try
			{
				foreach (Thread t in updates) t.Start();
				// Each Join waits up to 30 s, and TrueForAll stops at the first one that times
				// out; false means some update did not finish in time.
				Assert.True(Array.TrueForAll(updates, t => t.Join(30000)));
			}
			finally
			{
				_server.PellaLorEngine = null;
			}
		}

		[Fact]
		public void SinksAreRegisteredInTheSystemMailboxAndStaleRegistrationsRemoved()
		{
			Fields save = Read(ExchangeFixture.Events + "PellaLorSS");
			Assert.Equal("OnSyncSave", save[Sink + "EventMethod"].Value);
			Assert.Equal("PellaLor.SinkProcessor", save[Sink + "SinkClass"].Value);
			Assert.Equal(true, save[Sink + "Enabled"].Value);
			Fields timer = Read(ExchangeFixture.Events + "PellaLorST");
			Assert.Equal("OnTimer", timer[Sink + "EventMethod"].Value);
			// The timer interval is stored as the string "60", not as a number.
			Assert.Equal("60", timer[Sink + "TimerInterval"].Value);
			// The OldSink record planted by the fixture was removed when the server started.
			Assert.Throws<System.Runtime.InteropServices.COMException>(() => Read(ExchangeFixture.Events + "OldSink"));
		}
	}
}
