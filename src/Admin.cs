/*
 * Serves the guide's settings page. On first load it fills the form from Global.Settings and from
 * the themes folder. On submit it checks the four numeric fields, copies every control into
 * guideParams and saves. Page_Load runs before the click handlers, so guideParams is set by the
 * time a handler writes to it. The icon-size and autologin buttons only rewrite form fields, so
 * nothing is stored until submit.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using IO=System.IO;

namespace gbweb
{
	/// <summary>
	/// Summary description for Admin.
	/// </summary>
	public class Admin : System.Web.UI.Page
	{

		protected System.Web.UI.WebControls.LinkButton hlSubmit;
		protected System.Web.UI.WebControls.DropDownList dropdownThemes;
		protected System.Web.UI.HtmlControls.HtmlInputText txtTimelineRepeat;
		protected System.Web.UI.HtmlControls.HtmlInputText txtMinuteSlice;
		protected System.Web.UI.HtmlControls.HtmlInputText txtMinuteInterval;
		protected System.Web.UI.HtmlControls.HtmlInputText txtMinuteSpan;
		protected System.Web.UI.WebControls.HyperLink hlReset;
		protected System.Web.UI.WebControls.DropDownList dropdownRecordingQuality;
		protected System.Web.UI.HtmlControls.HtmlInputText mimeType;
		protected System.Web.UI.WebControls.RadioButtonList showGenre;
		protected System.Web.UI.WebControls.CheckBox showRepeat;
		protected System.Web.UI.WebControls.CheckBox showCredits;
		protected System.Web.UI.WebControls.CheckBox showIMDB;
		protected System.Web.UI.WebControls.CheckBox showNetflix;
		protected System.Web.UI.WebControls.CheckBox showRating;
		protected System.Web.UI.WebControls.CheckBox showDescription;
		protected System.Web.UI.WebControls.CheckBox showSubtitle;
		protected System.Web.UI.WebControls.CheckBox UseChannelIcons;
		protected System.Web.UI.WebControls.LinkButton sizeDefault;
		protected System.Web.UI.HtmlControls.HtmlInputText playlistExtension;
		protected System.Web.UI.HtmlControls.HtmlInputText txtChnlIconH;
		protected System.Web.UI.HtmlControls.HtmlInputText txtChnlIconW;
		protected System.Web.UI.HtmlControls.HtmlGenericControl spanZapEPG;
		protected System.Web.UI.HtmlControls.HtmlGenericControl spanZapTools;
		protected System.Web.UI.WebControls.TextBox txtAutologinList;
		protected System.Web.UI.WebControls.LinkButton hlAutologinInternal;
		protected System.Web.UI.WebControls.LinkButton hlAutologinNone;
		protected System.Web.UI.WebControls.Label lblAutologinWarning;
		protected System.Web.UI.WebControls.CheckBox showAirDate;
		protected System.Web.UI.WebControls.CheckBox showStarRating;

		/// <summary>
		/// Set from Global.Settings on every request in Page_Load; the submit handler writes into
		/// it and then calls Global.Settings.Save().
		/// </summary>
		private Settings guideParams;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// An empty name means the request is not signed in. The one-argument Response.Redirect
			// ends the response, so the form code below never runs for such a user, and ReturnUrl
			// brings them back here after login.
			if (User.Identity.Name.Length == 0) {
				// If the user doesn't identify here, log him out, and send him back here
				FormsAuthentication.SignOut();
				Response.Redirect("Login.aspx?ReturnUrl=" + HttpUtility.UrlEncode(Request.Url.PathAndQuery));
			}
			guideParams = Global.Settings;

			// The form is filled only on the first GET, so a postback does not overwrite what the
			// user typed before the click handlers read it.
			if (!IsPostBack) {
				string[] myTheme = IO.Directory.GetDirectories(this.Server.MapPath(Request.ApplicationPath + "/themes/"));
				// Only subdirectories of themes that hold a styles.css are offered, listed by
				// folder name.
				foreach (string MyDir in myTheme) if (IO.File.Exists(IO.Path.Combine(MyDir, "styles.css"))) dropdownThemes.Items.Add(IO.Path.GetFileName(MyDir));
				txtMinuteSpan.Value = guideParams.minuteSpan.ToString();
				txtMinuteInterval.Value = guideParams.minuteInterval.ToString();
				txtMinuteSlice.Value = guideParams.minuteSlice.ToString();
				txtTimelineRepeat.Value = guideParams.timelineRepeat.ToString();
				dropdownRecordingQuality.SelectedValue = guideParams.recordingQuality;
				// Setting SelectedValue to a value that is not in the list throws. A saved theme
				// whose folder is gone therefore leaves the list's default selection in place.
				if( dropdownThemes.Items.FindByValue(guideParams.theme) != null )
				    dropdownThemes.SelectedValue = guideParams.theme;
				showDescription.Checked = guideParams.showDescription;
				showSubtitle.Checked = guideParams.showSubtitle;
				showGenre.SelectedValue = guideParams.showGenre;
				showRating.Checked = guideParams.showRating;
				showRepeat.Checked = guideParams.showRepeat;
				showIMDB.Checked = guideParams.showIMDB;
				showNetflix.Checked = guideParams.showNetflix;
				showCredits.Checked = guideParams.showCredits;
				showAirDate.Checked = guideParams.showAirDate;
				showStarRating.Checked = guideParams.showStarRating;
				UseChannelIcons.Checked = guideParams.useChannelIcons;
				playlistExtension.Value = guideParams.playlistExtension;
				txtChnlIconH.Value = guideParams.channelIconHeight;
				txtChnlIconW.Value = guideParams.channelIconWidth;
				txtAutologinList.Text = guideParams.autologinNetworks;
				// Each span is shown only when its ZapTools check returns true.
				spanZapEPG.Visible = ZapTools.checkZapEPG();
				spanZapTools.Visible = ZapTools.Initialize();
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent attaches the Load and Click handlers here, before those events fire
		/// later in the lifecycle.
		/// </summary>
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
			this.sizeDefault.Click += new System.EventHandler(this.sizeDefault_Click);
			this.hlAutologinInternal.Click += new System.EventHandler(this.hlAutologinInternal_Click);
			this.hlAutologinNone.Click += new System.EventHandler(this.hlAutologinNone_Click);
			this.hlSubmit.Click += new System.EventHandler(this.hlSubmit_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void hlSubmit_Click(object sender, System.EventArgs e)
		{

			// the settings change only when all the guide's numbers read as whole numbers
			int minuteSpan, minuteInterval, minuteSlice, timelineRepeat;
			// TryParse takes an optional sign and surrounding spaces but no decimals. "30" passes,
			// while "7.5" or an empty box fails, and the || chain stops at the first failing
			// field.
			if (!int.TryParse(txtMinuteSpan.Value, out minuteSpan) || !int.TryParse(txtMinuteInterval.Value, out minuteInterval)
				|| !int.TryParse(txtMinuteSlice.Value, out minuteSlice) || !int.TryParse(txtTimelineRepeat.Value, out timelineRepeat)) {
				// The autologin warning label is the page's only error display; a later submit
				// overwrites or clears it.
				lblAutologinWarning.Text = "WARNING: The guide's minutes and channels must be whole numbers; nothing was saved.";
				return;
			}
			guideParams.minuteSpan = minuteSpan;
			guideParams.minuteInterval = minuteInterval;
			guideParams.minuteSlice = minuteSlice;
			guideParams.timelineRepeat = timelineRepeat;
		    // Dropdown and checkbox values are copied unchecked, and the icon sizes stay strings,
		    // so an empty box is stored as an empty string.
		    guideParams.theme = dropdownThemes.SelectedValue;
			guideParams.recordingQuality = dropdownRecordingQuality.SelectedValue;
			guideParams.showDescription = showDescription.Checked;
			guideParams.showSubtitle = showSubtitle.Checked;
			guideParams.showGenre = this.showGenre.SelectedValue;
			guideParams.showRating = showRating.Checked;
			guideParams.showRepeat = showRepeat.Checked;
			guideParams.showIMDB = showIMDB.Checked;
			guideParams.showNetflix = showNetflix.Checked;
			guideParams.showCredits = showCredits.Checked;
			guideParams.showAirDate = showAirDate.Checked;
			guideParams.showStarRating = showStarRating.Checked;
			guideParams.useChannelIcons = UseChannelIcons.Checked;
			guideParams.playlistExtension = playlistExtension.Value;
			guideParams.channelIconHeight = txtChnlIconH.Value;
			guideParams.channelIconWidth = txtChnlIconW.Value;
			guideParams.autologinNetworks = txtAutologinList.Text;
			// Saving happens before the autologin list is parsed, so entries reported as invalid
			// below are still stored.
			Global.Settings.Save();
			
			// Each returned string is a rejected entry. Two rejects a and b show as "WARNING:
			// Invalid ranges: a,b", and an empty array clears the label.
			string[] invalidNetworks = guideParams.ParseAutologinNetworks();
			if (invalidNetworks.Length > 0) lblAutologinWarning.Text = "WARNING: Invalid ranges: " + String.Join(",",  invalidNetworks);
			else lblAutologinWarning.Text = String.Empty;
		}

		/// <summary>
		/// Blanking both boxes takes effect only when the form is later submitted, which then
		/// stores empty strings.
		/// </summary>
		private void sizeDefault_Click(object sender, System.EventArgs e)
		{
			txtChnlIconH.Value = String.Empty;
			txtChnlIconW.Value = String.Empty;
		}
		
		private void hlAutologinInternal_Click(object sender, System.EventArgs e)
		{
			// Fills in the loopback, 10/8, 172.16/12 and 192.168/16 private ranges and the
			// link-local range, as comma-separated CIDR entries.
			txtAutologinList.Text = "127.0.0.0/8,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";
		}

		private void hlAutologinNone_Click(object sender, System.EventArgs e)
		{
			// Like the other buttons, this only changes the text box; a later submit saves it.
			txtAutologinList.Text = "none";
		}
		
	}
}
