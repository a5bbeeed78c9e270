/*
 * Fills a status page from three local registry keys and the engine's version info. Installation
 * details come from the product's own key, with "-- Not set --" for absent values. Windows name
 * and version, and the Exchange services version, come from their own keys; a missing key leaves
 * its labels unchanged. Engine rows are read by position, and filter versions are bound to a
 * repeater.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using Microsoft.Win32;

	public class Overview : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Label lblEngineVersion;
		protected System.Web.UI.WebControls.Label lblMp;
		protected System.Web.UI.WebControls.Label lblMpDesc;
		protected System.Web.UI.WebControls.Label lblMpVer;
		protected System.Web.UI.WebControls.Label lblUd;
		protected System.Web.UI.WebControls.Label lblUdDesc;
		protected System.Web.UI.WebControls.Label lblUdVer;
		protected System.Web.UI.WebControls.Label lblCompany;
		protected System.Web.UI.WebControls.Label lblContact;
		protected System.Web.UI.WebControls.Label lblEmail;
		protected System.Web.UI.WebControls.Label lblCustomerID;
		protected System.Web.UI.WebControls.Label lblInstallationID;
		protected System.Web.UI.WebControls.Label lblWindows;
		protected System.Web.UI.WebControls.Label lblWindowsVer;
		protected System.Web.UI.WebControls.Label lblMailserver;
		protected System.Web.UI.WebControls.Label lblMailserverVersion;
		protected System.Web.UI.WebControls.Repeater repFilters;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Installation info
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Installation");

			if (rk != null)
			{
				// A value that is present but not a string becomes null through the as cast.
				lblCompany.Text		= rk.GetValue("Company", "-- Not set --") as string;
				lblContact.Text		= rk.GetValue("Contact", "-- Not set --") as string;
				lblEmail.Text		= rk.GetValue("Email", "-- Not set --") as string;
				// Braces are removed from the Identity value before display.
				lblInstallationID.Text = (rk.GetValue("Identity", "-- Not set --") as string).Replace("{", "").Replace("}", "");
				lblCustomerID.Text	= rk.GetValue("CustomerID", "-- Not set --") as string;
				rk.Close();
			}


			// OS Version
			rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
			if (rk != null)
			{
				lblWindows.Text		= rk.GetValue("ProductName", "") as string;
				lblWindowsVer.Text	= rk.GetValue("CurrentVersion", "") as string;
				rk.Close();
			}

			rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Setup");
			// The mail server label is fixed text; only its version depends on the registry.
			lblMailserver.Text = "Microsoft Exchange Server";
			if (rk != null)
			{
				// ToString accepts a registry value of any type here, unlike the as casts above.
				lblMailserverVersion.Text = rk.GetValue("Services Version", "").ToString();
				rk.Close();
			}

			// Row 0 gives the engine version, row 1 fills the lblMp labels and row 2 fills the
			// lblUd labels. With fewer rows, the later labels stay unchanged.
			DataSet ds = EngineClient.Current.GetVersionInfo();
			if (ds.Tables["EngineVersionInfo"]!=null)
			{
				DataTable dt = ds.Tables["EngineVersionInfo"];
				if (dt.Rows.Count>0)
					lblEngineVersion.Text = dt.Rows[0]["ModuleVersion"].ToString();
				if (dt.Rows.Count>=2)
				{
					lblMp.Text = dt.Rows[1]["ModuleName"].ToString();
					lblMpDesc.Text = dt.Rows[1]["ModuleDescription"].ToString();
					lblMpVer.Text = dt.Rows[1]["ModuleVersion"].ToString();
				}
				if (dt.Rows.Count>=3)
				{
					lblUd.Text = dt.Rows[2]["ModuleName"].ToString();
					lblUdDesc.Text = dt.Rows[2]["ModuleDescription"].ToString();
					lblUdVer.Text = dt.Rows[2]["ModuleVersion"].ToString();
				}
			}
			
			// If the FilterVersionInfo table is missing, the repeater is never bound and renders
			// no items.
			if (ds.Tables["FilterVersionInfo"]!=null)
			{

				this.repFilters.DataSource = ds.Tables["FilterVersionInfo"];
				this.repFilters.DataBind();
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
