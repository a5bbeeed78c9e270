/*
 * User control that edits a toolbar link and a small toolbar image. The same page also serves the
 * image: a request with GetIMAGE=1 writes the stored bitmap instead of rendering the control.
 * GetSettings caches the engine's settings under "_TOOLBAR" for five days. btnUpdate_Click sends a
 * one-row DataSet of the same schema back to the engine, drops the cache entry and rebinds.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.IO;
	using System.Web;
	using System.Web.Caching;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using System.Drawing.Imaging;

	/// <summary>
	///		Summary description for Toolbar.
	/// </summary>
	public class Toolbar : UserControl
	{
		protected System.Web.UI.WebControls.TextBox txtToolbarURI;
		protected System.Web.UI.WebControls.Label lblToolbarURI;
		protected System.Web.UI.WebControls.Image imgToolbarImage;
		protected System.Web.UI.HtmlControls.HtmlInputFile fileToolbarImage;
		protected System.Web.UI.WebControls.Button btnUpdate;

		#region Private methods
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Bind points the image URL at this same path with GetIMAGE=1, so the browser's image
			// request lands here.
			if (Request["GetIMAGE"] == "1")
			{
				ReturnImage();
				return;
			}
			// Binding only on the first request keeps typed text across postbacks. The update
			// handler rebinds on its own.
			if (!IsPostBack)
			{
				Bind();
			}
		}
		
		private void Bind()
		{
			DataSet ds = GetSettings();
			if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
			{
				return;
			}
			
			lblToolbarURI.Text = txtToolbarURI.Text = ds.Tables[0].Rows[0]["ToolbarURI"].ToString();
			// The current time in uid makes each URL differ, so the browser fetches the image
			// again after an update.
			imgToolbarImage.ImageUrl = Request.Url.AbsolutePath + "?GetIMAGE=1&uid=" + DateTime.Now.ToString();
		}

		private void ReturnImage()
		{
			// Clear drops output buffered so far, so the response carries only the image bytes.
			Response.Clear();
			Response.ContentType = "image/bmp";
			
			DataSet ds = GetSettings();
			if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
			{
				return;
			}

			// The column holds base64 text written by btnUpdate_Click.
			byte[] binData = Convert.FromBase64String((string)ds.Tables[0].Rows[0]["ToolbarIMGData"]);
			Response.BinaryWrite(binData);
			
			// Ending the response stops the page, so no control markup follows the image.
			Response.End();
		}

		private DataSet GetSettings()
		{
			DataSet ds = Context.Cache["_TOOLBAR"] as DataSet;
			if (ds == null)
			{
				ds = EngineClient.Current.GetToolbarSettings();
				Context.Cache.Add("_TOOLBAR", ds, null,  DateTime.Now.AddDays(5), Cache.NoSlidingExpiration, CacheItemPriority.Normal,null);
			}
			return ds;
		}

		#endregion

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
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			// Clone copies the schema without rows, so the new DataSet holds only the row built
			// here.
			DataSet ds = GetSettings();

			// new dataset
			DataSet ds2 = ds.Clone();
			// begin
			ds2.Tables[0].BeginLoadData();

			DataRow dr = ds2.Tables[0].NewRow();
			dr["ToolbarURI"] = txtToolbarURI.Text;
			// The file input's Value is the client-side file name, kept alongside the image data.
			dr["ToolbarIMG"] = fileToolbarImage.Value;

			// image check!
			if (fileToolbarImage.PostedFile.ContentLength > 0)
			{
				// Any uploaded image is scaled to 80x20 pixels, whatever its aspect ratio.
				System.Drawing.Image _imageIn = System.Drawing.Image.FromStream(fileToolbarImage.PostedFile.InputStream, true);
				// image resize
				Bitmap _image = new Bitmap(_imageIn, new Size(80, 20));
				// to stream
				MemoryStream m = new MemoryStream();
				// Saved as BMP to match the image/bmp content type that ReturnImage sends.
				_image.Save(m, ImageFormat.Bmp);
				// ToArray gives the written data only (GetBuffer would give the whole, longer buffer).
				byte[] binData = m.ToArray();
				// Base64 turns the bytes into text for the string column that ReturnImage decodes.
				string imageData = Convert.ToBase64String(binData);
				m.Close();
				
				dr["ToolbarIMGData"] = imageData;

				_image.Dispose();
				_imageIn.Dispose();
			}

			ds2.Tables[0].Rows.Add(dr);

			ds2.Tables[0].EndLoadData();
			// AcceptChanges leaves the new row in the Unchanged state before it is sent.
			ds2.AcceptChanges();

			EngineClient.Current.SetToolbarSettings(ds2);
			// Removing the entry makes the next GetSettings call, inside Bind, read the new values
			// from the engine.
			Cache.Remove("_TOOLBAR");

			Bind();
		}

	}
}
