/*
 * Supplies the shared page frame and the logon gate for the pages AdminSite builds. BasePage adds
 * the header, menu, form and footer in that order, so content that AdminSite puts into form
 * renders between the menu and the footer. Its OnInit redirects each request based on the
 * session's ISAuthenticated flag and the LOGGEDON cache entry, which is shared by the whole
 * application and set by Logon. Menu opens the container and content divs and PageHeader opens the
 * html and body tags; PageFooter closes all of them.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace PellaLor.Enterprise.Administration.Web.Controls
{
	public class BasePage : Page, System.Web.SessionState.IRequiresSessionState
	{
		public HtmlForm form = new HtmlForm();
		public Menu menu = new Menu();
		public BasePage()
		{
			// Written for ASP.NET 1.1, which had no event validation: the Filters page binds its
			// repeater again on every load, so a Configure click reaches a button no longer in the tree.
			EnableEventValidation = false;
			Controls.Add(new PageHeader());
			Controls.Add(this.menu);
			Controls.Add(this.form);
			Controls.Add(new PageFooter());
		}

		/// <summary>
		/// The check is skipped for any path ending in logon.aspx, which also covers nologon.aspx,
		/// so those pages can render.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit (e);
			if (Request.Url.AbsolutePath.ToLower().EndsWith("logon.aspx"))
				return;

			bool logonValid = true;
			string logonDest = "";

			// Logon stores the flag as true, which Convert.ToInt32 turns into 1. There are three
			// outcomes. An authenticated session passes, and if LOGGEDON is absent it restarts
			// that entry for ten minutes. An unauthenticated session goes to logon.aspx when no
			// LOGGEDON entry exists, and to nologon.aspx when one does.
			if (Session["ISAuthenticated"] == null || Convert.ToInt32(Session["ISAuthenticated"])==0)
			{
				logonDest = "/logon.aspx";
				logonValid = false;
			}
		
			if (Cache["LOGGEDON"] == null || Convert.ToInt32(Cache["LOGGEDON"])==0)
			{
				if (logonValid)
					Cache.Add("LOGGEDON", 1, null, DateTime.Now.AddMinutes(10), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
				else
					logonDest = "logon.aspx";
			}
			else if (logonValid==false)
				logonDest = "nologon.aspx";

			// Passing true to Redirect ends the request, so no later page step runs.
			if (logonDest != "")						
				Response.Redirect(logonDest, true);
		}
	}


	public class Menu : System.Web.UI.WebControls.WebControl
	{
		/// <summary>
		/// Render this control to the output parameter specified.
		/// </summary>
		/// <param name="writer"> The HTML writer to write out to </param>
		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div id=\"container\"><div id=\"header\"><div id=\"logo\"><h2><a href=\"Default.aspx\"><span>PellaLor</span></a></h2></div>");
			writer.Write("<div id=\"menu\"><ul>");

			// PageIndex chooses both the active entry and the description text. It must lie
			// between 0 and 7, or the description lookup below throws.
			for (int idx = 0; idx < menuItems.Length; idx++)
			{
				writer.Write("<li");
				if (this.PageIndex == idx) writer.Write(" class=\"active\"");
				writer.Write("><a href=\"" + ((string[]) menuItems[idx])[1] + "\">" + ((string[]) menuItems[idx])[0] + "</a></li>");
			}
			writer.Write("</ul></div>");
			writer.Write("<div id=\"exadmin\">" + ((string[]) menuItems[this.PageIndex])[2] + "&nbsp;</div></div>");
			writer.WriteLine();
			writer.WriteLine("<div class=\"content\">");
		}
		/// <summary>
		/// Each entry holds a label, a link and the description shown for the active page.
		/// Positions match the menu indexes that AdminSite sets.
		/// </summary>
		private object[] menuItems = new object[] {
			new string[] { "Frontpage", 		"default.aspx", Configuration.Name},
			new string[] { "Mailboxes", 		"mailboxes.aspx", "Enable/disable mailboxes"},
			new string[] { "", 					"", ""},
			new string[] { "Filters", 			"filters.aspx", "Filter settings"},
			new string[] { "Statistics", 		"statistics.aspx", "PellaLor statistics"},
			new string[] { "Product Keys",		"ProductKeys.aspx", "Manage product keys"},
			new string[] { "Admin", 			"admin.aspx", "Administation"},
			new string[] { "PellaLor Online",		"http://www.vendor.example", ""}
		};

		public int	PageIndex = 0;
	}

	public class PageFooter : System.Web.UI.WebControls.WebControl
	{
		public PageFooter()
		{

		}
		protected override void Render(HtmlTextWriter writer)
		{
			writer.WriteLine(@"<div id=""footer""><div class=""cornerleft""></div><div class=""cornerright""></div></div></div></div><div id=""copyright""><p>Copyright &copy; PellaLor ApS 2004<br>All rights reserved.</p></div></body></html>");
		}
	}

	public class PageHeader : System.Web.UI.WebControls.WebControl
	{
		public PageHeader()
		{

		}
		protected override void Render(HtmlTextWriter writer)
		{
			writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
			writer.WriteLine("<HTML><HEAD><title>PellaLor Enterprise</title><LINK media=\"all\" href=\"css/base.css\" type=\"text/css\" rel=\"stylesheet\"></HEAD><body>");
		}
	}
}
