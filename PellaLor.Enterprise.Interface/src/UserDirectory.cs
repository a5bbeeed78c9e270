/*
 * Declares users whose filter and toolbar flags are read-only properties that change through the
 * enable and disable methods. It also declares a directory that lists users and finds one by
 * username and domain.
 */
namespace PellaLor.Enterprise.Interface
{
	public interface IUser
	{
		string Username { get; }
		string MailboxUsername { get; }
        string MailboxDomainName { get; }
        string Fullname { get; }

		bool FilterEnabled { get; }
        bool ToolbarEnabled { get; }
         
		void EnableFilter();
		void DisableFilter();
        void EnableToolbar();
        void DisableToolbar();
    }

    public interface IUserDirectoryModule : IModule
	{
		IUser[] AllUsers { get; }
		IUser[] ToolbarEnabledUsers { get; }
		IUser[] FilterEnabledUsers { get; }
	
		IUser this[string Username, string UserDomain] { get; }
    }
}
