/*
 * Declares the mail-server module, which receives the engine through a setter, reads and writes
 * per-user filter properties, and blocks messages.
 */
using System.Collections.Specialized;

namespace PellaLor.Enterprise.Interface
{
	public interface IMailServerModule:IModule
	{
        IEngine PellaLorEngine { set; }

        void UpdateUserState(IUser user);

        StringDictionary GetFilterProperties(string filterName, IUser user);
        void SetFilterProperties(string filterName, IUser user, StringDictionary properties);

        void BlockMessage(IMailMessage message);
    }
}
