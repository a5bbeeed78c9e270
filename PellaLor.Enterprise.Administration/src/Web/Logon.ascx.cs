namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class Logon : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Button btnSubmit;
		protected System.Web.UI.WebControls.TextBox TextBox1;

		private void Page_Load(object sender, System.EventArgs e)
		{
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
			this.btnSubmit.Click+=new System.EventHandler(this.btnSubmit_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnSubmit_Click(object sender, System.EventArgs e)
		{
			// The engine receives the URL-encoded text, so characters such as spaces or '&' reach
			// it escaped rather than as typed.
			string pass = Server.UrlEncode(TextBox1.Text);
			// A wrong password does nothing here; the control simply renders again.
			if (EngineClient.Current.ValidateAdminPassword(pass))
			{
				Session.Add("ISAuthenticated", true);
				// The cache entry is shared by all users and expires ten minutes after this logon;
				// Add leaves any existing entry unchanged.
				Cache.Add("LOGGEDON", 1, null, DateTime.Now.AddMinutes(10), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
				Response.Redirect("default.aspx", true);
			}
		}
	}
}
