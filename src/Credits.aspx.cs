/*
 * Shows one programme's title, subtitle, times, channel, description and a credits table, built
 * only on the first request and not on postbacks. The programme is looked up by the integer "id"
 * request parameter. The description is HTML-encoded first, and markup lines from ZapTools data
 * (genre, rating, repeat flag) are appended after it. Cast members fetched from ZapTools are
 * sorted into seven role lists, and AddCell drains them one name per column per row. The ZapTools
 * database is opened only when Initialize succeeds and is closed as soon as the cast has been
 * read.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib;

namespace gbweb
{
	public class Credits : System.Web.UI.Page
	{
		Settings guideParams;
		protected System.Web.UI.WebControls.Table CreditsTable;
		protected System.Web.UI.WebControls.Label showChannel;
		protected System.Web.UI.WebControls.Label showTimes;
		protected System.Web.UI.WebControls.Label showStartDate;
		protected System.Web.UI.WebControls.Label showSubTitle;
		protected System.Web.UI.WebControls.Label showTitle;
		protected System.Web.UI.WebControls.Table ShowDescTable;
		protected string programUniqueIdentifier;

		private void Page_Load(object sender, System.EventArgs e)
		{
			guideParams = Global.Settings;
			if (!Page.IsPostBack)
			{
				Schedule sh = Global.Schedule;
				// "id" must be an integer string, or int.Parse throws before anything is rendered.
				GBPVR.Public.Programme prog = sh.GetProgrammeByOID(int.Parse(Request.Params["id"]));
				showTitle.Text = Server.HtmlEncode(prog.getTitle());
				programUniqueIdentifier = prog.getUniqueProgrammeIdentifier();
				showSubTitle.Text = Server.HtmlEncode(prog.getSubTitle());
				// Encoding happens before any extras are appended, so the tags added later stay
				// live markup while programme text cannot inject any.
				string description = Server.HtmlEncode(prog.getDescription());
				bool zapInitialize = ZapTools.Initialize();
				if (zapInitialize) ZapTools.OpenZapDB();
				if (ZapTools.checkZapEPG())
				{
					// The extra "<br>" leaves a blank line between the plain description and the
					// extras that follow; it is skipped when there is no description.
					if (description.Length > 0) description += "<br>";
					// GetGenre needs the database opened above, so it is only asked when
					// Initialize succeeded.
					if (zapInitialize)
					{
						string showGenre = ZapTools.GetGenre(prog.getUniqueProgrammeIdentifier());
						if (showGenre != "Unknown" && showGenre != "") description += "<br>Type : " + Server.HtmlEncode(showGenre);
					}
					string rated = prog.getRating();
					if (rated != null && rated != "") description += "<br>  Rated: " + Server.HtmlEncode(prog.getRating());
				}
				if (zapInitialize)
				{
					if (ZapTools.IsRepeat(prog.getUniqueProgrammeIdentifier())) description += "<br><B>  (Repeat)</B>";
					ArrayList castList = ZapTools.GetCast( prog.getUniqueProgrammeIdentifier() );
					
					// The database is closed here because everything after this point works from
					// the in-memory cast list.
					ZapTools.CloseZapDB();

					if (castList.Count > 0)
					{
						ArrayList actorList = new ArrayList();
						ArrayList directorList = new ArrayList();
						ArrayList producerList = new ArrayList();
						ArrayList writerList = new ArrayList();
						ArrayList execList = new ArrayList();
						ArrayList guestStarList = new ArrayList();
						ArrayList hostList = new ArrayList();

						// Crew whose role matches none of these cases is not placed in any list
						// and so is not shown.
						foreach (ZapTools.Crew crew in castList)
						{
							switch (crew.Role)
							{
								case ZapTools.Role.Actor:
									actorList.Add(crew);
									break;
								case ZapTools.Role.Director:
									directorList.Add(crew);
									break;
								case ZapTools.Role.Producer:
									producerList.Add(crew);
									break;
								case ZapTools.Role.Writer:
									writerList.Add(crew);
									break;
								case ZapTools.Role.ExecProducer:
									execList.Add(crew);
									break;
								case ZapTools.Role.GuestStar:
									guestStarList.Add(crew);
									break;
								case ZapTools.Role.Host:
									hostList.Add(crew);
									break;
							}
						}

						//Create Header Row
						TableRow headingRow = new TableRow();
						// Heading order must match the AddCell calls in the loop below, with Exec.
						// Producers before Producers, or names land under the wrong heading.
						TableCell headingCell = new TableCell();
						headingCell.Text = "<b>" + "Actors" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Directors" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Exec. Producers" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Producers" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Writers" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Guest Stars" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						headingCell = new TableCell();
						headingCell.Text = "<b>" + "Hosts" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						headingRow.Cells.Add(headingCell);
						CreditsTable.Rows.Add(headingRow);

						// Each pass takes at most one name from every list and at least one from
						// some list, so the loop ends, and the row count equals the longest list.
						// For example, with 3 actors and 1 director there are 3 rows, and the
						// director column is blank in rows two and three.
						while ((actorList.Count > 0) || (directorList.Count > 0) || (producerList.Count > 0)
							|| (writerList.Count > 0) || (execList.Count > 0) || (guestStarList.Count > 0) || (hostList.Count > 0))
						{
							TableRow crewRow = new TableRow();
							AddCell(crewRow, actorList);
							AddCell(crewRow, directorList);
							AddCell(crewRow, execList);
							AddCell(crewRow, producerList);
							AddCell(crewRow, writerList);
							AddCell(crewRow, guestStarList);
							AddCell(crewRow, hostList);
							CreditsTable.Rows.Add(crewRow);
						}
					}
					else
					{
						// This row only appears when ZapTools initialised but returned no cast; if
						// it failed to initialise the credits table stays empty.
						TableRow crewRow = new TableRow();
						TableCell headingCell = new TableCell();
						headingCell.Text = "<b>" + "No Credits Available" + "</b>";
						headingCell.CssClass = "header";
						headingCell.Width = Unit.Pixel(75);
						headingCell.Wrap = false;
						crewRow.Cells.Add(headingCell);
						CreditsTable.Rows.Add(crewRow);
					}	
				}
				TableCell descCell = new TableCell();
				descCell.Text = description;
				TableRow descRow = new TableRow();
				descRow.Cells.Add(descCell);
				ShowDescTable.Rows.Add(descRow);		
				showStartDate.Text = prog.getStartTime().ToLongDateString();
				showTimes.Text = prog.getStartTime().ToShortTimeString() + " - " + prog.getEndTime().ToShortTimeString();
				GBPVR.Public.Channel chan = sh.GetChannelByOID(prog.getChannelOID());
				string chanName = chan.getName();
				// A channel name that starts with its own number has that number stripped. For
				// example, number 5 and name "5 News" give " News", shown after the bold number.
				if (chanName.StartsWith(chan.getChannelNumber().ToString()))
					chanName = chanName.Substring(chan.getChannelNumber().ToString().Length);
				showChannel.Text = "<span class=\"channelnumber\"><b>" + chan.getChannelNumber() + "</b></span> (<span class=\"channelname\"><nobr>" + Server.HtmlEncode(chanName) + "</nobr></span>)";
			}
		}

		/// <summary>
		/// Removes the first crew member from the list and appends a cell linking their name to an
		/// external search page; an empty list gets a blank cell so the columns stay aligned. The
		/// list is changed in place, which is how the loop in Page_Load ends.
		/// </summary>
		private void AddCell(TableRow crewRow, ArrayList crewlist)
		{
			if (crewlist.Count > 0)
			{
				ZapTools.Crew crew = (ZapTools.Crew)crewlist[0];
				crewlist.Remove(crew);
				TableCell cell = new TableCell();
				string crewName = crew.GivenName + " " + crew.SurName;
				// The name is URL-encoded inside the query and the whole URL is then HTML-encoded
				// for the attribute. The onclick calls EditPop2 and returns false, so the browser
				// does not follow the href itself.
				cell.Text = "<a href=\"" + Server.HtmlEncode("http://www.imdb.com/Find?for=" + Server.UrlEncode(crewName)) + "\" onclick=\"EditPop2(this,'IMDB');return false;\">" + Server.HtmlEncode(crewName) + "</a>";
				crewRow.Cells.Add(cell);
			}
			else
				crewRow.Cells.Add(new TableCell());
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs first so Page_Load is attached before the base class raises
			// its init events.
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
	}
}
