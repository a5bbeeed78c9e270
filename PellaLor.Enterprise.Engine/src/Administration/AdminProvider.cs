using System.Web.Services;

namespace PellaLor.Enterprise.Administration
{
	/// <summary>
	/// Administration web service.
	/// </summary>
	[WebService(Namespace   = "http://www.pellalor.example/enterprise/" , 
				Name        = "PellaLor Enterprise Administration Interface",
				Description = "Administration interface for PellaLor Enterprise")]
	public class AdminProvider : WebService
	{
		/// <summary>
		/// constructor
		/// </summary>
		public AdminProvider()
		{
		}
	}
}
