/*
 * Routes every .aspx request to a page built in code. GetHandler reduces the URL to the name of
 * its last segment and looks that name up in a shared table of ten names. For most names it builds
 * a BasePage whose form holds the matching user control, loaded from the application root, and
 * tells the menu which entry to highlight. For printuserlist, the page instead writes an HTML
 * table of the engine's user list during Load and ends the response. Names not in the table get
 * the text QUERY ERROR.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Data;
using System.Collections;

namespace PellaLor.Enterprise.Administration.Web
{
	public class AdminSite : IHttpHandlerFactory, System.Web.SessionState.IRequiresSessionState
	{
		/// <summary>
		/// Maps page names to case numbers; it is shared by all requests and filled on the first
		/// call to GetHandler.
		/// </summary>
		private static Hashtable _pageTypeTable = null;

		public AdminSite()
		{
		}

		public void Dispose()
		{
		}

		public void ReleaseHandler(System.Web.IHttpHandler handler)
		{
		}

		public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
		{
			if (_pageTypeTable==null)
			{
				_pageTypeTable = new Hashtable(22, 0.5f);
				_pageTypeTable.Add("default", 0);
				_pageTypeTable.Add("mailboxes", 1);
				_pageTypeTable.Add("toolbar", 2);
				_pageTypeTable.Add("filters", 3);
				_pageTypeTable.Add("statistics", 4);
				_pageTypeTable.Add("productkeys", 5);				
				_pageTypeTable.Add("admin", 6);
				_pageTypeTable.Add("logon", 7);
				_pageTypeTable.Add("nologon", 8);
				_pageTypeTable.Add("printuserlist", 9);
			}

			// Requests whose path does not end in .aspx return null, so no handler is supplied for
			// them.
			string hndlPth = context.Request.Url.AbsolutePath;
			if (!hndlPth.ToLower().EndsWith(".aspx"))
				return null;

			// These settings tell browsers and proxies not to cache or store any admin page, so
			// each visit reaches the server and passes through BasePage's logon check.
			context.Response.Cache.SetExpires(DateTime.MinValue);
			context.Response.Cache.SetAllowResponseInBrowserHistory(false);
			context.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
			context.Response.Cache.SetMaxAge(System.TimeSpan.FromSeconds(0));
			context.Response.Cache.SetValidUntilExpires(false);
			
			// Keeps only the last path segment, then lowercases it, trims it and cuts it at its
			// first dot. For example, "/admin/Filters.aspx" becomes "Filters.aspx", then
			// "filters", which maps to case 3.
			hndlPth = hndlPth.Substring(hndlPth.LastIndexOf("/"));
			if (hndlPth.StartsWith("/")) 
				hndlPth = hndlPth.Remove(0, 1);
			hndlPth = hndlPth.ToLower().Trim();
			if (hndlPth == "") hndlPth = "default.aspx";
			hndlPth = hndlPth.Substring(0, hndlPth.IndexOf("."));

			try
			{
				Controls.BasePage page ;
				DataSet ds;
				// A name that is not in the table gives null and falls through to the QUERY ERROR
				// answer below.
				object pageType = _pageTypeTable[hndlPth];
				if (pageType != null)
				{
					switch((int)pageType)
					{
						// Cases 0 to 8 differ only in the control they load and the menu index
						// they set; Logon and NoLogon highlight the first entry.
						case 0: // Frontpage
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Frontpage.ascx", page));
							page.menu.PageIndex = 0;
							return page;
						case 1: // Mailboxes
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Mailboxes.ascx", page));
							page.menu.PageIndex = 1;
							return page;
						case 2: // Toolbar
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Toolbar.ascx", page));
							page.menu.PageIndex = 2;
							return page;
						case 3: // Filters
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Filters.ascx", page));
							page.menu.PageIndex = 3;
							return page;
						case 4: // Statistics
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Statistics.ascx", page));
							page.menu.PageIndex = 4;
							return page;
						case 5: // ProductKeys
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("ProductKeys.ascx", page));
							page.menu.PageIndex = 5;
							return page;
						case 6: // Admin
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Admin.ascx", page));
							page.menu.PageIndex = 6;
							return page;
						case 7: // Logon
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("Logon.ascx", page));
							page.menu.PageIndex = 0;
							return page;
						case 8: // NoLogon
							page = new Controls.BasePage();
							page.form.Controls.Add(GetResourceControl("NoLogon.ascx", page));
							page.menu.PageIndex = 0;
							return page;
						case 9: // printuserlist
							// A page, so that the logon check of BasePage.OnInit runs first; the list is written
							// when the page loads.
							page = new Controls.BasePage();
							// A user list that is null, has no tables or has no rows gets just
							// "Error". Otherwise the first table row holds the column names, each
							// data cell is HTML-encoded, and DBNull cells show as NULL.
							page.Load += delegate
							{
								 ds = EngineClient.Current.GetUserlist();
								if (ds==null || ds.Tables.Count==0 || ds.Tables[0].Rows.Count==0)
								{
									context.Response.Write("Error");
									context.Response.End();
									return;
								}

								// write header

								context.Response.Write("<table border=0 width=100%><tr>");
								for(int h=0;h<ds.Tables[0].Columns.Count;h++)
								{
									context.Response.Write("<td>"+ds.Tables[0].Columns[h].ColumnName+"</td>");
								}
								context.Response.Write("</tr>");

								for(int i=0;i<ds.Tables[0].Rows.Count;i++)
								{
									context.Response.Write("<tr>");
									for(int h=0;h<ds.Tables[0].Columns.Count;h++)
									{
										context.Response.Write("<td>");
										if (ds.Tables[0].Rows[i].IsNull(h))
											context.Response.Write("NULL");
										else
											context.Response.Write(HttpUtility.HtmlEncode(ds.Tables[0].Rows[i][h].ToString()));
										context.Response.Write("</td>");
									}
									context.Response.Write("</tr>");
								}
								context.Response.Write("</table>");

								// Ends the request here: the text written is the whole answer and the page renders nothing.
								context.Response.End();
							};
							return page;
					}
				}
			}
			catch(System.Exception ex)
			{
				throw ex;
			}


			// Reached only for names that are not in the table.
			context.Response.Write("QUERY ERROR");
			context.Response.End();
			return null;
		}

		/// <summary>
		/// The "~/" prefix resolves the .ascx file against the application root, whatever folder
		/// the request URL named.
		/// </summary>
		private Control GetResourceControl(string control, Controls.BasePage page)
		{
			return page.LoadControl("~/"+control);
		}
	}

}
