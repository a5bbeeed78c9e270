/*
 * User control that lists stored product keys, shows how many keys are active and how many
 * mailboxes they cover, and warns when more mailboxes are enabled than the keys allow. A new key
 * is typed in five text boxes, each checked by the same server validator. When the page is valid,
 * the joined key goes to the engine client. The engine's reply or the exception text is shown
 * through the shared validator cv.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for ProductKeys.
	/// </summary>
	public class ProductKeys : UserControl
	{
		protected System.Web.UI.WebControls.TextBox npk1;
		protected System.Web.UI.WebControls.TextBox npk2;
		protected System.Web.UI.WebControls.TextBox npk3;
		protected System.Web.UI.WebControls.TextBox npk4;
		protected System.Web.UI.WebControls.Button btnAddNpk;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Clears any message left on cv. Load runs before the click handler, which may set it
			// again on the same request.
			cv.IsValid = true;
			DataSet ds = EngineClient.Current.GetProductKeys();
			// With no table returned, the labels and the warning panel keep whatever state they
			// had.
			if (ds.Tables.Count > 0)
			{
				// An empty filter keeps every row, and the rows are ordered by the Start column,
				// oldest first.
				repProductKeys.DataSource = ds.Tables[0].Select("", "Start ASC");
				repProductKeys.DataBind();

				DataSet ds2 = EngineClient.Current.GetActiveProductKeys();
				long numberOfClients = 0;
				if (ds2.Tables.Count > 0)
				{
					lblActiveKeys.Text = ds2.Tables[0].Rows.Count.ToString();
					foreach (DataRow r in ds2.Tables[0].Rows)
					{
						// Summing Clients over all active keys gives the number of mailboxes the
						// licences cover.
						numberOfClients += Convert.ToInt64(r["Clients"]);
					}
					lblForMailboxes.Text = numberOfClients.ToString();
				}
				else
				{
					// numberOfClients stays 0 here, so any enabled mailbox will show the warning
					// below.
					lblActiveKeys.Text = lblForMailboxes.Text = "0";
				}
				long activeMailboxes = EngineClient.Current.FilterEnabledUserCount;
				lblActiveMailboxes.Text = activeMailboxes.ToString();
				// Example: 120 enabled mailboxes against 100 covered shows the panel, with 20 in
				// both missing labels.
				if (activeMailboxes > numberOfClients)
				{
					licError.Visible = true;
					lblMissing2.Text = lblMissing.Text = (activeMailboxes - numberOfClients).ToString();
				} 
				else
				{
					licError.Visible = false;
				}
			}
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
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
			this.cvNpk1.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.cvNpk1_ServerValidate);
			this.cvNpk2.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.cvNpk1_ServerValidate);
			this.cvNpk3.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.cvNpk1_ServerValidate);
			this.cvNpk4.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.cvNpk1_ServerValidate);
			this.cvNpk5.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.cvNpk1_ServerValidate);
			this.btnAddNpk.Click += new System.EventHandler(this.btnAddNpk_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		#region Product Keys

		/// <summary>
		/// All five validators use this one handler. A part is four characters plus a check
		/// character. The codes of the first four characters are summed, then the decimal digits of
		/// that sum are summed, and the result modulo 34 indexes pkverify. Example: "AAAA" gives
		/// 4*65=260, 2+6+0=8, and index 8 is 'I', so "AAAAI" passes.
		/// </summary>
		private void cvNpk1_ServerValidate(object source, ServerValidateEventArgs args)
		{
			// Empty, shorter or longer input fails at once, before any Substring call.
			if(args.Value.Length != 5)
			{
				args.IsValid = false;
				return;
			}
			const string pkverify = "ABCDEFGHIJKLMNPQRSTUVWXYZ123456789"; // possible characters in the license validation character.
			
			string license = args.Value.Substring(0,4);
			string verify = args.Value.Substring(4,1);
			
			int classicsuma = 0, ciferssla = 0;
			for (int c=0;c<4;c++)
			{
				// Character codes are summed as typed, so upper and lower case letters give
				// different sums. Only the check character is compared without regard to case.
				classicsuma += license[c];
			}
			string classicsumasting = classicsuma.ToString();
			for(int c=0;c<classicsumasting.Length;c++)
			{
				ciferssla += Convert.ToInt32(classicsumasting.Substring(c,1));
			}
			int y = ciferssla % pkverify.Length;
			string x = pkverify.Substring(y,1);
			args.IsValid = verify.ToUpper() == x.ToUpper();
		}

		private void btnAddNpk_Click(object sender, System.EventArgs e)
		{
			if(Page.IsValid)
			{
				try
				{
					// Five valid parts give a 25-character key, upper-cased before it is sent.
					string result = EngineClient.Current.AddProductKey((npk1.Text+npk2.Text+npk3.Text+npk4.Text+npk5.Text).ToUpper());
					// cv is made invalid even on success, only so the engine's reply appears as
					// its error message.
					cv.IsValid = false;
					cv.ErrorMessage = result;
				}
				catch (Exception ex)
				{
					cv.IsValid = false;
					cv.ErrorMessage = "PellaLor was unable to add the new productkey. The error was: " + ex.Message;
				}
			}
		}

		#endregion
		protected System.Web.UI.WebControls.Repeater repProductKeys;
		protected System.Web.UI.WebControls.CustomValidator cvNpk1;
		protected System.Web.UI.WebControls.CustomValidator cvNpk2;
		protected System.Web.UI.WebControls.CustomValidator cvNpk3;
		protected System.Web.UI.WebControls.CustomValidator cvNpk4;
		protected System.Web.UI.WebControls.CustomValidator cvNpk5;
		protected System.Web.UI.WebControls.Label lblActiveKeys;
		protected System.Web.UI.WebControls.Label lblForMailboxes;
		protected System.Web.UI.WebControls.Label lblActiveMailboxes;
		protected System.Web.UI.WebControls.Label lblMissing2;
		protected System.Web.UI.WebControls.Label lblMissing;
		protected System.Web.UI.WebControls.Panel licError;
		protected System.Web.UI.WebControls.CustomValidator cv;
		protected System.Web.UI.WebControls.TextBox npk5;
	}
}
