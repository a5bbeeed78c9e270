/*
 * Keeps running message counters in the local machine registry. Each Update call increments a
 * counter value under the Statistics key and, when a user name is given, the same counter under a
 * Users subkey named by the lower-cased user name. The Get methods read Processed and Blocked back
 * into one-table data sets. All registry access runs under a lock on the single Collect instance,
 * so increments and reads within this process do not interleave. The private constructor makes
 * Collect the only instance.
 */
namespace PellaLor.Enterprise {
    using System;
    using System.Data;
    using Microsoft.Win32;

    /// <summary>
    /// Collects what the queues record about each message: the counts for the whole installation
    /// and for each user, kept in the registry so they survive a restart.
    /// </summary>
    internal sealed class Statistics {
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE, so counting needs write access to that hive.
        /// </summary>
        private const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Statistics";

        /// <summary>
        /// The one collector the queues and the engine use.
        /// </summary>
        public static readonly Statistics Collect = new Statistics();

        private Statistics() {
        }

        public void UpdateProcessed(string username, string senderEmail, string filterGUID) {
            Increment(username, "Processed");
        }

        public void UpdateBlocked(string username, string senderEmail, string filterGUID) {
            Increment(username, "Blocked");
        }

        public void UpdateIgnored(string username, string senderEmail, string filterGUID) {
            Increment(username, "Ignored");
        }

        /// <summary>
        /// One row: Processed and Blocked for the whole installation.
        /// </summary>
        public DataSet GetGlobalStatistics() {
            DataTable dt = NewTable("GlobalStatistics", false);
            // A missing key reads as zeros rather than an error.
            lock (this)
                AddRow(dt, SW_REGISTRY_ROOT, null);
            return InDataSet(dt);
        }

        /// <summary>
        /// One row per user that has had messages: Username, Processed and Blocked.
        /// </summary>
        public DataSet GetUserStatistics() {
            DataTable dt = NewTable("UserStatistics", true);
            lock (this) {
                // With no Users key yet, because no named user has had a message, the table comes
                // back empty.
                RegistryKey users = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT + @"\Users");
                if (users != null) {
                    // Subkey names are the lower-cased names written by Increment, so a user shows
                    // up once whatever the case of the name given.
                    foreach (string username in users.GetSubKeyNames())
                        AddRow(dt, SW_REGISTRY_ROOT + @"\Users\" + username, username);
                    users.Close();
                }
            }
            return InDataSet(dt);
        }

        private void Increment(string username, string counter) {
            lock (this) {
                IncrementValue(SW_REGISTRY_ROOT, counter);
                // A null or empty user name counts only toward the installation total.
                if (username != null && username != "")
                    IncrementValue(SW_REGISTRY_ROOT + @"\Users\" + username.ToLower(), counter);
            }
        }

        private static void IncrementValue(string keyName, string counter) {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName);
            // A missing value reads as 0, so the first call writes 1, stored as a 64-bit QWORD.
            // Reading, adding and writing are separate steps, which is why every caller holds the
            // lock.
            key.SetValue(counter, Convert.ToInt64(key.GetValue(counter, 0)) + 1, RegistryValueKind.QWord);
            key.Close();
        }

        private static DataTable NewTable(string name, bool perUser) {
            DataTable dt = new DataTable(name);
            if (perUser)
                dt.Columns.Add("Username", typeof(string));
            dt.Columns.Add("Processed", typeof(long));
            dt.Columns.Add("Blocked", typeof(long));
            return dt;
        }

        private static void AddRow(DataTable dt, string keyName, string username) {
            DataRow row = dt.NewRow();
            if (username != null)
                row["Username"] = username;
            // Zeros stand when the key or a value is missing; for example, a user with only
            // Blocked counts shows Processed 0.
            row["Processed"] = 0L;
            row["Blocked"] = 0L;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName);
            if (key != null) {
                row["Processed"] = Convert.ToInt64(key.GetValue("Processed", 0));
                row["Blocked"] = Convert.ToInt64(key.GetValue("Blocked", 0));
                key.Close();
            }
            dt.Rows.Add(row);
        }

        private static DataSet InDataSet(DataTable dt) {
            dt.AcceptChanges();
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }
    }
}
