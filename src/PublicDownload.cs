/*
 * Streams a recording to a caller holding a link built with Serialize. The rid and optional path
 * query values are MAC-checked LosFormatter strings. Only after both decode does Page_Load pass
 * them to Download.ProcessDownload. The MAC key modifier is random per process, so links made
 * before a restart no longer decode.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace gbweb
{
	/// <summary>
	/// Summary description for PublicDownload.
	/// </summary>
	public class PublicDownload : System.Web.UI.Page
	{
		private static string macKeyModifier;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Only the presence of mode is tested, so any value, even an empty one, forces a
			// download.
			bool forceDownload = Request.Params["mode"] != null;

			int rid = 0;
			if( Request.Params["rid"] != null )
			{
				try
				{
					// A missing, altered or stale rid fails here, or decodes to a non-int that
					// fails the cast. Either way the page returns an empty response.
					rid = (int) Deserialize(Request.Params["rid"]);
				}
				catch
				{
					return;
				}
			}
			else
				return;
			
			string customPath = null;
			if( Request.Params["path"] != null )
			{
				try
				{
					// A path that fails to decode or is not a string also ends the request
					// silently. When path is absent, customPath stays null.
					customPath = (string) Deserialize(Request.Params["path"]);
				}
				catch
				{
					return;
				}
			}

			Download.ProcessDownload(Request, Response, forceDownload, rid, customPath);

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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion


		static PublicDownload()
		{
			// Initialize macKeyModifier to *something* so that Request.Url.PathAndQuery
			// is different each time a new server process is started (i.e. whenever the
			// server machine is rebooted or GB-PVR Service gets restarted).
			RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
			// Sixteen random bytes per process feed the key modifier that Serialize and
			// Deserialize both use.
			byte[] macKeyModifierBytes = new byte[16];
			rnd.GetBytes(macKeyModifierBytes);
			macKeyModifier = Encoding.ASCII.GetString(macKeyModifierBytes);
		}

		public static string Serialize(object value)
		{
			LosFormatter fmt = new LosFormatter(enableMac: true, macKeyModifier: macKeyModifier);
			MemoryStream ms = new MemoryStream();
			fmt.Serialize(ms, value);
			// The base64 text is made URL-safe by mapping + to -, / to _ and = to *. Deserialize
			// reverses exactly this mapping, so the two must change together.
			return Encoding.ASCII.GetString(ms.ToArray()).Replace('+', '-').Replace('/', '_').Replace('=', '*');
		}

		public static object Deserialize( string input )
		{
			LosFormatter fmt = new LosFormatter(enableMac: true, macKeyModifier: macKeyModifier);
			MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(input.Replace('-', '+').Replace('_', '/').Replace('*','=')));
			return fmt.Deserialize(ms);
		}
	}
}
