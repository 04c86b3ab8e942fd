/*
 * Builds the programme guide as a table with one column per minuteSlice across minuteSpan minutes
 * from a start time, one row for each channel with at least one shown programme, and a time header
 * row repeated every timelineRepeat channels and once at the end. The start time survives
 * postbacks in view state: Page_Load reads it and applies left or right paging, GoButton_Click
 * replaces it from the date and time lists, and Page_PreRender rounds it down to minuteInterval,
 * saves it and renders the table. Channel icon lookups are cached per channel number in the
 * application cache until the ChannelLogos folder changes.
 */
using GBPVR.Public;
using gbweb.classes;
using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace gbweb
{
	public class guide : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Table guideView;
		protected System.Web.UI.WebControls.DropDownList dateJump;
		protected System.Web.UI.WebControls.Label viewingDate;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.HtmlControls.HtmlImage IMG4;
		protected System.Web.UI.HtmlControls.HtmlImage IMG5;
		protected System.Web.UI.WebControls.DropDownList timeJump;
		protected System.Web.UI.WebControls.DropDownList genreList;
		protected System.Web.UI.WebControls.LinkButton GoButton;

		private DateTime startTime;
		private Settings guideParams;

		/// <summary>
		/// Orders channels by ascending channel number for the rows.
		/// </summary>
		private class ChannelNumberComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((Channel)x).channelNumber.CompareTo(((Channel)y).channelNumber);
			}
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			guideParams = Global.Settings;
			
			if (!IsPostBack)
			{
				// do init date/time list
				DateTime today = DateTime.Today;
				// One entry per minuteInterval across the day, for example 48 entries from 00:00
				// to 23:30 with an interval of 30; values are HH:mm so they join the date in
				// GoButton_Click.
				for (int i = 0; i < 24; ++i)
				{
					DateTime dt = today.AddHours(i);

					for (int j = 0; j < 60; j += guideParams.minuteInterval)
					{
						DateTime time = dt.AddMinutes(j);
						timeJump.Items.Add(new ListItem(time.ToShortTimeString(), time.ToString("HH:mm")));
					}
				}

				// do Genre list
				Global.FillGenreList(genreList);
			}
			
			// The first view starts at the current time cut to the whole minute; later requests
			// take the time Page_PreRender saved.
			if (ViewState["GuideStartTime"] == null)
			{
				// round time down to the whole minute
				startTime = System.DateTime.Now;
				startTime = startTime.AddSeconds(-startTime.Second);
				startTime = startTime.AddMilliseconds(-startTime.Millisecond);
			}
			else
				startTime = (System.DateTime)ViewState["GuideStartTime"];

			// The paging buttons are created in PreRender, so they do not exist yet when postback
			// events are raised; their clicks are found here by the IDs addViewButton gives them,
			// which end in viewleftbutton or viewrightbutton.
			if (Request.Form["__EVENTTARGET"] != null)
			{
				if (Request.Form["__EVENTTARGET"].IndexOf("viewleftbutton") != -1)
					ViewLeftButton_Click(null, null);
				if (Request.Form["__EVENTTARGET"].IndexOf("viewrightbutton") != -1)
					ViewRightButton_Click(null, null);
			}
		}

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		// hopefully this'll be enough static data to persist through a session
		private static String channelIconPath = null;
		/// <summary>
		/// Set once, together with channelIconPath, from the install directory and the
		/// comma-separated channelIconExtensions setting, and shared by every request for the life
		/// of the application.
		/// </summary>
		private static String[] channelIconExtensions = null;

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
            this.GoButton.Click += new System.EventHandler(this.GoButton_Click);
            this.Load += new System.EventHandler(this.Page_Load);
            this.PreRender += new System.EventHandler(this.Page_PreRender);
		}


		private void GoButton_Click(object sender, System.EventArgs e)
		{
			// Parsed with the thread culture, so it relies on the date list text having been
			// written in that same culture.
			startTime = System.DateTime.Parse(dateJump.SelectedValue + " " + timeJump.SelectedValue);
		}



		TableRow createHeaderRow()
		{
			return new TableHeaderRow(guideParams, startTime);
		}

		/// <summary>
		/// INamingContainer gives each repeated header row its own ID scope, so its buttons get
		/// distinct client IDs that still contain viewleftbutton or viewrightbutton.
		/// </summary>
		private class TableHeaderRow : TableRow, INamingContainer
		{
			public TableHeaderRow(Settings guideParams, DateTime startTime)
			{
				// draw header row with leftmost cell to contain view buttons
				TableCell blankInputCell = new TableCell();
				blankInputCell.CssClass = "header";
				blankInputCell.Wrap = false;
				Cells.Add(blankInputCell);
				
				for (int i = 0; i < guideParams.minuteSpan; i += guideParams.minuteInterval)
				{
					TableCell headerCell = new TableCell();
					// Each header cell spans minuteInterval / minuteSlice columns, for example 30
					// / 5 gives 6, matching the slice columns programme cells use; with a span of
					// 180 the loop makes 6 such cells.
					headerCell.ColumnSpan = guideParams.minuteInterval / guideParams.minuteSlice;
					headerCell.CssClass = "header";
					headerCell.Text = startTime.AddMinutes(i).ToShortTimeString();
					headerCell.Wrap = false;
					Cells.Add(headerCell);
				}

				// Left paging goes in the blank first cell and right paging in the last time cell,
				// each floated to its side.
				addViewButton(Cells[0], "left", "<<");
				addViewButton(Cells[Cells.Count - 1], "right", ">>");
			}
			
			void addViewButton(TableCell colChannel, String mode, String text)
			{
				LinkButton btnView = new LinkButton();
				btnView.Text = "<span>" + HttpContext.Current.Server.HtmlEncode(text) + "</span>";
				btnView.CssClass = "btn-normal-tiny";
				btnView.Style.Add("float", mode);
				btnView.ID = "view" + mode + "button";
				// Once a cell has child controls it renders them instead of its Text, so the time
				// label is added again below the button as a literal.
				colChannel.Controls.Add(btnView);

				// time display

				colChannel.Controls.Add(new LiteralControl("<div style='padding-top: 4px'>" + colChannel.Text + "</div>"));
			}
		}
		
		private void ViewLeftButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Paging moves by one full view width, minuteSpan minutes.
			startTime = startTime.AddMinutes(-guideParams.minuteSpan);
		}

		private void ViewRightButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			startTime = startTime.AddMinutes(guideParams.minuteSpan);
		}

		private void Page_PreRender(object sender, System.EventArgs e)
		{
			Schedule schedule = Global.Schedule;
            ProgrammeDisplay pd = new ProgrammeDisplay();
            IDictionary recordings = schedule.LoadKnownRecordings();
            // Rounds down to a multiple of minuteInterval, for example 20:47 with an interval of
            // 15 becomes 20:45.
            startTime = startTime.AddMinutes(-(startTime.Minute % guideParams.minuteInterval));
			DateTime endTime = startTime.AddMinutes(guideParams.minuteSpan);

            viewingDate.Text = startTime.ToLongDateString();

			ViewState["GuideStartTime"] = startTime;

			timeJump.SelectedValue = startTime.ToString("HH:mm");

			// setup date jump
			int dayCount = (startTime.Date - System.DateTime.Today).Days;
			// Days ahead of today clamped to 0..6; the 16 dates run from thisDay minus 1 to
			// thisDay plus 14, so the start date is always among them. A start nine days ahead
			// gives thisDay three days ahead and a list from day 2 to day 17.
			if (dayCount < 0) dayCount = 0;
			if (dayCount > 6) dayCount = 6;
			DateTime thisDay = startTime.AddDays(-dayCount);
			
			dateJump.Items.Clear();
			for (int i = -1; i <= 14; ++i)
			{
				DateTime time = thisDay.AddDays(i);
				dateJump.Items.Add(new ListItem(time.ToLongDateString(), time.ToShortDateString()));
			}
			dateJump.SelectedValue = startTime.ToShortDateString();

			// The cast requires the listings to come back as an ArrayList.
			IList channels = schedule.GetListingsForTimePeriod(startTime.AddSeconds(1), endTime);
			((ArrayList)channels).Sort(new ChannelNumberComparer());

			CaseInsensitiveComparer genreComparer = new CaseInsensitiveComparer();
			string selectedGenre = genreList.SelectedValue;
			// The blank genre item means no filter.
			if (selectedGenre != null && selectedGenre.Length == 0)
				selectedGenre = null;

			int nchannels = 0;

			foreach (Channel channel in channels)
			{
				TableRow channelRow = new TableRow();
				channelRow.CssClass = "tbg";
				TableCell channelCell = new TableCell();

				string channelName = channel.getName();
				// A name that begins with the channel number followed by a non-digit loses the
				// number and one more character: 7 News becomes News, while 70s Hits on channel 7
				// keeps its name because a digit follows.
				if (channelName.StartsWith(channel.getChannelNumber().ToString()) && channelName.Length > channel.getChannelNumber().ToString().Length
					&& !Char.IsDigit(channelName, channel.getChannelNumber().ToString().Length))
					channelName = channelName.Substring(channel.getChannelNumber().ToString().Length + 1);

				channelCell.Width = Unit.Percentage(1);
				channelCell.HorizontalAlign = HorizontalAlign.Center;

				string channelShortName = channel.getChannelNumber().ToString();
				// Icons are looked up under the full name first, then under the trimmed name.
				string channelIconName = GetChannelIcon(channel.getChannelNumber(), new string[] { channel.getName(), channelName });
				if (channelIconName != null)
				{
					channelCell.Attributes.Add("class", "channelicon");
					HyperLink link = new HyperLink();
					channelCell.Controls.Add(link);
					link.NavigateUrl = "SearchResults.aspx?listChannels=" + channelShortName;
					Image img = new Image();
					link.Controls.Add(img);
					img.ToolTip = channelShortName + " - " + channelName;
					if (guideParams.channelIconHeight.Length > 0)
						img.Height = Unit.Pixel(Convert.ToInt16(guideParams.channelIconHeight));
					if (guideParams.channelIconWidth.Length > 0)
						img.Width = Unit.Pixel(Convert.ToInt16(guideParams.channelIconWidth));
					// Served through the authenticated download handler as a ChannelIcon, which
					// only returns files inside ChannelLogos.
					img.ImageUrl = Download.GetDownloadUrl(false, true, Download.InternalFiles.ChannelIcon, channelIconName);
				}
				else
				{
					channelCell.Text = "<span class=\"channelnumber\"><a href=\"SearchResults.aspx?listChannels=" + channelShortName + "\"><b>" + channelShortName + "</b></a></span><br /><span class=\"channelname\"><a href=\"SearchResults.aspx?listChannels=" + channelShortName + "\"><nobr>" + channelName + "</nobr></a></span>";
				}
				channelRow.Cells.Add(channelCell);

				// thisProgrammeStart tracks where the previous cell ended, starting at the view
				// start; a gap before the next programme gets a blank cell, for example three
				// columns for 20:15 to 20:30 with 5-minute slices, and an overlapping start is
				// moved up to the previous end.
				DateTime thisProgrammeStart = startTime;
				int i = 0;
				foreach (Programme programme in channel.getProgrammeList())
				{
					int programmeStartCol = 0;
					int programmeEndCol = 0;
					DateTime programmeStartTime = programme.getStartTime();

					if (thisProgrammeStart < programmeStartTime)
					{
						TimeSpan difference = thisProgrammeStart.Subtract(startTime);
						programmeStartCol = (int)Math.Round(difference.TotalMinutes);
						difference = programme.getStartTime().Subtract(startTime);
						programmeEndCol = (int)Math.Round(difference.TotalMinutes);

						TableCell timeBlank = new TableCell();
						timeBlank.ColumnSpan = (programmeEndCol - programmeStartCol) / guideParams.minuteSlice;
						timeBlank.CssClass = "tborder";

						channelRow.Cells.Add(timeBlank);
					}
					else if (thisProgrammeStart > programmeStartTime)
						programmeStartTime = thisProgrammeStart;

					// Columns are minutes from the view start clamped to 0..minuteSpan, then
					// divided by minuteSlice; a programme from 19:30 to 21:00 in a view starting
					// at 20:00 spans minutes 0 to 60, 12 columns with 5-minute slices.
					if (programmeStartTime <= startTime)
						programmeStartCol = 0;
					else
					{
						TimeSpan difference = programmeStartTime.Subtract(startTime);
						programmeStartCol = (int)Math.Round(difference.TotalMinutes);
					}

					if (programme.getEndTime() >= endTime)
						programmeEndCol = guideParams.minuteSpan;
					else
					{
						TimeSpan difference = programme.getEndTime().Subtract(startTime);
						programmeEndCol = (int)Math.Round(difference.TotalMinutes);
					}

					// A programme showing less than one slice is dropped without moving
					// thisProgrammeStart.
					if ((programmeEndCol - programmeStartCol) / guideParams.minuteSlice < 1)
						continue;

					thisProgrammeStart = programme.getEndTime();

					TableCell programmeCell = new TableCell();
					programmeCell.ColumnSpan = (programmeEndCol - programmeStartCol) / guideParams.minuteSlice;
					programmeCell.VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Top;

					bool showProgramme = true;

					// BinarySearch needs each genre list sorted in case-insensitive order; a
					// filtered-out programme still gets an empty cell so the row keeps its width,
					// but is not counted in i.
					if (selectedGenre != null)
						showProgramme = programme.getGenreList().BinarySearch(genreList.SelectedValue, genreComparer) > -1;

					if (showProgramme)
					{
						ScheduledRecording recording = null;
						if (recordings.Contains(programme.getOID()))
							recording = (ScheduledRecording)recordings[programme.getOID()];
						pd.FillProgrammeDisplay(Server, programmeCell, programme, recording, true);

						++i;
					}
                    channelRow.Cells.Add(programmeCell);
				}

				// Channels with no shown programme are skipped, so a genre filter removes whole
				// rows, and a header row goes in before every timelineRepeat-th shown channel.
				if (i > 0)
				{
					if (nchannels % guideParams.timelineRepeat == 0)
						guideView.Rows.Add(createHeaderRow());
					++nchannels;

					guideView.Rows.Add(channelRow);
				}
			}

			// A closing header row always ends the table, even when no channel is shown.
			guideView.Rows.Add(createHeaderRow());

			pd.Dispose();
		}

		/// <summary>
		/// Double-checked locking on the guide type sets the static path and extensions once.
		/// Results per channel number, including null for no icon, live in a Hashtable in the
		/// application cache that is dropped when the ChannelLogos folder changes. Names are tried
		/// in order, each with the extensions in setting order, and the first file that exists
		/// wins, for example News.png before News.gif when png is listed first.
		/// </summary>
		private string GetChannelIcon(int channelNumber, string[] channelNames)
		{
			if (guideParams.useChannelIcons)
			{
				if (channelIconPath == null)
				{
                    lock (typeof(guide))
                    {
						if (channelIconPath == null)
						{
							channelIconPath = System.IO.Path.Combine(Global.Settings.GetInstallDir(), "media", "ChannelLogos");
							channelIconExtensions = Global.Settings.channelIconExtensions.Split(',');
						}
                    }
				}

				Hashtable icons = (Hashtable)Cache["channelIconCache"];
				if (icons == null)
				{
					lock (typeof(guide))
					{
						icons = (Hashtable)Cache["channelIconCache"];
						if (icons == null)
						{
							icons = new Hashtable();
							Cache.Add("channelIconCache", icons, new CacheDependency(channelIconPath), System.DateTime.MaxValue, System.TimeSpan.Zero, CacheItemPriority.Default, null);
						}
					}
				}

				if (icons.ContainsKey(channelNumber))
					return (string)icons[channelNumber];

				lock (icons)
				{
					if (icons.ContainsKey(channelNumber))
						return (string)icons[channelNumber];
					
					string channelIcon = null;
					foreach (string inName in channelNames)
					{
						foreach (string ext in channelIconExtensions)
						{
							string name = inName + "." + ext;
							if (File.Exists(System.IO.Path.Combine(channelIconPath, name)))
							{
								channelIcon = name;
								break;
							}
						}
						if (channelIcon != null)
							break;
					}
					icons[channelNumber] = channelIcon;
					return channelIcon;
				}
			}
			return null;
		}
	}
}
