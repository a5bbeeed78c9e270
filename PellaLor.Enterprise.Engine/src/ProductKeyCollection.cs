namespace PellaLor.Enterprise {
    using System;
    using System.Data;
    using System.Collections;
    using Microsoft.Win32;

    /// <summary>
    /// Support for managing a collection of product keys.
    /// </summary>
    public sealed class ProductKeyCollection : System.Collections.CollectionBase {
        /// <summary>
        /// Each product key is stored as one value under this HKLM subkey. The value name is the
        /// key and the value data is its sum string.
        /// </summary>
        private const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Licensing";

        /// <summary>
        /// Any failure while parsing or checking the sum is logged at debug level and becomes null.
        /// LoadKeys treats null as an invalid key.
        /// </summary>
        internal static ProductKey FromSumKey(string key, string sumKey, string identity, string machineIdentity) {
			try {
				return ProductKey.Parse(key, sumKey);
			} catch(Exception exception) {
				ExceptionManager.Publish(exception, ExceptionLogLevel.Verbose);
			}

			return null;
		}

        internal static string CreateKeySum(ref ProductKey key, string identity, string machineIdentity) {
			// NOP
			return "";
		}

        /// <summary>
        /// The subkey is opened writable because failing keys are deleted while loading. Keys are
        /// appended, so loading twice into one collection adds them twice.
        /// </summary>
        public void LoadKeys(string identity, string machineIdentity) {
			Microsoft.Win32.RegistryKey registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);

			// Exit if no registry root is found
			if(registry == null)
				return;

			// Read each key and add it to the product key collection,
			// validating it on the way through. If it does not validate,
			// then remove it from the registry.
			string[] keyNames = registry.GetValueNames();

			// A value that is not a string reaches Parse as null, fails, and is deleted like any
			// other invalid key.
			foreach(string keyName in keyNames) {
				// Extract, parse and validate product key
				ProductKey pk = ProductKeyCollection.FromSumKey(keyName, registry.GetValue(keyName, "") as string, identity, machineIdentity);

				// Remove non-valid keys
                if (pk == null) {
					ExceptionManager.PublishMessage("The product key " + keyName + " did not validate, it has been removed.", System.Diagnostics.EventLogEntryType.Error);
					registry.DeleteValue(keyName, false);
				} else {
					Add(pk);
				}
			}

			registry.Close();
		}

        public void SaveKeys(string identity, string machineIdentity) {
			// Saving the product keys is performed in a few steps. First, open
			// the registry location where the product keys are stored.
			RegistryKey registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);

			// If the key does not exist, we have to create it first!
			if(registry == null) {
				// After creating the subkey, call again so it is reopened writable by the normal
				// path.
				Microsoft.Win32.Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT);
                SaveKeys(identity, machineIdentity);
				return;
			}

			// instead of 'again' and again rewrie all the keys, 
			// remove what is there, and write new ones :)
			string[] keyNames = registry.GetValueNames();
			// Clearing every stored value first means keys no longer in the collection are not
			// left behind. If a delete throws, the remaining deletes are skipped, but writing
			// still runs.
			try {
				foreach(string keyName in keyNames) {
					registry.DeleteValue(keyName, false);
				}
			} catch(Exception exc) {
				ExceptionManager.Publish(
					new Exception("Error while correcting existing keys", exc),
					ExceptionLogLevel.Verbose);
			}

			
			// Write all product keys and their sum to the registry
			try {
				foreach(ProductKey pk in base.List) {
					// A foreach variable cannot be passed by ref, so a local copy is passed
					// instead.
					ProductKey pk_p = pk;
                    registry.SetValue(pk.Key, ProductKeyCollection.CreateKeySum(ref pk_p, identity, machineIdentity));
				}
			} catch(Exception exc) {
				ExceptionManager.Publish(
					new Exception("Error while updating key information", exc),
					ExceptionLogLevel.Verbose);
			}

			// Close the registry key
			registry.Close();
		}

		public int Add(ProductKey key) {
			return base.List.Add(key);
		}

		public ProductKey this[int index] {
			get {
				return base.List[index] as ProductKey;
			}
		}

		/// <summary>
		/// Get all product keys that are non-expired
		/// </summary>
		/// <returns></returns>
		public ProductKey[] ActiveKeys() {
			ArrayList list = new ArrayList();

			// Add all keys that are not expired
			foreach(ProductKey pk in base.List) {
				// Both bounds are inclusive: StartDate <= now and EndDate >= now. A key whose end
				// passed a minute ago is excluded.
				if(pk.StartDate.CompareTo(Convert.ToDateTime(DateTime.Now)) < 1 && pk.EndDate.CompareTo(Convert.ToDateTime(DateTime.Now)) > -1)
					list.Add(pk);
			}

			return list.ToArray(typeof(ProductKey)) as ProductKey[];
		}

		/// <summary>
		/// Get all product keys, regardless of expiry etc.
		/// </summary>
		/// <returns></returns>
		public ProductKey[] AllKeys() {
			// This returns a new array, so changing it does not change the collection.
			ArrayList list = new ArrayList();

			// Add all keys
			foreach(ProductKey pk in base.List) {
				list.Add(pk);
			}

			return list.ToArray(typeof(ProductKey)) as ProductKey[];
		}

		public DataSet ProductKeysAsDataSet() {
			// Build a DataSet that can be used for storing the collection
			System.Data.DataSet ds = new DataSet("List-ProductKeys");

			DataTable dt = new DataTable("ProductKeys");
            dt.BeginInit();

            dt.Columns.Add("ProductKey", typeof(string));
			dt.Columns.Add("Start", typeof(System.DateTime));
			dt.Columns.Add("End", typeof(System.DateTime));
			dt.Columns.Add("Clients", typeof(System.Int64));
			dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Data", typeof(string));
			dt.Columns.Add("Type", typeof(int));

            dt.EndInit();
            // Index and constraint upkeep is suspended during the bulk add and restored at
            // EndLoadData.
            dt.BeginLoadData();

            // Add all keys to the DataSet
			foreach(ProductKey pk in base.List) {
				// Values must stay in the same order as the columns above. The int MailboxCount
				// widens into the Int64 Clients column.
				dt.Rows.Add(new object[] { pk.Key, pk.StartDate, pk.EndDate, pk.MailboxCount, pk.KeyName, pk.KeyData, (int)pk.Type });
			}

            dt.EndLoadData();
            // Rows are marked unchanged so the returned table carries no pending additions.
            dt.AcceptChanges();
            ds.Tables.Add(dt);
			return ds;
		}

		public DataSet ActiveProductKeysAsDataSet() {
			// Build a DataSet that can be used for storing the collection
			DataSet ds = new DataSet("List-ProductKeys");

			DataTable dt = new DataTable("ProductKeys");
            dt.BeginInit();

            dt.Columns.Add("ProductKey", typeof(string));
			dt.Columns.Add("Start", typeof(System.DateTime));
			dt.Columns.Add("End", typeof(System.DateTime));
			dt.Columns.Add("Clients", typeof(System.Int64));
			dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Data", typeof(string));
            dt.Columns.Add("Type", typeof(int));

            dt.EndInit();
            dt.BeginLoadData();

            // Add all keys to the DataSet
			foreach(ProductKey pk in ActiveKeys()) {
				dt.Rows.Add(new object[] { pk.Key, pk.StartDate, pk.EndDate, pk.MailboxCount, pk.KeyName, pk.KeyData, (int)pk.Type });
			}

            dt.EndLoadData();
            dt.AcceptChanges();
			ds.Tables.Add(dt);
			return ds;
		}
	}
}
