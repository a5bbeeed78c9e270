/*
 * Exercises shared engine code directly: reading configuration, publishing exceptions and a
 * semaphore. Tests that change registry values first set aside what was there and put it back in a
 * finally block. They also clear private static caches of Configuration and ExceptionManager
 * through reflection, so the next call reads the registry again instead of values loaded earlier
 * in the process. The exception test also publishes from a second application domain, whose
 * statics are separate from this domain's.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using PellaLor.Enterprise;
using Xunit;

namespace PellaLor.Tests
{
	public class SharedTests
	{
		/// <summary>
		/// Configuration and ExceptionManager read the registry once per process; the tests make
		/// them read it again after writing it.
		/// </summary>
		/// <summary>
		/// The setup of an application domain of the tests' own, as another host has it.
		/// </summary>
		internal static AppDomainSetup TestsDomain
		{
			get
			{
				AppDomainSetup setup = new AppDomainSetup();
				// The new domain resolves assemblies from the test assembly's folder, so
				// DoCallBack can run a static method of this class there.
				setup.ApplicationBase = Path.GetDirectoryName(typeof(SharedTests).Assembly.Location);
				return setup;
			}
		}

		/// <summary>
		/// Clears the private _properties table, then calls the private LoadConfiguration, in that
		/// order, so properties such as FilterOrder reflect the registry as it is now. Both members
		/// are found by name, so if either is renamed the lookup returns null and this throws.
		/// </summary>
		internal static void ReloadConfiguration()
		{
			((Hashtable)typeof(Configuration).GetField("_properties", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
			typeof(Configuration).GetMethod("LoadConfiguration", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		[Fact]
		public void FilterOrderIsReadFromTheFiltersKeyAsPositions()
		{
			// Keeps the order in effect before the test so that the finally block can write it
			// back through the setter.
			string[] installed = Configuration.FilterOrder;
			// With false, a missing key does not throw; the key is rebuilt so that only the three
			// values below are in it.
			Registry.LocalMachine.DeleteSubKeyTree(Configuration.SW_REGISTRY_SETTINGS + @"\Filters", false);
			RegistryKey filters = Registry.LocalMachine.CreateSubKey(Configuration.SW_REGISTRY_SETTINGS + @"\Filters");
			// Each value name maps to a position: the first two share 0, and 7 is beyond the
			// count, yet the test expects that name at index 2, lowercased.
			filters.SetValue("{AA-01}", 0);
			filters.SetValue("{BB-02}", 0);
			filters.SetValue("CC-03", 7);
			filters.Close();
			try
			{
				ReloadConfiguration();
				string[] order = Configuration.FilterOrder;
				Assert.Equal(3, order.Length);
				Assert.Contains("aa-01", order);
				Assert.Equal("cc-03", order[2]);
			}
			finally
			{
				Configuration.FilterOrder = installed;
			}
		}

		[Fact]
		public void ExceptionReportGoesToTheLogFileAtOrAboveTheConfiguredLevel()
		{
			// GetTempFileName creates an empty file, so the first read is "" unless Publish wrote
			// to it.
			string logFile = Path.GetTempFileName();
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Enterprise\ExceptionHandling");
			string[] saved = key.GetValueNames();
			Hashtable old = new Hashtable();
			foreach (string name in saved) old[name] = key.GetValue(name);
			key.SetValue("Enabled", 1);
			key.SetValue("Web", 0);
			key.SetValue("EventLog", 0);
			key.SetValue("File", 1);
			key.SetValue("LogLevel", 2);
			key.SetValue("LogFile", logFile);
			FieldInfo cache = typeof(ExceptionManager).GetField("_configData", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				// Nulling _configData makes ExceptionManager read the ExceptionHandling values
				// just written.
				cache.SetValue(null, null);
				ExceptionManager.Publish(new InvalidOperationException("below the level"), ExceptionLogLevel.Verbose);
				Assert.Equal("", File.ReadAllText(logFile));

				ExceptionManager.Publish(new InvalidOperationException("worth a report"), ExceptionLogLevel.Important);
				string report = File.ReadAllText(logFile);
				Assert.StartsWith("<ExceptionInformation>", report);
				Assert.Contains("worth a report", report);
				Assert.Contains("System.InvalidOperationException", report);

				// a host with no entry assembly, as a web site or an unmanaged host is
				AppDomain host = AppDomain.CreateDomain("host without an entry assembly", null, TestsDomain);
				host.DoCallBack(PublishInAHostWithoutEntryAssembly);
				AppDomain.Unload(host);
				// The report from the other domain is read only after that domain has been
				// unloaded.
				Assert.Contains("published in a host without an entry assembly", File.ReadAllText(logFile));
			}
			finally
			{
				// Deletes the values this test set, then restores the saved ones, so a value that
				// was absent before stays absent.
				foreach (string name in new string[] { "Enabled", "Web", "EventLog", "File", "LogLevel", "LogFile" }) key.DeleteValue(name, false);
				foreach (DictionaryEntry e in old) key.SetValue((string)e.Key, e.Value);
				key.Close();
				// Cleared again so later publishes in this process read the restored settings.
				cache.SetValue(null, null);
				File.Delete(logFile);
			}
		}

		private static void PublishInAHostWithoutEntryAssembly()
		{
			ExceptionManager.Publish(new InvalidOperationException("published in a host without an entry assembly"), ExceptionLogLevel.Important);
		}

		[Fact]
		public void ResetWakesTheCallersWaitingForTheSemaphore()
		{
			PellaLor.Enterprise.Common.Semaphore semaphore = new PellaLor.Enterprise.Common.Semaphore(1);
			semaphore.Request();
			Thread waiter = new Thread(semaphore.Request);
			waiter.IsBackground = true;
			waiter.Start();
			// Gives the second thread time to block in Request before Reset; Join within five
			// seconds shows Reset released it, and IsBackground keeps a still-blocked thread from
			// holding the process open.
			Thread.Sleep(300);
			semaphore.Reset();
			Assert.True(waiter.Join(5000));
		}
	}
}
