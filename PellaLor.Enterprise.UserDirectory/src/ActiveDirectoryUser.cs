/*
 * Holds one mail-enabled directory entry as a snapshot, reading path, full name, account name,
 * alias and mail domain from the entry once in the constructor. The two flags can be set in memory
 * through the property setters, which also stamp LastRefreshed. The Enable and Disable methods
 * instead write both current flags to the registry through ActiveDirectory.SetClientEnabledState.
 */
using System;
using System.Collections.Generic;

namespace PellaLor.Enterprise.UserDirectory
{
    public class ActiveDirectoryUser: PellaLor.Enterprise.Interface.IUser
    {
        string _samAccountName;
        string _adPath;
        string _fullName;
        string _mailboxDomain = "";
        string _exchangeAlias;
        DateTime _lastRefreshed;
        bool _filterEnabled = false;
        bool _toolbarEnabled = false;

        internal ActiveDirectoryUser(System.DirectoryServices.DirectoryEntry user, bool filterEnabled, bool toolbarEnabled)
        {
            _adPath = user.Path;
            // Drops the first three characters of the entry name, so "CN=Example User" becomes
            // "Example User".
            _fullName = user.Name.Remove(0, 3);
            _samAccountName = user.Properties["sAMAccountName"].Value.ToString();
            // The lower-cased, trimmed mailNickname is replaced below by the primary address's
            // local part when that address contains "@".
            _exchangeAlias = user.Properties["mailNickname"][0].ToString().ToLower().Trim();
            _filterEnabled = filterEnabled;
            _toolbarEnabled = toolbarEnabled;
            
            string primaryMailAddress = user.Properties["mail"][0].ToString();
            if (primaryMailAddress.IndexOf("@") > -1)
            {
                _mailboxDomain = primaryMailAddress.Substring(primaryMailAddress.IndexOf("@") + 1).ToLower().Trim();
                primaryMailAddress = primaryMailAddress.Substring(0, primaryMailAddress.IndexOf("@")).ToLower().Trim();
                if (primaryMailAddress != _exchangeAlias)
                {
                    _exchangeAlias = primaryMailAddress;
                }
            }
            _lastRefreshed = DateTime.Now;
        }

        #region IUser-implementation
        public DateTime LastRefreshed
        {
            get
            {
                return _lastRefreshed;
            }
        }

        public string Path
        {
            get
            {
                return _adPath;
            }
        }

        public string MailboxUsername
        {
            get
            {
                return _exchangeAlias;
            }
        }

        public string MailboxDomainName
        {
            get
            {
                return _mailboxDomain;
            }
        }
	    
        /// <summary>
        /// The setter changes only the in-memory flag and writes nothing to the registry.
        /// </summary>
        public bool FilterEnabled
        {
            get
            {
                return _filterEnabled;
            }
            set
            {
                _filterEnabled = value;
                _lastRefreshed = DateTime.Now;
            }
        }

        public string Username
        {
            get
            {
                return _samAccountName;
            }
        }

        public string Fullname
        {
            get
            {
                return _fullName;
            }
        }

        public bool ToolbarEnabled
        {
            get
            {
                return _toolbarEnabled;
            }
            set
            {
                _toolbarEnabled = value;
                _lastRefreshed = DateTime.Now;
            }
        }

        /// <summary>
        /// Stores the changed flag together with the current value of the other flag under the
        /// sAMAccountName, and does not update LastRefreshed.
        /// </summary>
        public void EnableFilter()
        {
            _filterEnabled = true;
            ActiveDirectory.SetClientEnabledState(Username, FilterEnabled, ToolbarEnabled);
        }

        public void DisableFilter()
        {
            _filterEnabled = false;
            ActiveDirectory.SetClientEnabledState(Username, FilterEnabled, ToolbarEnabled);
        }

        /// <summary>
        /// Toolbar counterpart of EnableFilter, which also stores the current filter flag alongside
        /// the changed one.
        /// </summary>
        public void EnableToolbar()
        {
            _toolbarEnabled = true;
            ActiveDirectory.SetClientEnabledState(Username, FilterEnabled, ToolbarEnabled);
        }
        
        public void DisableToolbar()
        {
            _toolbarEnabled = false;
            ActiveDirectory.SetClientEnabledState(Username, FilterEnabled, ToolbarEnabled);
        }
	    #endregion
    }
}
