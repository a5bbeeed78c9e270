/*
 * Declares the engine that modules and the web admin reach: it starts and stops, exposes the mail
 * server and user directory modules, and filters messages. It also guards an admin password and
 * reads and updates user, toolbar, filter, statistics, product key and version data. Most of that
 * data is exchanged as DataSet objects.
 */
using System.Data;

namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Central engine contract that modules and the web admin are handed through their write-only
	/// PellaLorEngine property.
	/// </summary>
	public interface IEngine
	{
        void Start();
        void Stop();
		
        IMailServerModule MailServer { get; }

		IUserDirectoryModule UserDirectory { get; }
		
        /// <summary>
        /// Returns nothing, unlike ISPAMfilter.FilterMessage, which returns a
        /// FILTER_MESSAGE_RESPONSE, so callers of the engine get no verdict from this call.
        /// </summary>
        void FilterMessage(IMailMessage message);

        void ProcessClientMessages(IMailMessage message);
		
        bool ValidateAdminPassword(string password);
		/// <summary>
		/// Takes the current password as well as the new one, while ValidateAdminPassword only
		/// checks a candidate.
		/// </summary>
		void SetAdminPassword(string currentPassword, string newPassword);

        long FilterEnabledUserCount{ get; }

        DataSet GetUserlist();
        void UpdateUserlist(DataSet changedUsers);

        DataSet GetToolbarSettings();
        void SetToolbarSettings(DataSet newToolbarSettings);

        DataSet GetFilters();

        string GetFilterAdminFullname(string filterGuid);

		void SetFilterSettings(string filterGuid, DataSet filterSettings);
		
        DataSet GetFilterSettings(string filterGuid);
        DataSet GetFilterStatistics(string filterGuid);

        DataSet GetGlobalStatistics();
        DataSet GetUserStatistics();

        DataSet GetActiveProductKeys();
        DataSet GetProductKeys();

        string AddProductKey(string productKey);

        DataSet GetVersionInfo();
    }
}
