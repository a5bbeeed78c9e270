/*
 * Identifies a module by three names and a Guid; the mail-server, user-directory and filter
 * contracts all extend it.
 */
using System;

namespace PellaLor.Enterprise.Interface
{
    public interface IModule
    {
        string ModuleShortName { get; }

        string ModuleDescription { get; }

        string ModuleFullName { get; }

        Guid ModuleGUID { get; }
    }
}
