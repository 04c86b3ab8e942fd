using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace gbweb
{
	/// <summary>
	/// Search the listings database
	/// </summary>
	public class Search : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlInputImage imageSubmit;
		protected System.Web.UI.WebControls.LinkButton hlSubmit;
		protected System.Web.UI.WebControls.HyperLink hlReset;
		protected System.Web.UI.WebControls.ListBox listChannels;
		protected System.Web.UI.WebControls.DropDownList genreList;
		protected System.Web.UI.HtmlControls.HtmlTableRow trMoviesOnly;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// the lists come back from view state on a post-back
			if (IsPostBack)
				return;
			Schedule schedule = Global.Schedule;

			// A listing for the zero-length window at the current time is used just to get the
			// channel list.
			System.Collections.IList channels = schedule.GetListingsForTimePeriod(DateTime.Now, DateTime.Now);
			foreach (GBPVR.Public.Channel channel in channels)
				listChannels.Items.Add(new ListItem(channel.channelName, channel.channelNumber.ToString()));
			// The list box shows as many rows as the timelineRepeat setting.
			listChannels.Rows = Global.Settings.timelineRepeat;

			Global.FillGenreList(genreList);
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
			this.hlSubmit.Click += new System.EventHandler(this.hlSubmit_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void hlSubmit_Click(object sender, System.EventArgs e) {
			// Server.Transfer keeps the posted form, so SearchResults.aspx can read the chosen
			// criteria while the browser URL stays unchanged.
			Server.Transfer("SearchResults.aspx");
		}
	}
}
