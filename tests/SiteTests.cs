/*
 * Drives the administration site over HTTP as a browser would, and checks what its pages show and
 * store. Each Browser keeps its own cookie container, so a logon carries over to that instance's
 * later requests. Get and Post update Url and Html. Post, PostFile and Name all work from the Html
 * of the page last read, so each post must follow a read of the page that holds the form. Page
 * tests log on through LoggedOn, and tests that change settings put the earlier value back at the
 * end. SiteRuleTests calls the Statistics page class directly, without the site.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PellaLor.Enterprise.Administration.Web;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// A browser on the running administration site (http://127.0.0.1:8080/,
	/// started with the engine): keeps the session cookie, follows redirects and posts each form
	/// back with the hidden fields of the page last read.
	/// </summary>
	internal class Browser
	{
		private const string Site = "http://127.0.0.1:8080/";
		/// <summary>
		/// Every request of this instance uses this container, which is what keeps the session
		/// cookie.
		/// </summary>
		private CookieContainer _cookies = new CookieContainer();
		/// <summary>
		/// Url is the address after any redirects; Html is the text of the last page fetched as
		/// text, not as bytes.
		/// </summary>
		public string Url, Html;

		/// <summary>
		/// The engine's password is the one in the registry the engine and the tests share.
		/// </summary>
		public static string AdminPassword
		{
			get
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Enterprise\Settings");
				// A missing Settings key or AdminPW value gives "", which LoggedOn then posts as
				// the password.
				return key == null ? "" : key.GetValue("AdminPW", "").ToString();
			}
		}

		public static Browser LoggedOn()
		{
			Browser b = new Browser();
			b.Get("logon.aspx");
			b.Post("TextBox1", AdminPassword, "btnSubmit", "Log on");
			// A successful logon is expected to redirect to the front page.
			Assert.EndsWith("/default.aspx", b.Url);
			return b;
		}

		public string Get(string path)
		{
			// A path starting with "http" is used as given; any other path is taken relative to
			// the site root.
			return Send((HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Site + path), null, null);
		}

		/// <summary>
		/// Posts the form of the page last read, the named controls (by the end of their ids) set.
		/// </summary>
		public string Post(params string[] idsAndValues)
		{
			StringBuilder form = new StringBuilder();
			// Picks up only hidden inputs whose attributes appear in the order type, name, id,
			// value. Each value is HTML-decoded and then URL-encoded, so the server gets back the
			// text it rendered.
			foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				form.Append(m.Groups[1].Value + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(m.Groups[2].Value)) + "&");
			// Arguments come in pairs, id then value. For example, ("cPW", "x", "btnChange",
			// "Change password") adds two fields after the hidden ones. An odd count throws when
			// reading the missing value.
			for (int i = 0; i < idsAndValues.Length; i += 2)
				form.Append(Uri.EscapeDataString(Name(idsAndValues[i])) + "=" + Uri.EscapeDataString(idsAndValues[i + 1]) + "&");
			return Send(FormRequest("application/x-www-form-urlencoded"), Encoding.UTF8.GetBytes(form.ToString()), null);
		}

		/// <summary>
		/// Posts the form as multipart/form-data with one file.
		/// </summary>
		public string PostFile(string fileId, byte[] file, params string[] idsAndValues)
		{
			string boundary = "----site" + Guid.NewGuid().ToString("N");
			MemoryStream body = new MemoryStream();
			NameValueCollection fields = new NameValueCollection();
			// NameValueCollection joins values added under the same name with commas, so
			// fields[key] below writes one part per name.
			foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				fields.Add(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value));
			for (int i = 0; i < idsAndValues.Length; i += 2)
				fields.Add(Name(idsAndValues[i]), idsAndValues[i + 1]);
			foreach (string key in fields.AllKeys)
				Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + fields[key] + "\r\n");
			// The file part comes last, under the full name from Name, always with filename
			// image.bmp and type image/bmp, whatever bytes are passed.
			Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + Name(fileId) + "\"; filename=\"image.bmp\"\r\nContent-Type: image/bmp\r\n\r\n");
			body.Write(file, 0, file.Length);
			Write(body, "\r\n--" + boundary + "--\r\n");
			return Send(FormRequest("multipart/form-data; boundary=" + boundary), body.ToArray(), null);
		}

		public byte[] GetBytes(string path)
		{
			// A one-element array acts as an out slot. When it is given, Send fills bytes[0]
			// instead of Html, so the page last read, and its form, stay in place.
			byte[][] bytes = new byte[1][];
			Send((HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Site + path), null, bytes);
			return bytes[0];
		}

		/// <summary>
		/// The full name of the form field whose id ends with the given one.
		/// </summary>
		public string Name(string id)
		{
			// Matches a name that ends with "$" plus the id, so "TxtGBLD" matches a prefixed name
			// such as "a$b$TxtGBLD". The first match in the page wins. If none is found, the id
			// itself is returned, as for plain names like chkFilter.
			Match m = Regex.Match(Html, "name=\"([^\"]*\\$" + Regex.Escape(id) + ")\"");
			return m.Success ? m.Groups[1].Value : id;
		}

		/// <summary>
		/// The page's text between the menu and the footer, tags dropped.
		/// </summary>
		public string Text
		{
			// Skips 16 characters from the start of class="content" (15 long plus one more). Tags
			// become spaces and whitespace runs collapse, so "Messages</td><td>12" reads "Messages
			// 12". Everything up to the page end is kept.
			get { return Regex.Replace(Regex.Replace(Html.Substring(Html.IndexOf("class=\"content\"") + 16), "<[^>]+>", " "), "\\s+", " "); }
		}

		private HttpWebRequest FormRequest(string contentType)
		{
			// The form's action, with &amp; turned back into &, is resolved against the current
			// Url, so a relative action posts beside the current page.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Url), Regex.Match(Html, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value.Replace("&amp;", "&")));
			request.Method = "POST";
			request.ContentType = contentType;
			return request;
		}

		private static void Write(Stream s, string text)
		{
			byte[] b = Encoding.UTF8.GetBytes(text);
			s.Write(b, 0, b.Length);
		}

		private string Send(HttpWebRequest request, byte[] body, byte[][] bytes)
		{
			request.CookieContainer = _cookies;
			if (body != null)
				using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			using (MemoryStream m = new MemoryStream())
			{
				response.GetResponseStream().CopyTo(m);
				// ResponseUri is the address after redirects; the tests check it with EndsWith.
				Url = response.ResponseUri.ToString();
				if (bytes != null) bytes[0] = m.ToArray();
				else Html = Encoding.UTF8.GetString(m.ToArray());
				// For a byte download this still returns the previous page's Html.
				return Html;
			}
		}
	}

	public class SitePageTests
	{
		[Fact]
		public void LogonRefusesAWrongPasswordAndAPageBeforeLogonSendsToLogon()
		{
			Browser b = new Browser();
			// Without a logon, the page is expected to redirect to a logon page.
			b.Get("mailboxes.aspx");
			// logon.aspx, or nologon.aspx while another administrator is logged on
			Assert.EndsWith("logon.aspx", b.Url);
			b.Get("logon.aspx");
			b.Post("TextBox1", Browser.AdminPassword + "-wrong", "btnSubmit", "Log on");
			Assert.EndsWith("/logon.aspx", b.Url);
		}

		[Fact]
		public void FrontPageShowsTheEngineAndItsModules()
		{
			Browser b = Browser.LoggedOn();
			Assert.Contains("Overview", b.Text);
			Assert.Contains("PellaLor Test Installation", b.Text);
			Assert.Contains("PellaLor Sender filter", b.Text);
		}

		[Fact]
		public void MailboxesEnablesAFilterAndShowsTheLicenceShortfall()
		{
			Browser b = Browser.LoggedOn();
			b.Get("mailboxes.aspx");
			string enabled = "";
			// Collects the checked filter values as a comma list, leaving out the one the test
			// toggles. Posting the list plus that value checks it and keeps the others; posting
			// the list alone afterwards restores the earlier set.
			foreach (Match m in Regex.Matches(b.Html, "name=\"chkFilter\" value=\"([^\"]+)\" checked"))
				if (m.Groups[1].Value != "kim") enabled += m.Groups[1].Value + ",";
			b.Post("chkFilter", enabled + "kim", "btnUpdate", "Save changes");
			b.Get("mailboxes.aspx");
			Assert.Contains("name=\"chkFilter\" value=\"kim\" checked", b.Html);
			// the licence stand-in grants no key, so every filtered mailbox is missing one
			Assert.Contains("mailboxes are missing", b.Text);
			b.Post("chkFilter", enabled, "btnUpdate", "Save changes");
			b.Get("mailboxes.aspx");
			// An unchecked box renders with "/>" straight after its value.
			Assert.Contains("name=\"chkFilter\" value=\"kim\" />", b.Html);
		}

		[Fact]
		public void ToolbarKeepsTheLinkAndServesTheUploadedImage()
		{
			Browser b = Browser.LoggedOn();
			b.Get("toolbar.aspx");
			// A blank bitmap saved as BMP starts with "BM", so the image the site serves back must
			// too.
			System.Drawing.Bitmap image = new System.Drawing.Bitmap(8, 4);
			MemoryStream bmp = new MemoryStream();
			image.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
			b.PostFile("fileToolbarImage", bmp.ToArray(), "txtToolbarURI", "http://toolbar.test/", "btnUpdate", "Save changes");
			Assert.Contains("Current link: http://toolbar.test/", b.Text);
			// Takes the img source that carries GetIMAGE=1, turns &amp; back into &, and trims the
			// leading slash so Get treats it as relative to the site root.
			byte[] served = b.GetBytes(Regex.Match(b.Html, "<img [^>]*src=\"([^\"]*GetIMAGE=1[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&").TrimStart('/'));
			Assert.Equal("BM", Encoding.ASCII.GetString(served, 0, 2));
		}

		[Fact]
		public void FiltersOpenTheirAdminControlsAndSaveTheSenderFiltersLists()
		{
			Browser b = Browser.LoggedOn();
			b.Get("filters.aspx");
			// Expects exactly two Configure buttons; the second opens threshold settings and the
			// first opens the sender filter's admin page.
			MatchCollection configure = Regex.Matches(b.Html, "name=\"([^\"]+)\" value=\"Configure\"");
			Assert.Equal(2, configure.Count);
			b.Post(configure[1].Groups[1].Value, "Configure");
			Assert.Contains("Filter threshold", b.Text);

			// Reloading gives fresh hidden fields; the button names read from the first load are
			// reused.
			b.Get("filters.aspx");
			b.Post(configure[0].Groups[1].Value, "Configure");
			Assert.Contains("SenderFilterAdmin", b.Url);
			string save = Regex.Match(b.Html, "name=\"([^\"]+)\" value=\"Save changes\"").Groups[1].Value;
			b.Post("TxtGBLD", "site-test.invalid", save, "Save changes");
			// Reads the page again, so the value is shown to be stored, not just echoed; the later
			// post empties the list to restore it.
			b.Get(b.Url);
			Assert.Contains("site-test.invalid", b.Html);
			b.Post("TxtGBLD", "", save, "Save changes");
		}

		[Fact]
		public void StatisticsShowTheCountsAndTheTimeSaved()
		{
			Browser b = Browser.LoggedOn();
			b.Get("statistics.aspx");
			// [^A-Z]+ ends the duration before the next capitalised word, e.g. "Messages blocked
			// 1000 Estimated time saved 1 hour, 23 minutes and 20 seconds".
			Match blocked = Regex.Match(b.Text, "Messages blocked (\\d+) Estimated time saved ([^A-Z]+seconds?)");
			Assert.True(blocked.Success, b.Text);
			// The page and TimeSaved must agree for the same count.
			Assert.Equal(new Statistics().TimeSaved(long.Parse(blocked.Groups[1].Value)), blocked.Groups[2].Value.Trim());
			Assert.Contains("Processed Blocked", b.Text);
		}

		[Fact]
		public void ProductKeysRejectABadBlockAndShowTheLicenceServersRefusal()
		{
			Browser b = Browser.LoggedOn();
			b.Get("productkeys.aspx");
			// The five blocks of five characters differ only in the first, which the page should
			// reject by number. The second post, with identical blocks, passes that check and
			// reaches the licence server.
			b.Post("npk1", "ABCDE", "npk2", "ABCDP", "npk3", "ABCDP", "npk4", "ABCDP", "npk5", "ABCDP", "btnAddNpk", "Add");
			Assert.Contains("Block 1 is not valid", b.Text);
			b.Post("npk1", "ABCDP", "npk2", "ABCDP", "npk3", "ABCDP", "npk4", "ABCDP", "npk5", "ABCDP", "btnAddNpk", "Add");
			Assert.DoesNotContain("is not valid", b.Text);
			Assert.Contains("The licence server refuses", b.Text);
			Assert.Contains("0 active keys", b.Text);
		}

		[Fact]
		public void AdminChangesThePasswordThatLogonThenTakes()
		{
			// a password with characters that the logon page URL-encodes
			string old = Browser.AdminPassword, changed = "site test+&" + Environment.TickCount;
			Browser b = Browser.LoggedOn();
			b.Get("admin.aspx");
			b.Post("cPW", old + "-wrong", "nPW", changed, "nPWR", changed, "btnChange", "Change password");
			Assert.Contains("The current password is not correct", b.Text);
			// Reloads so the second post sends the fresh page's hidden fields.
			b.Get("admin.aspx");
			b.Post("cPW", old, "nPW", changed, "nPWR", changed, "btnChange", "Change password");
			Assert.Contains("Password has been changed", b.Text);
			try
			{
				// A new Browser has no cookie, so this logon uses only the changed password.
				b = new Browser();
				b.Get("logon.aspx");
				b.Post("TextBox1", changed, "btnSubmit", "Log on");
				Assert.EndsWith("/default.aspx", b.Url);
			}
			finally
			{
				// Sets the old password back through the browser last used.
				b.Get("admin.aspx");
				b.Post("cPW", changed, "nPW", old, "nPWR", old, "btnChange", "Change password");
			}
		}

		[Fact]
		public void PrintUserListWritesTheDirectorysUsers()
		{
			Browser b = new Browser();
			b.Get("printuserlist.aspx");
			// Before logon the page should redirect and show no user rows.
			Assert.EndsWith("logon.aspx", b.Url);
			Assert.DoesNotContain("<td>ann</td>", b.Html);
			b = Browser.LoggedOn();
			b.Get("printuserlist.aspx");
			// The output is a bare table, not a full page.
			Assert.StartsWith("<table", b.Html);
			Assert.Contains("<td>MailboxDomainName</td>", b.Html);
			Assert.Contains("<td>ann</td>", b.Html);
		}
	}

	public class SiteRuleTests
	{
		[Fact]
		public void TimeSavedCountsFiveSecondsABlockInThirtyDayMonths()
		{
			// At five seconds a block, 1000 blocks is 5000 s, which is 1 hour, 23 minutes and 20
			// seconds. 720 blocks is one hour, so 12*30*24*720 blocks is 360 days, one year of
			// twelve 30-day months, and the extra block adds 5 seconds. Zero units still show
			// below the largest one, and a count of 0 gives "0 seconds".
			Statistics page = new Statistics();
			Assert.Equal("0 seconds", page.TimeSaved(0));
			Assert.Equal("1 hour, 23 minutes and 20 seconds", page.TimeSaved(1000));
			Assert.Equal("1 year, 0 months, 0 days, 0 hours, 0 minutes and 5 seconds", page.TimeSaved(12 * 30 * 24 * 720 + 1));
		}
	}
}
