/*
 * Holds PellaLor settings in a case-insensitive static table that is filled once, when the class
 * is first used. Defaults go in first, then values from two keys under HKEY_LOCAL_MACHINE replace
 * them. Read-only properties return the cached values, so registry changes made later by other
 * processes are not seen. Each settable property goes through a private mutator. The mutator opens
 * the matching key for writing, creating it if absent, stores the value, and then updates the
 * cached entry so reads match what was written.
 */
namespace PellaLor.Enterprise {
    using Microsoft.Win32;
    using System.Collections;
    using System;

    /// <summary>
    /// Configuration class
    /// </summary>
    public sealed class Configuration
    {
        #region REGISTRY
        /// <summary>
        /// Root of the PellaLor enterprise configuration
        /// </summary>
        public const string SW_REGISTRY_ROOT = @"Software\PellaLor\";

        /// <summary>
        /// PellaLor Enterprise installation infomation 
        /// </summary>
        public const string SW_REGISTRY_INSTALLATION = @"Software\PellaLor\Installation";

        /// <summary>
        /// PellaLor Enterprise settings
        /// </summary>
        public const string SW_REGISTRY_SETTINGS = @"Software\PellaLor\Enterprise\Settings";
        
        #endregion

        #region PUBLIC METHODS AND PROPERTIES

        #region INITIALIZATION
        /// <summary>
        /// Initialize the configuration
        /// </summary>
        static Configuration() {
            // Static field initializers run before this body, so the table declared at the end of
            // the class already exists here. An exception thrown while loading reaches callers as
            // a TypeInitializationException, and the class stays unusable for the rest of the
            // process.
            LoadConfiguration();
        }
        #endregion

        /// <summary>
        /// Loads the configuration from the registry
        /// </summary>
        private static void LoadConfiguration()
        {
            // Every key gets a default first, so accessors find an entry even when neither
            // registry key exists. Add throws on a repeated key, so this method must run only
            // once.
            _properties.Add("name", "PellaLor");
            _properties.Add("adminpw", "");
            _properties.Add("engineport", 2412);
            _properties.Add("toolbarimg", "");
            _properties.Add("toolbaruri", "");
            _properties.Add("filterorder", new string[0]);
            _properties.Add("email", "");
            _properties.Add("company", "");
            _properties.Add("contact", "");
            _properties.Add("identity", "");
            _properties.Add("machinekey", "");
            _properties.Add("licenseserver", "");
            _properties.Add("customerid", "");
            _properties.Add("perfmon", false);

            // The key is opened read-only; a missing key returns null and leaves all the defaults
            // in place.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_SETTINGS);

            if (key != null) {
                _properties["name"] = key.GetValue("Name", "PellaLor").ToString();
                _properties["adminpw"] = key.GetValue("AdminPW", "").ToString();
                // The value may be a DWORD or a string; a string that is not a number makes
                // Convert.ToInt32 throw, and the whole load fails.
                _properties["engineport"] = Convert.ToInt32(key.GetValue("EnginePort", 2412));
                _properties["toolbarimg"] = key.GetValue("ToolbarImage", "").ToString();
                // This default differs from the empty one set above. With the Settings key present
                // but no ToolbarURI value the URL is used, while with no Settings key at all the
                // property stays empty.
                _properties["toolbaruri"] = key.GetValue("ToolbarURI", "http://www.vendor.example").ToString();
                // Any nonzero number counts as on, so 1 gives true and 0 gives false.
                _properties["perfmon"] = Convert.ToInt32(key.GetValue("Perfmon", 0)) != 0;

                // Each value in Filters is named after a filter and holds that filter's wanted
                // position.
                RegistryKey filterKey = key.OpenSubKey("Filters");

                if (filterKey != null) {
                    ArrayList filters = new ArrayList();
                    string[] fns = filterKey.GetValueNames();
                    foreach (string filter in fns) {
                        int pos = Convert.ToInt32(filterKey.GetValue(filter, filters.Count));
                        
                        // Positions are applied in the order the value names come back. For
                        // example, with A=1, B=0 and C=5: A meets an empty list and is appended; B
                        // inserts at 0, giving B, A; C is out of range and is appended, giving B,
                        // A, C. Negative or too-large positions append.
                        if (pos < filters.Count && pos > -1) {
                            // Braces are removed and the name is lower-cased, so {AB} is stored as
                            // ab.
                            filters.Insert(pos, filter.Replace("{", "").Replace("}", "").ToLower());
                        }
                        else {
                            filters.Add(filter.Replace("{", "").Replace("}", "").ToLower());
                        }
                    }
                    // ToArray with a type argument builds a string array, so the cast succeeds;
                    // with no values the result is an empty array.
                    _properties["filterorder"] = filters.ToArray(typeof(string)) as string[];
                    filterKey.Close();
                }
                key.Close();
            }

            // The Installation key is read on its own, so either key can be missing without
            // affecting the values from the other.
            key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_INSTALLATION);
            if (key != null) {
                _properties["email"] = key.GetValue("Email", "").ToString();
                _properties["company"] = key.GetValue("Company", "").ToString();
                _properties["contact"] = key.GetValue("Contact", "").ToString();
                _properties["identity"] = key.GetValue("Identity", "").ToString();
                _properties["machinekey"] = key.GetValue("MachineKey", "").ToString();
                // As with the toolbar URI, this address is used only when the key exists but lacks
                // a Connect value; with no key the entry stays empty.
                _properties["licenseserver"] = key.GetValue("Connect", "http://wks.vendor.example/enterprise/connect/licencing.asmx").ToString();
                _properties["customerid"] = key.GetValue("CustomerID", "").ToString();
                key.Close();
            }
        }

        #region ACCESSORS

        /// <summary>
        /// Name of the organization
        /// </summary>
        public static string Name {
            get { return _properties["name"].ToString(); }
        }
        /// <summary>
        /// Administrative logon password to enter the preferences page
        /// </summary>
        public static string AdminPassword {
            get { return _properties["adminpw"].ToString(); }
            set { SetAdminPassword(value); }
        }
        /// <summary>
        /// The TCP/IP networking port used for filter–agent communication
        /// </summary>
        public static int EnginePort {
            get { 
                // The entry holds an int, either the default or the converted registry value.
                return Convert.ToInt32(_properties["engineport"]); 
            }
        }
        /// <summary>
        /// Ordering of the GUIDs, in which PellaLor Enterprise will be assigned to the filters
        /// </summary>
        public static string[] FilterOrder {
            // Returns the stored array itself. After a set this is the same array the caller
            // passed in, so changes to its elements show here without any registry write.
            get { return _properties["filterorder"] as string[]; }
            set { SetFilterOrder(value); }
        }
        /// <summary>
        /// Whether the engine publishes its performance counters
        /// </summary>
        public static bool Perfmon {
            // The cast holds because both the default and the loaded value are booleans.
            get { return (bool)_properties["perfmon"]; }
        }
        /// <summary>
        /// The http:// URL containing the PellaLor Toolbar used by the end users in Outlook
        /// </summary>
        public static string ToolbarURI {
            get { return _properties["toolbaruri"].ToString(); }
            set { SetToolbarURI(value); }
        }
        /// <summary>
        /// The http:// URL pointing to the Toolbar Background Image
        /// </summary>
        public static string ToolbarIMG {
            get { return _properties["toolbarimg"].ToString(); }
            set { SetToolbarIMG(value); }
        }
        /// <summary>
        /// The computer’s TCP/IP name or IP address
        /// </summary>
        public static string Identity {
            get { return _properties["identity"].ToString(); }
        }
        /// <summary>
        /// The machine key associated with the licence
        /// </summary>
        public static string MachineKey {
            get { return _properties["machinekey"].ToString(); }
        }
        /// <summary>
        /// Company name of the installation
        /// </summary>
        public static string Company {
            get { return _properties["company"].ToString(); }
        }
        /// <summary>
        /// Contact of the installation
        /// </summary>
        public static string Contact {
            get { return _properties["contact"].ToString(); }
        }
        /// <summary>
        /// Email address for the Customer ID (or first User or Administrator)
        /// </summary>
        public static string Email {
            get { return _properties["email"].ToString(); }
        }
        /// <summary>
        /// Licensing Server URL to account for new installs
        /// </summary>
        public static string LicenseServer {
            get { return _properties["licenseserver"].ToString(); }
        }
        /// <summary>
        /// Customer ID of this installation
        /// </summary>
        public static string CustomerId {
            get { return _properties["customerid"].ToString(); }
            set { SetCustomerId(value); }
        }
        #endregion

        #region MUTATORS
        private static void SetAdminPassword(string newPassword) {
            // The second argument opens the key for writing; null means the key does not exist.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_SETTINGS, true);

            if (key == null) {
                // CreateSubKey creates the key, or opens it for writing if it already exists.
                key = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_SETTINGS);
            }

            if (key != null) {
                key.SetValue("AdminPW", newPassword);
                key.Close();
            }

            // The cache is updated whether or not a key was obtained. If SetValue throws, for
            // example on a null password, this line is not reached.
            _properties["adminpw"] = newPassword;
        }

        private static void SetFilterOrder(string[] filters) {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_SETTINGS, true);

            if (key == null) {
                key = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_SETTINGS);
            }

            if (key != null) {
                // Dropping the whole subkey removes filters that are not in the new list; false
                // suppresses the error when Filters does not exist yet.
                key.DeleteSubKey("Filters", false);
                RegistryKey keyFilters = key.CreateSubKey("Filters");
                for (int i = 0; i < filters.Length; i++) {
                    // Each name maps to its index, the format the loader reads back. Names are
                    // written as given, while the loader strips braces and lower-cases them on the
                    // next load.
                    keyFilters.SetValue(filters[i], i);
                }

                keyFilters.Close();
                key.Close();
            }

            // The caller's array is stored without copying.
            _properties["filterorder"] = filters;
        }

        private static void SetToolbarIMG(string location) {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_SETTINGS, true);

            if (key == null) {
                key = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_SETTINGS);
            }

            if (key != null) {
                key.SetValue("ToolbarImage", location);
                key.Close();
            }

            _properties["toolbarimg"] = location;
        }

        private static void SetToolbarURI(string location) {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_SETTINGS, true);

            if (key == null) {
                key = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_SETTINGS);
            }

            if (key != null) {
                key.SetValue("ToolbarURI", location);
                key.Close();
            }

            _properties["toolbaruri"] = location;
        }

        private static void SetCustomerId(string customerId) {
            // The customer ID is kept under the Installation key, not Settings, which is where the
            // loader reads it.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_INSTALLATION, true);

            if (key == null) {
                key = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_INSTALLATION);
            }

            if (key != null) {
                key.SetValue("CustomerID", customerId);
                key.Close();
            }

            _properties["customerid"] = customerId;
        }
        #endregion

        #endregion

        #region DATA MEMBERS
        /// <summary>
        /// Configurations hashtable
        /// </summary>
        static private Hashtable _properties = 
            new Hashtable(15, new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
        #endregion

    }
}
