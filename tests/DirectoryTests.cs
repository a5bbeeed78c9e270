using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.UserDirectory;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// The user module against the directory stand-in (slapd, started by tests/run).
	/// </summary>
	public class DirectoryTests
	{
		/// <summary>
		/// The HKLM key holding one flag value per username; the tests delete it and read its
		/// values directly.
		/// </summary>
		private const string FlagsKey = @"Software\PellaLor\Enterprise\Modules\UM\ActiveDirectory";

		private static IUserDirectoryModule FreshDirectory()
		{
			// The second argument stops the delete from throwing when the key is absent.
			// Recreating the key empty leaves every user with the default flags, which the flag
			// test expects to be filter and toolbar both enabled.
			Registry.LocalMachine.DeleteSubKeyTree(FlagsKey, false);
			Registry.LocalMachine.CreateSubKey(FlagsKey).Close();
			return new ActiveDirectory();
		}

		/// <summary>
		/// Sorted by name, so assertions do not depend on the order the directory returns users in.
		/// </summary>
		private static string[] Names(IUser[] users)
		{
			return users.Select(u => u.Username).OrderBy(n => n).ToArray();
		}

		[Fact]
		public void ListsTheEnabledMailUsersOfThisServerOnly()
		{
			IUserDirectoryModule directory = FreshDirectory();
			Assert.Equal(new[] { "ann", "jo", "kim" }, Names(directory.AllUsers));
			IUser jo = directory.AllUsers.First(u => u.Username == "jo");
			Assert.Equal("Jo Smith", jo.Fullname);
			Assert.Equal("jo", jo.MailboxUsername);
			Assert.Equal("corp.example", jo.MailboxDomainName);
		}

		[Fact]
		public void CallersDuringARefreshSeeTheWholeTable()
		{
			IUserDirectoryModule directory = FreshDirectory();
			// Each thread writes only its own slot, so no locking is needed. An exception's
			// message is stored in the slot and fails the final comparison instead of being lost
			// on the thread.
			string[] seen = new string[8];
			Thread[] callers = new Thread[seen.Length];
			for (int i = 0; i < callers.Length; i++)
			{
				int n = i;
				callers[n] = new Thread(() =>
				{
					try { seen[n] = string.Join(",", Names(directory.AllUsers)); }
					catch (Exception e) { seen[n] = e.Message; }
				});
			}
			foreach (Thread t in callers) t.Start();
			foreach (Thread t in callers) t.Join();
			Assert.All(seen, s => Assert.Equal("ann,jo,kim", s));
		}

		[Fact]
		public void FindsAUserByMailboxAndDomainOrByMailboxAlone()
		{
			IUserDirectoryModule directory = FreshDirectory();
			Assert.Equal("jo", directory["JO", "Corp.Example"].Username);
			Assert.Null(directory["jo", "other.example"]);
			Assert.Null(directory["bob", "corp.example"]);
			// kim's mail address has no domain: her key is "kim@", found for any domain
			Assert.Equal("kim", directory["kim", "any.example"].Username);
		}

		[Fact]
		public void FlagsAreKeptInTheRegistryAndReadBackOnTheNextLoad()
		{
			IUserDirectoryModule directory = FreshDirectory();
			IUser ann = directory["ann", "corp.example"];
			Assert.True(ann.FilterEnabled && ann.ToolbarEnabled);

			ann.DisableToolbar();
			// Worked from the two stored values this test checks: filter on and toolbar off gives
			// 4 here, and both on gives 6 further down.
			Assert.Equal(4, Registry.LocalMachine.OpenSubKey(FlagsKey).GetValue("ann"));
			directory["jo", "corp.example"].DisableFilter();
			directory["kim", "corp.example"].DisableFilter();
			directory["kim", "corp.example"].DisableToolbar();

			// A second instance reads the flags back from the registry. kim has both flags off, so
			// kim appears in neither list.
			IUserDirectoryModule reloaded = new ActiveDirectory();
			Assert.Equal(new[] { "ann" }, Names(reloaded.FilterEnabledUsers));
			Assert.Equal(new[] { "jo" }, Names(reloaded.ToolbarEnabledUsers));

			reloaded["kim", "corp.example"].EnableFilter();
			reloaded["kim", "corp.example"].EnableToolbar();
			Assert.Equal(6, Registry.LocalMachine.OpenSubKey(FlagsKey).GetValue("kim"));
		}
	}
}
