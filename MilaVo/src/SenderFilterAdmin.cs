/*
 * Builds an admin panel of four multi-line text boxes, one for each column named in _lists, and
 * converts between one-entry-a-line text and the comma-separated strings kept in the first row of
 * the first table of the filter settings data set. OnInit builds the controls and hooks Load. On
 * the first, non-postback load, the stored strings are split onto lines. Reading FilterSettings
 * after a postback gathers the boxes back into that row, creating the table and row when they are
 * absent. _lists, _titles and TxtLists are parallel arrays indexed the same way.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Filter
{
	/// <summary>
	/// Web admin control for the sender filter's global white and black lists, one address or
	/// domain a line.
	/// </summary>
	[ToolboxData("<{0}:SenderFilterAdmin runat=server></{0}:SenderFilterAdmin>")]
	public class SenderFilterAdmin : BaseSPAMfilterWebAdmin
	{
		#region Local varibales definition
		/// <summary>
		/// The settings columns of SenderFilter.GetFilterSettings, in the order of the text boxes.
		/// </summary>
		private static readonly string[] _lists = new string[] {"GWLE", "GWLD", "GBLE", "GBLD"};
		/// <summary>
		/// _titles[i] labels the box for _lists[i], so both arrays must keep the same length and
		/// order.
		/// </summary>
		private static readonly string[] _titles = new string[] {"Whitelisted e-mail addresses", "Whitelisted domains", "Blacklisted e-mail addresses", "Blacklisted domains"};
		/// <summary>
		/// Sized 4 to match _lists and filled by InitializeComponent, so it holds nulls until
		/// OnInit has run.
		/// </summary>
		private System.Web.UI.WebControls.TextBox[] TxtLists = new TextBox[4];
		#endregion

		#region Constructor / Initializations
		public SenderFilterAdmin(System.Data.DataSet filterSettings):base(filterSettings)
		{
		}
		#endregion

		#region HTML generators
		/// <summary>
		/// Stores the four lists, comma-separated as the filter reads them, into the filter
		/// settings and returns them.
		/// </summary>
		public override DataSet FilterSettings
		{
			get	
			{
				// An empty data set gets one table with a string column for each list, so the row
				// below can be indexed by column name.
				if (base.FilterSettings.Tables.Count == 0)
				{
					DataTable table		= new DataTable();
					foreach (string list in _lists)
						table.Columns.Add(new DataColumn(list, typeof(string)));
					base.FilterSettings.Tables.Add(table);
				}
				if (base.FilterSettings.Tables[0].Rows.Count == 0)
				{
					base.FilterSettings.Tables[0].Rows.Add(base.FilterSettings.Tables[0].NewRow());
				}

				DataRow row = base.FilterSettings.Tables[0].Rows[0];
				for (int i = 0; i < _lists.Length; i++)
				{
					// Blank lines and the spaces around an entry are dropped.
					string[] lines = TxtLists[i].Text.Split(new char[] {'\r', '\n', ','});
					System.Collections.ArrayList entries = new System.Collections.ArrayList();
					foreach (string line in lines)
						if (line.Trim() != "") entries.Add(line.Trim());
					// Duplicates are kept as typed, and a box with no entries stores an empty
					// string, not DBNull.
					row[_lists[i]] = String.Join(",", (string[]) entries.ToArray(typeof(string)));
				}
				return base.FilterSettings;
			}
		}
		#endregion

		#region Rendering
		protected override void Render(HtmlTextWriter output)
		{
			// Only the child controls are written, so the control emits no wrapper element of its
			// own.
			foreach (Control ctl in Controls) 
			{
				ctl.RenderControl(output);
			}
		}
		#endregion

		#region Component initializations
		protected override void OnInit(EventArgs e)
		{
			// Creating the child controls during Init lets them receive the posted text on a
			// postback.
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.Load += new EventHandler(SenderFilterAdmin_Load);

			this.Controls.Add(new LiteralControl("<p><b>Global lists</b><br>" +
				"Mail from a blacklisted sender is blocked and mail from a whitelisted sender is delivered, " +
				"unless the recipient's own lists say otherwise. Enter one e-mail address or domain a line.</p>"));

			Table tblMain = new Table();
			tblMain.CellPadding = 2;
			tblMain.CellSpacing = 2;
			tblMain.BorderWidth = 0;
			for (int i = 0; i < _lists.Length; i++)
			{
				this.TxtLists[i] = new TextBox();
				this.TxtLists[i].ID = "Txt" + _lists[i];
				this.TxtLists[i].TextMode = TextBoxMode.MultiLine;
				this.TxtLists[i].Rows = 6;
				this.TxtLists[i].Columns = 40;

				TableRow row = new TableRow();
				TableCell cell = new TableCell();
				cell.VerticalAlign = VerticalAlign.Top;
				cell.Controls.Add(new LiteralControl(_titles[i]));
				row.Cells.Add(cell);
				cell = new TableCell();
				cell.Controls.Add(this.TxtLists[i]);
				row.Cells.Add(cell);
				tblMain.Rows.Add(row);
			}
			this.Controls.Add(tblMain);
		}
		#endregion

		#region Event Handlers
		private void SenderFilterAdmin_Load(object sender, EventArgs e)
		{
			// On the first load the text boxes show the stored lists, one entry a line.
			if (!this.Page.IsPostBack &&
				base.FilterSettings.Tables.Count > 0 && 
				base.FilterSettings.Tables[0].Rows.Count > 0) 
			{
				DataRow row = base.FilterSettings.Tables[0].Rows[0];
				for (int i = 0; i < _lists.Length; i++)
				{
					// A missing column or a DBNull leaves the box empty; commas become CRLF so
					// each entry sits on its own line, which the split in FilterSettings undoes.
					if (row.Table.Columns.Contains(_lists[i]) && !row.IsNull(_lists[i]))
						this.TxtLists[i].Text = row[_lists[i]].ToString().Replace(",", "\r\n");
				}
			}
		}
		#endregion
	}
}
