/*
 * Lists the filters and hosts the settings editor for one chosen filter. The list comes from a
 * DataSet cached for the whole application and is rebound on every load. Choosing a filter
 * redirects with its GUID in the query string. Each later load rebuilds the editor from that GUID,
 * or from ViewState on postbacks, by loading the filter's admin control from an assembly in bin.
 * Save passes the control's settings back to the engine.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
    using System.Reflection;
	using System.IO;
	using PellaLor.Enterprise.Interface;

	public class Filters : System.Web.UI.UserControl
	{
		/// <summary>
		/// Holds the GUID of the filter being edited. It and the module name below, in the form
		/// "type, assembly", are kept in ViewState and always cleared together.
		/// </summary>
		public string currentEdit="";
		private string currentEditModule="";
		private System.Web.UI.Control currentEditControl = null;

		protected System.Web.UI.WebControls.Panel pnlEdit;
		protected System.Web.UI.WebControls.Repeater repFilters;

		private void Page_Load(object sender, System.EventArgs e)
		{
			Bind();
			
			if (ViewState["____cEdit"] != null)
				currentEdit = ViewState["____cEdit"].ToString();
				
			if (ViewState["____cEditM"] != null)
				currentEditModule = ViewState["____cEditM"].ToString();


			// A query string counts only when both fGUID and fASM are present. The module name is
			// then taken from the engine rather than from fASM, and an unknown GUID clears the
			// edit.
			if (Request["fGUID"]!=null && Request["fASM"]!=null)
			{
				string guid = Request["fGUID"];
				string filterModuleName = EngineClient.Current.GetFilterAdminFullname(guid);
				if (filterModuleName == null || filterModuleName == "")
				{
					guid = "";
					filterModuleName = "";
				}
				ViewState["____cEdit"] = currentEdit = guid;
				ViewState["____cEditM"] = currentEditModule = filterModuleName;
			}

			// The editor must be rebuilt on every load, before postback events run, so that the
			// Save button added in AddFilterAdmin can receive its click.
			if (currentEdit!="" && currentEditModule!="")
			{
				this.AddFilterAdmin();
			}
			else
			{
				ViewState["____cEdit"] = currentEdit = "";
				ViewState["____cEditM"] = currentEditModule = "";
			}
		}

		private void Bind()
		{
			// The filter list is cached for five days under a key shared by all sessions.
			DataSet	filters = Context.Cache["_IFilters"] as DataSet;
			if (filters==null)
			{
				filters = EngineClient.Current.GetFilters();

				Context.Cache.Add("_IFilters", filters, null, System.DateTime.Now.AddDays(5), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

			this.repFilters.DataSource = filters;
			this.repFilters.DataBind();
		}

		/// <summary>
		/// Expects a Button whose CommandArgument holds the filter GUID; any other sender hides the
		/// edit panel.
		/// </summary>
		public void ConfigureFilter(object sender, System.EventArgs e)
		{
			Button btn = sender as Button;
			if (btn!=null)
			{
				String guid = btn.CommandArgument;
				String filterModuleName = EngineClient.Current.GetFilterAdminFullname(guid);
				pnlEdit.Visible = true;

				if (filterModuleName== null || filterModuleName=="")
				{
					pnlEdit.Controls.Clear();
					pnlEdit.Controls.Add(new LiteralControl("<h2>Filter cannot be configured</h2>"));
					ViewState["____cEdit"] = currentEdit = "";
					ViewState["____cEditM"] = currentEditModule = "";
					return;
				}
				
				// Redirecting makes the next request a plain GET, which opens the editor through
				// the query-string branch in Page_Load.
				Response.Redirect(Request.Url.AbsolutePath+"?fGUID="+guid+"&fASM="+filterModuleName, true);
				return;
			}
			pnlEdit.Visible = false;
		}

		private void AddFilterAdmin()
		{
			this.pnlEdit.Visible = false;
			try
			{
				// For example, "Ns.FilterAdmin, FilterAsm" splits into the type "Ns.FilterAdmin"
				// and the file bin\FilterAsm.dll. The resolved paths are compared so that only a
				// file directly in bin is loaded; "..\Other" or "sub\Other" raise
				// ArgumentException. A module name without a comma fails at the index and lands in
				// the catch.
				string[] typeAndAssembly = currentEditModule.Split(',');
				string binPath = Path.GetFullPath(Server.MapPath("bin/")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string assemblyPath = Path.GetFullPath(Server.MapPath("bin/"+typeAndAssembly[1].Trim()+".dll"));
				if (!assemblyPath.StartsWith(binPath, StringComparison.OrdinalIgnoreCase) || assemblyPath.IndexOf(Path.DirectorySeparatorChar, binPath.Length) >= 0)
					throw new ArgumentException("Invalid filter module: " + typeAndAssembly[1].Trim());
				Assembly assembly = Assembly.LoadFrom(assemblyPath);

				// The type name is matched ignoring case, and its constructor receives the
				// filter's current settings. A type that is not a Control leaves the panel hidden.
				this.currentEditControl = assembly.CreateInstance(typeAndAssembly[0].Trim(), true, System.Reflection.BindingFlags.CreateInstance, null, new object[] {EngineClient.Current.GetFilterSettings(currentEdit)}, System.Threading.Thread.CurrentThread.CurrentCulture, null) as System.Web.UI.Control;
				if (this.currentEditControl != null)
				{
					pnlEdit.Controls.Add(this.currentEditControl);
					this.pnlEdit.Visible = true;

					Button btn = new Button();
					btn.Text = "Save changes";
					btn.Click += new EventHandler(this.btnSave_Click);
					pnlEdit.Controls.Add(new LiteralControl("<div align=\"right\"><hr width=\"100%\" size=1 noshade />"));
					pnlEdit.Controls.Add(btn);
					pnlEdit.Controls.Add(new LiteralControl("</div>"));
				}
			}
			catch (System.Exception ex)
			{
				// Any failure writes the exception text into the response and clears the edit
				// state, so the next load shows only the list.
				Response.Write(ex.ToString());
				ViewState["____cEdit"] = currentEdit = "";
				ViewState["____cEditM"] = currentEditModule = "";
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

		private void btnSave_Click(object sender, System.EventArgs e)
		{
			// Settings are saved only when the admin control derives from BaseSPAMfilterWebAdmin,
			// which supplies them through FilterSettings.
			if (this.currentEditControl != null)
			{
				BaseSPAMfilterWebAdmin filterAdmin = this.currentEditControl as BaseSPAMfilterWebAdmin;
				if (filterAdmin!=null)
				{
					EngineClient.Current.SetFilterSettings(currentEdit, filterAdmin.FilterSettings);
				}
			}
		}
		
	}
}
