/*
 * Declares a parameterless delegate type that returns a boolean.
 */
namespace PellaLor.Enterprise
{
	internal delegate bool CommunicationDelegate();
}
