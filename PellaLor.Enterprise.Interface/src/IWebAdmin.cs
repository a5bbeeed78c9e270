/*
 * Web admin contract that can only be given the engine, never read it back.
 */
namespace PellaLor.Enterprise.Interface
{
    public interface IWebAdmin
    {
        IEngine PellaLorEngine { set; }
    }
}
