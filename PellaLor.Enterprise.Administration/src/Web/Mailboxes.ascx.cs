/*
 * Shows the user list in a paged grid where filtering and toolbar use are switched per user. It
 * also compares licensed mailboxes with filter-enabled users, where the licensed count is the sum
 * of the Clients column over all active product keys. The user list is cached for the whole
 * application. Saving edits the cached rows for the current grid page, sends only the changed rows
 * to the engine, removes the cache entry and rebinds from a fresh copy.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Xml;

	public class Mailboxes : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DataGrid dgUsers;
		protected System.Web.UI.WebControls.DataList DataList1;

		protected System.Web.UI.WebControls.Panel pnlLicError;
		protected System.Web.UI.WebControls.Label lblActiveMailboxCount;
		protected System.Web.UI.WebControls.Label lblMissing;
		protected System.Web.UI.WebControls.Label lblMailboxCount;
		protected System.Web.UI.WebControls.Label lblActiveProductKeys;
		protected System.Web.UI.WebControls.Button btnUpdate;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// The grid is bound only on the first request; on postbacks it keeps its rows from
			// ViewState until an event handler rebinds it.
			if (IsPostBack == false)
				Bind();



			DataSet productKeys = EngineClient.Current.GetActiveProductKeys();
			
			long totalkeycount = 0;
			if (productKeys.Tables.Count>0)
			{
				foreach(System.Data.DataRow dr in productKeys.Tables[0].Rows)
				{
					totalkeycount += System.Convert.ToInt64(dr["Clients"]);
				}
				lblActiveProductKeys.Text = productKeys.Tables[0].Rows.Count.ToString();
			}
			else
			{
				lblActiveProductKeys.Text = "0";
			}

			lblMailboxCount.Text = totalkeycount.ToString();
			lblActiveMailboxCount.Text = EngineClient.Current.FilterEnabledUserCount.ToString();
			
			// Example: keys with 50 and 25 clients give 75. With 80 filter-enabled users the
			// licence panel appears and shows 5 missing.
			if (totalkeycount < EngineClient.Current.FilterEnabledUserCount)
			{
				pnlLicError.Visible = true;
				lblMissing.Text = (EngineClient.Current.FilterEnabledUserCount - totalkeycount).ToString();
			}
			else
			{
				pnlLicError.Visible = false;
			}
		}

		private void Bind()
		{
			DataSet ds = GetUsers();
				
			// Rows are sorted by Username here and in btnUpdate_Click, so grid row positions match
			// indexes into the same sorted array.
			dgUsers.DataSource = ds.Tables[0].Select("", "Username ASC");
			dgUsers.DataBind();
		}

		private DataSet GetUsers()
		{
			// The list is cached for five days under a key shared by all sessions; btnUpdate_Click
			// removes the entry after a save that changes rows.
			DataSet	users = Context.Cache["_IUsers"] as DataSet;
			if (users==null)
			{
				users = EngineClient.Current.GetUserlist();

				Context.Cache.Add("_IUsers", users, null, System.DateTime.Now.AddDays(5), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

			return users;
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
			this.dgUsers.PageIndexChanged+=new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgUsers_PageIndexChanged);
			this.btnUpdate.Click+=new System.EventHandler(this.btnUpdate_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			// Save settings
			string filterUsers = Request.Form["chkFilter"];
			if (filterUsers==null) filterUsers = "";
			// Posted checkbox values arrive joined by commas. Wrapping them in commas and
			// lowercasing lets IndexOf match whole names only: "Ann,bob" becomes ",ann,bob,", and
			// user Bob is found as ",bob,".
			filterUsers = "," + filterUsers + ",";
			filterUsers = filterUsers.ToLower();

			string toolbarUsers = Request.Form["chkToolbar"];
			if (toolbarUsers==null) toolbarUsers = "";
			toolbarUsers = "," + toolbarUsers + ",";
			toolbarUsers = toolbarUsers.ToLower();

			DataSet users = GetUsers();
			DataRow[] rows = users.Tables[0].Select("", "Username ASC");
			// Only rows on the current grid page are touched, because unchecked boxes are not
			// posted and their absence means disabled. With PageSize 20 on the second page (index
			// 1), that is rows 20 to 39.
			for (int i = dgUsers.CurrentPageIndex*dgUsers.PageSize; i < dgUsers.CurrentPageIndex*dgUsers.PageSize+dgUsers.PageSize && i<rows.Length;i++)
			{
				DataRow dr = rows[i];
				bool isFilterEnabled = Convert.ToBoolean(dr["FilterEnabled"]);
				bool isToolbarEnabled = Convert.ToBoolean(dr["ToolbarEnabled"]);

				int idx = filterUsers.IndexOf(","+dr["Username"].ToString().ToLower()+",");
				if (idx>-1)
				{
					// Values are written only when they differ, because any assignment marks the
					// row modified and would send an unchanged user to the engine.
					if (isFilterEnabled==false)
						dr["FilterEnabled"] = true.ToString();
				}
				else 
				{
					if (isFilterEnabled==true)
						dr["FilterEnabled"] = false.ToString();
				}

				idx = toolbarUsers.IndexOf(","+dr["Username"].ToString().ToLower()+",");
				if (idx>-1)
				{
					if (isToolbarEnabled==false)
						dr["ToolbarEnabled"] = true.ToString();
				}
				else 
				{
					if (isToolbarEnabled==true)
						dr["ToolbarEnabled"] = false.ToString();
				}
			}
			XmlDocument xd = new System.Xml.XmlDocument();
			xd.CreateNode(XmlNodeType.Element, "Users", "");
			// Picks the rows whose values were assigned above. Clone copies only the schema, so
			// each changed row is added as a new row of the copy.
			DataRow[] rowsChanged = users.Tables[0].Select("", "", DataViewRowState.ModifiedCurrent);

			if (rowsChanged.Length>0)
			{
				DataSet changedUsers = users.Clone();
				foreach(DataRow changedUserRow in rowsChanged)
				{
					changedUsers.Tables[0].Rows.Add(changedUserRow.ItemArray);
				}

				EngineClient.Current.UpdateUserlist(changedUsers);
				// Removing the entry makes the Bind below fetch the updated list from the engine.
				Context.Cache.Remove("_IUsers");
			}
			
			Bind();
		}

		private void dgUsers_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
			// Rebinds so the grid shows the rows of the new page.
			dgUsers.CurrentPageIndex = e.NewPageIndex;
			Bind();
		}
	}
}
