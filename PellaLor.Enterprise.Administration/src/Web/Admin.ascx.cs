namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class Admin : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.TextBox cPW;
		protected System.Web.UI.WebControls.RequiredFieldValidator Requiredfieldvalidator2;
		protected System.Web.UI.WebControls.TextBox nPW;
		protected System.Web.UI.WebControls.RequiredFieldValidator Requiredfieldvalidator1;
		protected System.Web.UI.WebControls.TextBox nPWR;
		protected System.Web.UI.WebControls.RequiredFieldValidator Requiredfieldvalidator3;
		protected System.Web.UI.WebControls.CompareValidator CompareValidator1;
		protected System.Web.UI.WebControls.Panel preC;
		protected System.Web.UI.WebControls.Panel postC;
		protected System.Web.UI.WebControls.Literal litMessage;
		protected System.Web.UI.WebControls.Button btnChange;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if (IsPostBack == false)
			{
				this.postC.Visible = !(this.preC.Visible = true);
			}
		}

		private void Bind()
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
			this.btnChange.Click+=new System.EventHandler(this.btnChange_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnChange_Click(object sender, System.EventArgs e)
		{
			// The validators also check on the server, for a form posted without client script.
			if (!Page.IsValid)
				return;
			System.String error = "";
			try
			{
				EngineClient.Current.SetAdminPassword(cPW.Text, nPW.Text);
			}
			catch(Exception ex)
			{
				error = "Failed to change password<br /><i>Error: "+ex.Message+"</i>";
			}

			if (error=="")
			{
				litMessage.Text = "Password has been changed.";
				Cache.Remove("LOGGEDON");
				Session.Remove("ISAuthenticated");
			}
			else
				litMessage.Text = error;
			preC.Visible = false;
			postC.Visible = true;
		}
	}
}
