using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using GBPVR.Public;

namespace gbweb
{
	/// <summary>
	/// Shared page header. Pages set ActiveTab during their own Load, which runs before this
	/// control's Load, so the value is already in place when it is read here.
	/// </summary>
	public class Header : System.Web.UI.UserControl
	{
		protected System.Web.UI.HtmlControls.HtmlImage logo;
		protected System.Web.UI.HtmlControls.HtmlGenericControl header;
		public string ActiveTab;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Rewrites only the "images" segment of the logo path, so the logo is picked from the
			// current theme folder.
			logo.Src = logo.Src.Replace("images", Global.ThemePath);
			logo.Attributes.Add("title", Global.Settings.GetVersionToolTip());
			// ActiveTab becomes the header's CSS class. Library sets it to the mode plus
			// "library", e.g. "musiclibrary".
			header.Attributes.Add("class", ActiveTab);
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
		
	}
}
