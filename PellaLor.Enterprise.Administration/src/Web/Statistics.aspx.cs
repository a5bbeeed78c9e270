/*
 * User control that shows global processed and blocked counts, an estimate of time saved, and a
 * repeater of filters. Page_Load fills the labels from the engine's global statistics, then Bind
 * fills the repeater from a filter list. That list is cached under "_IFilters" for five days from
 * when it is first read. TimeSaved turns a blocked count into text, and BuildFilterStats turns one
 * module's statistics into an HTML table string.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.Caching;
	using System.Text;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for Statistics.
	/// </summary>
	public class Statistics : UserControl
	{
		#region Private methods
		private void Page_Load(object sender, System.EventArgs e)
		{
			DataSet ds = EngineClient.Current.GetGlobalStatistics();
			if(ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
			{
				lblGlobalProcessed.Text = ds.Tables[0].Rows[0]["Processed"].ToString();
				lblGlobalBlocked.Text = ds.Tables[0].Rows[0]["Blocked"].ToString();
				// The blocked count is read back from the label text just set from the same row.
				lblEts.Text = TimeSaved(Convert.ToInt64(lblGlobalBlocked.Text));
			}
			Bind();
		}

		#endregion

		/// <summary>
		/// Each blocked item counts as 5 seconds, split with 30-day months and 12-month years.
		/// Example: 1000 blocked is 5000 seconds, 83 minutes, 1 hour, giving "1 hour, 23 minutes
		/// and 20 seconds".
		/// </summary>
		public string TimeSaved(long blockedCount)
		{
			const int secondValue = 5;
			blockedCount = blockedCount * secondValue;
			long sec = blockedCount%60;
			blockedCount = blockedCount/60;
			long min = blockedCount%60;
			blockedCount = blockedCount/60;
			long hour = blockedCount%24;
			blockedCount = blockedCount/24;
			long days = blockedCount%30;
			blockedCount = blockedCount/30;
			long mon = blockedCount%12;
			blockedCount = blockedCount/12;
			long years = blockedCount;
			string retVal = "";
			if(years > 0) retVal += years + " year"+((years != 1)?"s":"") + ", ";
			// Once a larger unit is shown, every smaller one follows even when zero, as in "1 day,
			// 0 hours, 0 minutes and 5 seconds".
			if(mon > 0 || retVal != "") retVal += mon + " month"+((mon != 1)?"s":"") + ", ";
			if(days > 0 || retVal != "") retVal += days + " day"+((days != 1)?"s":"") + ", ";
			if(hour > 0 || retVal != "") retVal += hour + " hour"+((hour != 1)?"s":"") + ", ";
			if(min > 0 || retVal != "") retVal += min + " minute"+((min != 1)?"s":"") + " and ";
			// Seconds are always added, so a count of 0 gives "0 seconds".
			retVal += sec + " second"+((sec != 1)?"s":"");
			return retVal;
		}

		public string BuildFilterStats(object moduleGuid)
		{
			DataSet ds = EngineClient.Current.GetFilterStatistics(moduleGuid.ToString());
			// No data yields an empty string rather than an empty table.
			if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
			{
				return "";
			}
			StringBuilder retString = new StringBuilder();
			retString.Append("<table border=\"0\" cellpadding=\"4\" cellspacing=\"2\" class=\"stats\">");
			retString.Append("<tr>");
			foreach (DataColumn c in ds.Tables[0].Columns)
			{
				// The header row takes the column names in table order.
				retString.Append("<td bgcolor=\"#e8e6d8\" align=\"center\" style=\"PADDING:4px;\">" + c.ColumnName + "</td>");
			}
			retString.Append("</tr>");
			foreach (DataRow r in ds.Tables[0].Rows)
			{
				retString.Append("<tr>");
				for (int i = 0; i < r.ItemArray.Length; i++)
				{
					retString.Append("<td align=\"right\">");
					if (r.IsNull(i))
					{
						// A null cell is written as 0 rather than left empty.
						retString.Append(0);
					} 
					else
					{
						retString.Append(r[i].ToString());
					}
					retString.Append("</td>");
				}
				retString.Append("</tr>");
			}
			retString.Append("</table>");
			return retString.ToString();
		}

		private void Bind()
		{
			DataSet ds = Context.Cache["_IFilters"] as DataSet;
			if (ds == null)
			{
				ds = EngineClient.Current.GetFilters();
				// Absolute expiry with no sliding window: the list is refetched five days after it
				// was cached, however often it is read.
				Context.Cache.Add("_IFilters", ds, null, DateTime.Now.AddDays(5), Cache.NoSlidingExpiration, CacheItemPriority.Normal,null);
			}
			rep_filters.DataSource = ds;
			rep_filters.DataBind();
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		protected System.Web.UI.WebControls.Label lblGlobalProcessed;
		protected System.Web.UI.WebControls.Label lblGlobalBlocked;

		protected Repeater rep_filters;
		protected System.Web.UI.WebControls.Label lblEts;
	}
}
