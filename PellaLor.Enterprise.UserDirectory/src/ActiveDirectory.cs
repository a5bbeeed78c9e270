/*
 * Builds and caches a table of mail-enabled directory users for this machine's mail server, and
 * keeps per-user filter and toolbar flags in the local-machine registry. Each public user lookup
 * first calls LoadUsers. At most about every 30 minutes, LoadUsers runs an LDAP search under the
 * default naming context, wraps each hit in an ActiveDirectoryUser, merges in the registry flags
 * and swaps in the new table. The naming context is read once from rootDSE and cached.
 * ActiveDirectoryUser writes flag changes back through SetClientEnabledState.
 */
using System;
using System.Collections;

using Microsoft.Win32;

namespace PellaLor.Enterprise.UserDirectory
{
	public class ActiveDirectory : Interface.IUserDirectoryModule, Interface.IModule
	{
		#region Privates
		internal ActiveDirectory _instance = null;
		internal ActiveDirectory Instance
		{
			get
			{
				if (_instance == null)
				{
					new ActiveDirectory();
				}
				return _instance; 
			}
		}

		internal const String LDAPQUERY_SEARCH_USER = "(&(objectCategory=person)(objectClass=user)(userPrincipalName={0}@{1}))";
		/// <summary>
		/// Filter for entries that have mailnickname, whose home server name ends in /cn= plus {0},
		/// that are a person or user, and that do not match the negated userAccountControl clause.
		/// LoadUsers fills {0} with the machine name.
		/// </summary>
		internal const string LDAPQUERY_SEARCH_MAILENABLED = 
					"(&(&(&(mailnickname=*)(msExchHomeServerName=*/cn={0}))" +
					"(|(objectCategory=person)(objectClass=user)))" + 
					"(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
		/// <summary>
		/// Key under HKEY_LOCAL_MACHINE holding one integer value per logon name, made of
		/// USER_ENABLED_STATE flags.
		/// </summary>
		internal const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Modules\UM\ActiveDirectory";

		/// <summary>
		/// An empty string means not read yet, and DEFAULT_NAMING_CONTEXT and LOCAL_DOMAIN test for
		/// it as their cache marker.
		/// </summary>
		private string _default_naming_context = "";
		private string _local_domain = "";
		/// <summary>
		/// MinValue makes the first LoadUsers call refresh.
		/// </summary>
		private DateTime _usersLastRefresh = DateTime.MinValue;
		/// <summary>
		/// Null until the first successful LoadUsers, then replaced whole on each refresh.
		/// </summary>
		private Hashtable _users;
		#endregion
		public ActiveDirectory()
		{
			_instance = this;
		}

		/// <summary>
		/// Returns the first match under the default naming context, or null when nothing matches,
		/// and the searcher is disposed on return.
		/// </summary>
		internal System.DirectoryServices.SearchResult SelectSingleADObject(String LDAPQuery)
		{
			using(System.DirectoryServices.DirectorySearcher searcher = 
					  new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry("LDAP://" + DEFAULT_NAMING_CONTEXT)))
			{
				searcher.Filter = LDAPQuery;
				searcher.CacheResults = true;
				return searcher.FindOne();
			}
		}

	
		internal System.DirectoryServices.SearchResultCollection SelectADObjects(String LDAPQuery)
		{
			// Not disposed: under Mono, disposing the searcher closes the connection that the
			// entries of its results go on using.
			System.DirectoryServices.DirectorySearcher searcher = 
					  new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry("LDAP://" + DEFAULT_NAMING_CONTEXT));
			{
				searcher.Filter = LDAPQuery;
				searcher.CacheResults = true;
				return searcher.FindAll();
			}
		}

		internal string DEFAULT_NAMING_CONTEXT
		{
			get
			{
				if (_default_naming_context=="")
				{
					System.DirectoryServices.DirectoryEntry ldapRootDSE = new System.DirectoryServices.DirectoryEntry("LDAP://rootDSE");
					_default_naming_context = ldapRootDSE.Properties["defaultNamingContext"].Value.ToString().Trim();
					ldapRootDSE.Close();
				}
				return _default_naming_context;
			}
		}

		internal string LOCAL_DOMAIN
		{
			get
			{
				if (_local_domain=="")
				{
					// Example: "DC=corp,DC=example,DC=com" is lower-cased, split on commas and
					// joined with dots into "dc=corp.dc=example.dc=com", then "dc=" is stripped to
					// give "corp.example.com".
					_local_domain = string.Join(".", DEFAULT_NAMING_CONTEXT.ToLower().Split(new char[]{','})).Replace("dc=", "");
				}
				return _local_domain;
			}
		}
		
		internal void LoadUsers()
		{
			// Refresh only when more than 30 minutes have passed since the last successful
			// refresh, otherwise the cached table is served.
			if ((DateTime.Now-_usersLastRefresh).TotalMinutes>30.0f)
			{
				// Locking on the type object makes refreshes from any instance run one at a time.
				lock(typeof(ActiveDirectory))
				{
					// The new table is filled aside and then put in place whole, since readers use
					// _users without taking the lock.
					Hashtable users = new Hashtable();
					String ldapQuery = String.Format(LDAPQUERY_SEARCH_MAILENABLED, System.Environment.MachineName);
					System.DirectoryServices.SearchResultCollection exchangeUsers = SelectADObjects(ldapQuery);
					foreach(System.DirectoryServices.SearchResult user in exchangeUsers)
					{
						ActiveDirectoryUser adUser = new ActiveDirectoryUser(user.GetDirectoryEntry(), false, false);
						// Mailboxes whose full name starts with "systemmailbox{", compared after
						// lower-casing, are left out.
						if (!adUser.Fullname.ToLower().StartsWith("systemmailbox{"))
						{
							// Looks the flags up by sAMAccountName, and a user with no stored
							// value gets both flags.
							USER_ENABLED_STATE state = GetUserEnabledState(adUser.Username);
							if ((state & USER_ENABLED_STATE.adUserFilterEnabled)!=0)
							{
								adUser.FilterEnabled = true;
							}
							if ((state & USER_ENABLED_STATE.adUserToolbarEnabled)!=0)
							{
								adUser.ToolbarEnabled = true;
							}
						// Keys are "alias@domain" with both parts lower-cased. Hashtable.Add
						// throws on a duplicate key, which ends the whole refresh, and then the
						// old table and refresh time stay.
						users.Add(adUser.MailboxUsername.ToLower()+"@"+adUser.MailboxDomainName, adUser);
					}
					}
					_users = users;
					_usersLastRefresh = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Bit flags stored as integers in the registry, where both enabled is 2|4 = 6.
		/// </summary>
		internal enum USER_ENABLED_STATE
		{
			adUserDisabled = 0,
			adUserToolbarEnabled = 2,
			adUserFilterEnabled = 4
		}

		/// <summary>
		/// Writes both flags as one integer value named by the logon name. If the key is missing it
		/// is created and closed, and the method calls itself again to open it writable and store
		/// the value.
		/// </summary>
		internal static void SetClientEnabledState(String logonName, bool filterEnabled, bool toolbarEnabled)
		{
			RegistryKey swKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);
			if (swKey == null)
			{
				swKey = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT);
				swKey.Close();
				SetClientEnabledState(logonName, filterEnabled, toolbarEnabled);
			}
			else
			{
				// The two booleans map to 6, 4, 2 or 0.
				if (filterEnabled && toolbarEnabled)
				{
					swKey.SetValue(logonName, (int)(USER_ENABLED_STATE.adUserFilterEnabled | USER_ENABLED_STATE.adUserToolbarEnabled));
				}
				else if (filterEnabled)
				{
					swKey.SetValue(logonName, (int)USER_ENABLED_STATE.adUserFilterEnabled);
				}
				else if (toolbarEnabled)
				{
					swKey.SetValue(logonName, (int)USER_ENABLED_STATE.adUserToolbarEnabled);
				}
				else
				{
					swKey.SetValue(logonName, (int)USER_ENABLED_STATE.adUserDisabled);
				}
				swKey.Close();
			}
		}

		/// <summary>
		/// With no registry key the result is adUserDisabled (0). A key without a value for this
		/// name gives both flags (6), and any stored integer is cast as is.
		/// </summary>
		internal USER_ENABLED_STATE GetUserEnabledState(string logonName)
		{
			USER_ENABLED_STATE ret = USER_ENABLED_STATE.adUserDisabled;
			RegistryKey swKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);
			if (swKey != null)
			{
				int val = Convert.ToInt32(swKey.GetValue(logonName, -1));
				if (val == -1)
				{
					ret = USER_ENABLED_STATE.adUserFilterEnabled | USER_ENABLED_STATE.adUserToolbarEnabled; 
				}
				else
				{
					ret = (USER_ENABLED_STATE)val;
				}
				swKey.Close();
			}
			return ret;
		}

		#region IUserDirectoryModule-implementation
		public Interface.IUser this[string mailboxUsername, string mailboxDomainName]
		{
			get
			{
				LoadUsers();
				Interface.IUser user = _users[mailboxUsername.ToLower()+"@"+mailboxDomainName.ToLower()] as Interface.IUser;
				if (user == null)
				{
					user = _users[mailboxUsername.ToLower()+"@"] as Interface.IUser;
				}
				return user;
				}
			}

		/// <summary>
		/// Copies every cached user into a new array, in Hashtable order, which is not defined.
		/// </summary>
		public Interface.IUser[] AllUsers
		{
			get
			{
				LoadUsers();
				ArrayList list = new ArrayList();
				foreach(DictionaryEntry item in _users)
				{
					list.Add(item.Value);
				}
				return list.ToArray(typeof(Interface.IUser)) as Interface.IUser[];
			}
		}

		/// <summary>
		/// Keeps users whose ToolbarEnabled is set, whether from the registry at the last refresh
		/// or changed in memory since, and FilterEnabledUsers does the same with FilterEnabled.
		/// </summary>
		public Interface.IUser[] ToolbarEnabledUsers
		{
			get
			{
				LoadUsers();
				ArrayList list = new ArrayList();
				foreach(DictionaryEntry item in _users)
				{
					if (((Interface.IUser)item.Value).ToolbarEnabled)
					{
						list.Add(item.Value);
					}
				}
				return list.ToArray(typeof(Interface.IUser)) as Interface.IUser[];
			}
		}
		
		public Interface.IUser[] FilterEnabledUsers
		{
			get
			{
				LoadUsers();
				ArrayList list = new ArrayList();
				foreach(DictionaryEntry item in _users)
				{
					if (((Interface.IUser)item.Value).FilterEnabled)
					{
						list.Add(item.Value);
					}
				}
				return list.ToArray(typeof(Interface.IUser)) as Interface.IUser[];
			}
		}
		#endregion

		#region IModule-implementation
		/// <summary>
		/// These are explicit interface implementations, so callers reach the fixed identity values
		/// only through an IModule reference.
		/// </summary>
		string Interface.IModule.ModuleShortName
		{
			get{ return "ADUM";}
		}

		string Interface.IModule.ModuleDescription
		{
			get{ return "Microsoft Active Directory User Module for PellaLor Enterprise";}
		}

		string Interface.IModule.ModuleFullName
		{
			get{ return "Microsoft Active Directory User Module";}
		}

		Guid Interface.IModule.ModuleGUID
		{
			get{ return new Guid("{A193D9BC-CA2E-4fea-BBC9-BE578BFA2C5C}");}
		}
		#endregion
	}
}
