/*
 * Serves the login form and signs users in with a Forms authentication cookie. Page_Load reads the
 * expected username and stored password value from Global.Config and keeps a per-session salt,
 * which the page exposes as salt. LoginButton_Click checks the posted hash against that salt.
 * CompleteLogin picks the redirect target and sets the cookie, and it also runs on a first visit
 * from an address accepted by autologinNets.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml;
using System.Web.UI.HtmlControls;
using GBPVR.Public;

namespace gbweb
{
	public class Login : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label invalidCredentialsLabel;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.LinkButton LoginButton;
		protected System.Web.UI.HtmlControls.HtmlInputText Username;
		protected System.Web.UI.HtmlControls.HtmlInputText Password;
		protected System.Web.UI.HtmlControls.HtmlInputHidden PasswordHash;
		protected string salt;

		private string requiredUsername;
		private string requiredPasswordHash;

		protected System.Web.UI.HtmlControls.HtmlImage logo;

		private void Page_Load(object sender, System.EventArgs e)
		{
			logo.Src = logo.Src.Replace("images", Global.ThemePath);

			XmlDocument config = Global.Config;

			// Falls back to "admin" when the config has no WebUsername node; a missing WebPassword
			// node leaves the stored value empty.
			requiredUsername = "admin";
			XmlNode settingsUserName = config.SelectSingleNode("/settings/WebUsername"); 
			if ( settingsUserName != null )
				requiredUsername = settingsUserName.InnerText;
			
			requiredPasswordHash = String.Empty;
			XmlNode settingsPassword = config.SelectSingleNode("/settings/WebPassword");
			if ( settingsPassword != null )
				requiredPasswordHash = settingsPassword.InnerText;

			// Only on the first GET, so a failed form post from such an address is still checked
			// normally; Username is empty in this case.
			if ( !IsPostBack && Global.Settings.autologinNets.CheckNumber(Request.UserHostAddress) )
				CompleteLogin();

			logo.Attributes.Add("title", Global.Settings.GetVersionToolTip());

			// The salt lives in the session so the post is checked against the same salt the form
			// was rendered with.
			if ( Session["LoginSalt"] == null )
				Session["LoginSalt"] = Guid.NewGuid().ToString();

			salt = (string)Session["LoginSalt"];

			// Points __EVENTTARGET at the LinkButton so a plain form submit still raises
			// LoginButton_Click.
			Page.RegisterHiddenField("__EVENTTARGET", LoginButton.UniqueID);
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
		#endregion

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			LoginButton.Click += new System.EventHandler(this.LoginButton_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void LoginButton_Click(object sender, System.EventArgs e)
		{
			// The stored value is lowercased, the salt appended and the result hashed with MD5;
			// the uppercase hex result is lowercased before comparing.
			string passwordHash = FormsAuthentication.HashPasswordForStoringInConfigFile(requiredPasswordHash.ToLower() + salt, "MD5");

			invalidCredentialsLabel.Visible = true;

			if ( Username.Value == requiredUsername && PasswordHash.Value == passwordHash.ToLower() )
				CompleteLogin();
			else
				Logger.Warning("Failed login for " + Username.Value + " from " + Request.UserHostAddress);
		}
		
		void CompleteLogin()
		{
			string username = Username.Value;
			bool persistCookie = false;
			string cookiePath = FormsAuthentication.FormsCookiePath;
			string destination = FormsAuthentication.GetRedirectUrl(username, persistCookie);
			
			Uri uriDestination = new Uri(Request.Url, destination);
			// An empty-name login aimed at Admin.aspx stops here without a cookie, so the login
			// form renders instead.
			if ( Username.Value.Length == 0 && String.Compare(uriDestination.LocalPath, Request.ApplicationPath.TrimEnd('/') + "/Admin.aspx", true) == 0 ) 
				return;
			
			// TrimEnd('/') avoids "//Guide.aspx" when ApplicationPath is "/"; under "/gbweb" the
			// target becomes "/gbweb/Guide.aspx".
			if (
				String.Compare(uriDestination.LocalPath, Request.ApplicationPath.TrimEnd('/') + "/Default.aspx", true) == 0 ||
				String.Compare(uriDestination.LocalPath, Request.ApplicationPath.TrimEnd('/') + "/Logout.aspx", true) == 0
				) 
				destination = Request.ApplicationPath.TrimEnd('/') + "/Guide.aspx";

			if ( Username.Value.Length == 0 )
				Logger.Info("Automatic login from " + Request.UserHostAddress);
			else
				Logger.Info("Successful login for " + Username.Value + " from " + Request.UserHostAddress);
			
			FormsAuthentication.Initialize();
			FormsAuthentication.SetAuthCookie(Username.Value, persistCookie, cookiePath);
			// Passing false lets the request finish instead of aborting the thread.
			Response.Redirect(destination, false);
		}
	}
}
