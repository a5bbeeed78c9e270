using System;

namespace PellaLor.Enterprise.Interface.Updater
{
    /// <summary>
    /// Interface for post-processing actions (such as sending 
    /// update statistics, sending product activation data...)
    /// </summary>
    public interface IPostProcessor: IDisposable
    {
        /// <summary>
        /// Performs the action.
        /// </summary>
        void Run();
    }
}
