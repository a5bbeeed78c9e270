/*
 * Implements IWebAdmin by taking an engine reference through a write-only property.
 */
namespace PellaLor.Enterprise.Administration
{
	using System.Runtime.Remoting; 
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Resources;

	using PellaLor.Enterprise.Interface;

	public class WebAdmin : IWebAdmin
	{
		#region Constructors & Destructors
		
		public WebAdmin()
		{
		}
		
		#endregion

		#region public properties
		public IEngine PellaLorEngine
		{
			set
			{
				_engineReference = value;
			}
		}
		
		#endregion

		#region Private fields
		/// <summary>
		/// Static, so each set replaces the one reference shared across this assembly.
		/// </summary>
		internal static IEngine _engineReference = null;
		#endregion 
	}}
