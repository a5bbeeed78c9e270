/*
 * Web control for editing the community filter threshold: seven radio buttons share one group, and
 * a text box holds the number; all of it is built in code during OnInit. On the first request the
 * stored threshold checks the preset button with that value, or Custom, and the text box shows the
 * number. On a postback the checked preset's number is copied into the text box and clamped to
 * 0..99. The FilterSettings getter repeats that mapping and clamp and then writes the text box
 * value into the first row of the base DataSet. The text box is therefore the single carrier of
 * the chosen value.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Filter
{
	[ToolboxData("<{0}:CommunityFilterAdmin runat=server></{0}:CommunityFilterAdmin>")]
	public class CommunityFilterAdmin : BaseSPAMfilterWebAdmin
	{
		#region Local varibales definition
		private System.Web.UI.WebControls.Table TblMain;
		private System.Web.UI.WebControls.RadioButton RdoDisable;
		private System.Web.UI.WebControls.RadioButton RdoVeryLow;
		private System.Web.UI.WebControls.RadioButton RdoLow;
		private System.Web.UI.WebControls.RadioButton RdoMedium;
		private System.Web.UI.WebControls.RadioButton RdoHigh;
		private System.Web.UI.WebControls.RadioButton RdoVeryHigh;
		private System.Web.UI.WebControls.RadioButton RdoCustom;
		private System.Web.UI.WebControls.TextBox TxtCustom;
		#endregion

		#region Constructor / Initializations
		/// <summary>
		/// The DataSet goes to the base class, and its first table is expected to look like the one
		/// CommunityFilter.GetFilterSettings builds.
		/// </summary>
		public CommunityFilterAdmin(System.Data.DataSet filterSettings):base(filterSettings)
		{
		}
		#endregion

		#region HTML generators
		/// <summary>
		/// Stores the selected threshold into the filter settings and returns them.
		/// </summary>
		public override DataSet FilterSettings
		{
			get	
			{
				// The preset buttons map to 0, 20, 40, 50, 60 and 80; Custom leaves the typed
				// value in the text box. This mapping must match the switch in
				// CommunityFilterAdmin_Load.
				if (RdoDisable.Checked)
				{
					TxtCustom.Text = "0";
				}
				else if (RdoVeryLow.Checked)
				{
					TxtCustom.Text = "20";
				}
				else if (RdoLow.Checked)
				{
					TxtCustom.Text = "40";
				}
				else if (RdoMedium.Checked)
				{
					TxtCustom.Text = "50";
				}
				else if (RdoHigh.Checked)
				{
					TxtCustom.Text = "60";
				}
				else if (RdoVeryHigh.Checked)
				{
					TxtCustom.Text = "80";
				}

				// Worked cases: "-5" becomes "0", and text that is not a number, such as a blank
				// box with Custom checked, becomes "50".
				int threshold;
				try
				{
					threshold = Convert.ToInt32(TxtCustom.Text);
					if (threshold < 0)
					{
						TxtCustom.Text = "0";
					}
					else if (threshold > 99)
					{
						TxtCustom.Text = "99";
					}
				}
				catch
				{
					TxtCustom.Text = "50";
				}

				// Creates the table with the column name that CommunityFilter.SetFilterSettings
				// reads.
				if (base.FilterSettings.Tables.Count == 0)
				{
					DataTable table		= new DataTable();
					table.BeginInit();
					table.Columns.Add(new DataColumn("FilterTreshold", typeof(int)));
					table.EndInit();

					base.FilterSettings.Tables.Add(table);
				}
		
				DataRow row;
				if (base.FilterSettings.Tables[0].Rows.Count == 0)
				{
					// The new row starts at 50 and is overwritten just below with the chosen
					// value.
					row	= base.FilterSettings.Tables[0].NewRow();	
					row["FilterTreshold"]  = 50;

					base.FilterSettings.Tables[0].BeginLoadData();
					base.FilterSettings.Tables[0].Rows.Add(row);
					base.FilterSettings.Tables[0].EndLoadData();
					base.FilterSettings.Tables[0].AcceptChanges();
				}
				else
				{
					row				= base.FilterSettings.Tables[0].Rows[0];
				}

				// After the clamp above, the text box holds a whole number from 0 to 99, so this
				// conversion succeeds.
				row["FilterTreshold"]	= Convert.ToInt32(TxtCustom.Text);

				return base.FilterSettings;
			}
		}
		#endregion

		#region Rendering
		/// <summary>
		/// Renders only the child controls, with no wrapping element for the control itself.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			foreach (Control ctl in Controls) 
			{
				ctl.RenderControl(output);
			}
		}
		#endregion

		#region Component initializations
		protected override void OnInit(EventArgs e)
		{
			// The child controls are built before base.OnInit runs, so they exist when view state
			// and posted data are loaded into them.
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.Load += new EventHandler(CommunityFilterAdmin_Load);

			this.TblMain = new Table();
			
			this.RdoCustom = new RadioButton();
			// Named, so that on Mono the posted value matches the one rendered (an automatic
			// id is not the button's value on a postback).
			this.RdoCustom.ID = "RdoCustom";
			this.RdoCustom.GroupName = "Thresholds";
			this.RdoCustom.Text = "Custom";
			
			this.RdoDisable = new RadioButton();
			this.RdoDisable.ID = "RdoDisable";
			this.RdoDisable.GroupName = "Thresholds";
			this.RdoDisable.Text = "Disable";
			
			this.RdoHigh = new RadioButton();
			this.RdoHigh.ID = "RdoHigh";
			this.RdoHigh.GroupName = "Thresholds";
			this.RdoHigh.Text = "High";
			
			this.RdoLow = new RadioButton();
			this.RdoLow.ID = "RdoLow";
			this.RdoLow.GroupName = "Thresholds";
			this.RdoLow.Text = "Low";
			
			this.RdoMedium = new RadioButton();
			this.RdoMedium.ID = "RdoMedium";
			this.RdoMedium.GroupName = "Thresholds";
			this.RdoMedium.Text = "Medium";
			
			this.RdoVeryHigh = new RadioButton();
			this.RdoVeryHigh.ID = "RdoVeryHigh";
			this.RdoVeryHigh.GroupName = "Thresholds";
			this.RdoVeryHigh.Text = "Very high";
			
			this.RdoVeryLow = new RadioButton();
			this.RdoVeryLow.ID = "RdoVeryLow";
			this.RdoVeryLow.GroupName = "Thresholds";
			this.RdoVeryLow.Text = "Very low";
			
			this.TxtCustom = new TextBox();
			this.TxtCustom.MaxLength = 2;
			this.TxtCustom.Width = new Unit(60);

			LiteralControl literal = new LiteralControl("<p>");
			this.Controls.Add(literal);

			literal = new LiteralControl("<b>Filter threshold</b><br>" +
										"Set the community filter threshold for when a message is considered a spam message. "+
										"The higher you set the threshold the more votes is required to mark a message as spam.<br /><br />");
			this.Controls.Add(literal);

			this.TblMain.CellPadding = 2;
			this.TblMain.CellSpacing = 2;
			this.TblMain.BorderWidth = 0;

			TableRow row = new TableRow();
			TableCell cell = new TableCell();
			cell.Wrap = false;
			cell.ColumnSpan	= 2;
			cell.Controls.Add(this.RdoDisable);
			cell.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Community filter is disabled - no spam is blocked"));
			row.Cells.Add(cell);
			this.TblMain.Rows.Add(row);

			row				= new TableRow();
			cell			= new TableCell();
			cell.Controls.Add(this.RdoVeryLow);
			row.Cells.Add(cell);
			cell			= new TableCell();
			cell.Controls.Add(this.RdoLow);
			row.Cells.Add(cell);
			this.TblMain.Rows.Add(row);

			row				= new TableRow();
			cell			= new TableCell();
			cell.Wrap = false;
			cell.ColumnSpan	= 2;
			cell.Controls.Add(this.RdoMedium);
			cell.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Medium is the most common setting."));
			row.Cells.Add(cell);
			this.TblMain.Rows.Add(row);

			row				= new TableRow();
			cell			= new TableCell();
			cell.Controls.Add(this.RdoHigh);
			row.Cells.Add(cell);
			cell			= new TableCell();
			cell.Controls.Add(this.RdoVeryHigh);
			row.Cells.Add(cell);
			this.TblMain.Rows.Add(row);

			row				= new TableRow();
			cell			= new TableCell();
			cell.Wrap		= false;
			cell.ColumnSpan	= 2;
			cell.Controls.Add(this.RdoCustom);
			cell.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
			cell.Controls.Add(this.TxtCustom);
			cell.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Enter a threshold setting between 0 and 99"));
			row.Cells.Add(cell);
			this.TblMain.Rows.Add(row);

			this.Controls.Add(this.TblMain);

			literal = new LiteralControl("</p>");
			this.Controls.Add(literal);
		}
		#endregion

		#region Event Handlers
		private void CommunityFilterAdmin_Load(object sender, EventArgs e)
		{
			// On the first request the buttons come from the stored settings. On a postback their
			// checked state comes from the posted form.
			if (!this.Page.IsPostBack)
			{
				if (base.FilterSettings != null && 
					base.FilterSettings.Tables.Count > 0 && 
					base.FilterSettings.Tables[0].Rows.Count > 0) 
				{
					DataRow row				= base.FilterSettings.Tables[0].Rows[0];
					if (!row.IsNull("FilterTreshold")) 
					{
						int cutOffValue = (int)row["FilterTreshold"];
						// For example, 50 checks Medium, while 45 checks Custom and the text box
						// shows "45".
						switch(cutOffValue)
						{
							case 0:
								this.RdoDisable.Checked = true;
								break;
							case 20:
								this.RdoVeryLow.Checked = true;
								break;
							case 40:
								this.RdoLow.Checked = true;
								break;
							case 50:
								this.RdoMedium.Checked = true;
								break;
							case 60:
								this.RdoHigh.Checked = true;
								break;
							case 80:
								this.RdoVeryHigh.Checked = true;
								break;
							default:
								this.RdoCustom.Checked = true;
								break;
						}
		
						this.TxtCustom.Text		=  cutOffValue.ToString();
					}
				}
			}
			else
			{
				// Uses the same mapping and clamp as the FilterSettings getter, so after a
				// postback the text box shows the value that will be saved.
				if (this.RdoDisable.Checked)
				{
					TxtCustom.Text = "0";
				}
				else if (this.RdoVeryLow.Checked)
				{
					TxtCustom.Text = "20";
				}
				else if (this.RdoLow.Checked)
				{
					TxtCustom.Text = "40";
				}
				else if (this.RdoMedium.Checked)
				{
					TxtCustom.Text = "50";
				}
				else if (this.RdoHigh.Checked)
				{
					TxtCustom.Text = "60";
				}
				else if (this.RdoVeryHigh.Checked)
				{
					TxtCustom.Text = "80";
				}

				try
				{
					int threshold = Convert.ToInt32(TxtCustom.Text);
					if (threshold < 0)
					{
						TxtCustom.Text = "0";
					}
					else if (threshold > 99)
					{
						TxtCustom.Text = "99";
					}
				}
				catch
				{
					TxtCustom.Text = "50";
				}
			}
		}
		#endregion
	}
}
