/*
 * Shows programme listings that match search criteria posted from another page, and lets the user
 * schedule recordings of the rows they tick. On the first request, Page_Load copies the request
 * parameters into ViewState, or sends the browser back to Search.aspx if none were given. On every
 * request, the PreRender handler runs SearchForEpisode from those saved values and rebuilds the
 * results table, because rows added in code are not kept across postbacks. On a postback,
 * hlRecord_Click runs before PreRender: it schedules each ticked "item<OID>" checkbox and adds an
 * entry to Recordings, which SearchForEpisode then checks against the reloaded recordings to
 * report failures.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using GBPVR.Public;

using gbweb.classes;

namespace gbweb {
	/// <summary>
	/// Code-behind for the search results form; the protected fields are bound to the controls of
	/// the same IDs in the markup.
	/// </summary>
	public class SearchResults : System.Web.UI.Page {
        #region Protected Member Variables
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.LinkButton hlRecord;
		protected System.Web.UI.WebControls.CheckBoxList checkedDays;
		protected System.Web.UI.WebControls.DropDownList DropDownList1;
		protected System.Web.UI.WebControls.RadioButtonList radioDay;
		protected System.Web.UI.WebControls.RadioButtonList radioTime;
		/// <summary>
		/// Selects the recording quality; Page_Load sets its default, and hlRecord_Click reads the
		/// posted "quality" parameter rather than this control.
		/// </summary>
		protected System.Web.UI.WebControls.DropDownList quality;
		protected System.Web.UI.WebControls.Table tableResults;
		/// <summary>
		/// Holds the number of recordings to keep for series schedules; text that is not a number
		/// is treated as 0.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox keepRecordings;
		protected System.Web.UI.WebControls.Label RecordMessage;
		/// <summary>
		/// Within one postback, hlRecord_Click fills this with "OID@description" entries;
		/// SearchForEpisode then keeps only those that failed to schedule.
		/// </summary>
		protected System.Web.UI.WebControls.DropDownList Recordings;
        #endregion

        #region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
            InitializeComponent();
            base.OnInit(e);
		}
		
		private void InitializeComponent() {
			this.hlRecord.Click += new System.EventHandler(this.hlRecord_Click);
			this.Load += new System.EventHandler(this.Page_Load);
			this.PreRender += new System.EventHandler(this.SearchResults_PreRender);
		}
        #endregion

        #region Event Handlers
		/// <summary>
		/// Only the first request is handled here; later postbacks rely on the criteria already
		/// saved in ViewState.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e) {
			if (!this.IsPostBack) {
				// Any one of these parameters counts as a search request; a length box counts only
				// if it is non-empty.
				if (Request.Params["checkTitle"] != null || 
					Request.Params["checkDesc"] != null || 
					Request.Params["checkSubtitle"] != null || 
					Request.Params["listChannels"] != null || 
					Request.Params["matchTitle"] != null || 
					Request.Params["matchDesc"] != null || 
					Request.Params["matchSubtitle"] != null || 
					Request.Params["matchUniqueID"] != null || 
					(Request.Params["textMinLength"] != null && Request.Params["textMinLength"].Length > 0) || 
					(Request.Params["textMaxLength"] != null && Request.Params["textMaxLength"].Length > 0)) {
					// These extremes mean a length field left blank places no bound on duration.
					// A bound that is not a whole number is ignored as well.
					int minLength = int.MinValue;
					int maxLength = int.MaxValue;
					int length;

					if (Request.Params["textMinLength"] != null && 
						int.TryParse(Request.Params["textMinLength"], out length)) {
						// For example, textMinLength=30 with textMaxLength left blank keeps
						// programmes of 30 minutes or longer.
						minLength = length;
					}
					if (Request.Params["textMaxLength"] != null && 
						int.TryParse(Request.Params["textMaxLength"], out length)) {
						maxLength = length;
					}
          // An empty array means the search is not restricted to any channel.
          string[] channels = new string[0];

					if (Request.Params["listChannels"] != null) {
						channels = Request.Params["listChannels"].Split(',');
					}
					// A checkbox is posted only when it is ticked, so the presence of the
					// parameter is stored as a true or false flag.
					this.ViewState["checkTitle"] = Request.Params["checkTitle"] != null;
					this.ViewState["checkDesc"] = Request.Params["checkDesc"] != null;
					this.ViewState["checkSubtitle"] = Request.Params["checkSubtitle"] != null;
					this.ViewState["matchTitle"] = Request.Params["matchTitle"] != null;
					this.ViewState["matchDesc"] = Request.Params["matchDesc"] != null;
					this.ViewState["matchSubtitle"] = Request.Params["matchSubtitle"] != null;
					this.ViewState["matchUniqueID"] = Request.Params["matchUniqueID"] != null;
					this.ViewState["textKeyWord"] = Request.Params["textKeyWord"];
					this.ViewState["genreList"] = Request.Params["genreList"];
					this.ViewState["minLength"] = minLength;
					this.ViewState["maxLength"] = maxLength;
					this.ViewState["channels"] = channels;

                    // Starts the quality dropdown at the configured default recording quality.
                    this.quality.SelectedValue = Global.Settings.recordingQuality;
                } else {
					// With no criteria, there is nothing to search, so the user goes back to the
					// search form.
					Response.Redirect("Search.aspx");
				}
			}
        }

        /// <summary>
        /// Runs on every request, after any click handler, so the table reflects newly scheduled
        /// recordings and the failure check sees this request's Recordings entries.
        /// </summary>
        private void SearchResults_PreRender(object sender, System.EventArgs e) {
			SearchForEpisode(
				(bool) this.ViewState["checkTitle"], 
				(bool) this.ViewState["checkDesc"], 
				(bool) this.ViewState["checkSubtitle"], 
				(bool) this.ViewState["matchTitle"], 
				(bool) this.ViewState["matchDesc"], 
				(bool) this.ViewState["matchSubtitle"], 
				(bool) this.ViewState["matchUniqueID"], 
				(string) this.ViewState["textKeyWord"], 
				(int) this.ViewState["minLength"], 
				(int) this.ViewState["maxLength"], 
				(string[]) this.ViewState["channels"], 
				(string) this.ViewState["genreList"]);
		}

		/// <summary>
		/// Schedules every ticked result, either once or as a series, according to the radio button
		/// choices.
		/// </summary>
		private void hlRecord_Click(object sender, System.EventArgs e) {
			// A quality value that matches none of the cases leaves High in place.
			Schedule.Quality qual = Schedule.Quality.High;

			switch (Request.Params["quality"].ToLower())	{
				case "high":		qual = Schedule.Quality.High;	break;
				case "medium":	qual = Schedule.Quality.Medium;	break;
				case "low":		qual = Schedule.Quality.Low;	break;
				case "custom1":	qual = Schedule.Quality.Custom1;	break;
				case "custom2":	qual = Schedule.Quality.Custom2;	break;
			}
			Schedule schedule = Global.Schedule;

			// "once" schedules each ticked programme separately; any other value creates a series
			// schedule.
			if (this.radioTime.SelectedValue == "once")	{
				// Ticked checkboxes arrive as keys named "item" followed by the programme OID;
				// unticked ones are not posted.
				foreach (string key in Request.Params.Keys)	{
					if (key.StartsWith("item")) {
						Programme programme = schedule.GetProgrammeByOID(
							int.Parse(key.Substring(4)));
            schedule.ScheduleOnce(programme, qual);
            Channel channel = schedule.GetChannelByOID(programme.getChannelOID());

						// The OID comes before '@' so that SearchForEpisode can later tell whether
						// this programme ended up scheduled.
						this.Recordings.Items.Add(
							programme.getOID() + "@" + 
							channel.channelName + " " + 
							programme.getTitle() + " " + 
							programme.getStartTime().ToLongDateString() + " " + 
							programme.getStartTime().ToShortTimeString() + " - " + 
							programme.getEndTime().ToShortTimeString());
					}
				}
			} else {
        // Stops two ticked episodes of the same show on the same channel from creating two series
        // schedules.
        HybridDictionary scheduledSeries = new HybridDictionary();

				foreach (string key in Request.Params.Keys)	{
					if (key.StartsWith("item")) {
						Programme programme = schedule.GetProgrammeByOID(
							int.Parse(key.Substring(4)));
            // For example, channel OID 5 and title "News" give the key "5:News".
            string seriesKey = programme.getChannelOID() + ":" + programme.getTitle();

            if (!scheduledSeries.Contains(seriesKey)) {
              int keepCount = 0;

              // Blank or non-numeric text makes Convert.ToInt32 throw; the catch turns that into
              // 0.
              try {
                if (this.keepRecordings.Text != null) {
                  keepCount = Convert.ToInt32(this.keepRecordings.Text);
                } else {
                  keepCount = 0;
                }
              } catch {
                keepCount = 0;
              }

              // "thisTime" ties the series to the programme's time slot; the else branch schedules
              // it at any time.
              if (this.radioTime.SelectedValue == "thisTime")	{
                if (this.radioDay.SelectedValue == "anyDay") {
                  schedule.ScheduleThisTime(programme, qual, Schedule.DayType.SheduleAnyDay, keepCount);
                } else if (this.radioDay.SelectedValue == "thisDay") {
                  schedule.ScheduleThisTime(programme, qual, Schedule.DayType.SheduleThisDay, keepCount);
                } else {
                  // Only ticked weekdays whose label is exactly one of these English day names are
                  // passed on; any other label is skipped.
                  ArrayList days = new ArrayList();

                  for (int index = 0; index < this.checkedDays.Items.Count; index++) {
                    if (this.checkedDays.Items[index].Selected) {
                      switch (this.checkedDays.Items[index].Text) {
                        case "Monday":    days.Add(Schedule.Day.Monday); break;
                        case "Tuesday":   days.Add(Schedule.Day.Tuesday); break;
                        case "Wednesday": days.Add(Schedule.Day.Wednesday); break;
                        case "Thursday":  days.Add(Schedule.Day.Thursday); break;
                        case "Friday":    days.Add(Schedule.Day.Friday); break;
                        case "Saturday":  days.Add(Schedule.Day.Saturday); break;
                        case "Sunday":    days.Add(Schedule.Day.Sunday); break;
                      }
                    }
                  }
                  schedule.ScheduleThisTime(programme, qual, Schedule.DayType.SheduleSpecificDays, keepCount, days);
                }
              } else {
                // Same day choices as above, but the series is not tied to the programme's start
                // time.
                if (this.radioDay.SelectedValue == "anyDay") {
                  schedule.ScheduleAnyTime(programme, qual, Schedule.DayType.SheduleAnyDay, keepCount);
                } else if (this.radioDay.SelectedValue == "thisDay") {
                  schedule.ScheduleAnyTime(programme, qual, Schedule.DayType.SheduleThisDay, keepCount);
                } else {
                  ArrayList days = new ArrayList();

                  for (int index = 0; index < this.checkedDays.Items.Count; index++) {
                    if (this.checkedDays.Items[index].Selected) {
                      switch (this.checkedDays.Items[index].Text) {
                        case "Monday":    days.Add(Schedule.Day.Monday); break;
                        case "Tuesday":   days.Add(Schedule.Day.Tuesday); break;
                        case "Wednesday": days.Add(Schedule.Day.Wednesday); break;
                        case "Thursday":  days.Add(Schedule.Day.Thursday); break;
                        case "Friday":    days.Add(Schedule.Day.Friday); break;
                        case "Saturday":  days.Add(Schedule.Day.Saturday); break;
                        case "Sunday":    days.Add(Schedule.Day.Sunday); break;
                      }
                    }
                  }
                  schedule.ScheduleAnyTime(programme, qual, Schedule.DayType.SheduleSpecificDays, keepCount, days);
                }
              }
            
              // Records the series as handled, so later ticked episodes with the same key are
              // skipped.
              scheduledSeries.Add(seriesKey, programme);

              Channel channel = schedule.GetChannelByOID(programme.getChannelOID());

              this.Recordings.Items.Add(
                programme.getOID() + "@" + 
                channel.channelName + " " + 
                programme.getTitle() + " " + 
                programme.getStartTime().ToLongDateString() + " " + 
                programme.getStartTime().ToShortTimeString() + " - " + 
                programme.getEndTime().ToShortTimeString());
            }
          }
				}
			}
		}
        #endregion

        #region Private Member Functions
		/// <summary>
		/// Builds the results table from the next 30 days of listings and then reports which
		/// recordings from the current postback did not appear among the known recordings.
		/// </summary>
		private void SearchForEpisode(
			bool checkTitle, 
			bool checkDesc, 
			bool checkSubtitle, 
			bool matchTitle, 
			bool matchDesc, 
			bool matchSubtitle, 
			bool matchUniqueID, 
			string searchFor, 
			int minLength, 
			int maxLength, 
			string[] channels, 
			string selectedGenre) {
			Schedule schedule = Global.Schedule;
			ProgrammeDisplay displayProgramme = new ProgrammeDisplay();
			// Maps programme OIDs to existing scheduled recordings and is used to mark rows
			// already being recorded.
			IDictionary knownRecordings = schedule.LoadKnownRecordings();
			DateTime start = DateTime.Now;
			DateTime end = start.AddDays(30);
			IList list = schedule.GetListingsForTimePeriod(start, end);

			createHeaderRow();

			if (searchFor != null) {
				searchFor = searchFor.ToUpper();
			}

			CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();

			foreach (Channel channel in list) {
				foreach (Programme programme in channel.getProgrammeList()) {
					// If no text criterion is chosen, every programme starts as a match and only
					// the length, genre and channel filters apply.
					bool match = (!checkTitle && !checkDesc && !checkSubtitle && 
						!matchTitle && !matchDesc && !matchSubtitle && !matchUniqueID);

					if (checkTitle) {
						// The "check" flags test whether the text appears anywhere in the field;
						// both sides are upper-cased, so the test ignores case.
						match |= programme.getTitle().ToUpper().IndexOf(searchFor) > -1;
					}
					if (checkDesc) {
						match |= programme.getDescription().ToUpper().IndexOf(searchFor) > -1;
					}
					if (checkSubtitle) {
						match |= programme.getSubTitle().ToUpper().IndexOf(searchFor) > -1;
					}
					if (matchTitle) {
						// The "match" flags require the whole field to equal the text, also
						// ignoring case; all text tests are combined with OR.
						match |= programme.getTitle().ToUpper() == searchFor;
					}
					if (matchDesc) {
						match |= programme.getDescription().ToUpper() == searchFor;
					}
					if (matchSubtitle) {
						match |= programme.getSubTitle().ToUpper() == searchFor;
					}
					if (matchUniqueID) {
						match |= programme.getUniqueProgrammeIdentifier().ToUpper() == searchFor;
					}

					double minutesDuration = (programme.getEndTime() - programme.getStartTime()).TotalMinutes;

					// Bounds are inclusive: with min 30 and max 60, a 60-minute programme matches
					// and a 61-minute one does not.
					match &= (minutesDuration >= minLength && minutesDuration <= maxLength);
					if (match && selectedGenre != null && selectedGenre.Length > 0) {
						// BinarySearch gives a correct answer only if the genre list is sorted in
						// the same case-insensitive order as the comparer.
						int index = programme.getGenreList().BinarySearch(selectedGenre, comparer);

						match &= (index > -1);
					}
					// Channels are compared by their channel number written as a string, such as
					// "7", not by OID.
					if (channels.Length > 0) {
						match &= (System.Array.IndexOf(channels, channel.channelNumber.ToString()) > -1);
					}
	                                                                      
					if (match) {
						ScheduledRecording scheduledRecording = null;

            // A programme that already has a recording is passed with that recording, so its row
            // gets no checkbox.
            if (knownRecordings.Contains(programme.getOID())) {
              scheduledRecording = (ScheduledRecording) knownRecordings[programme.getOID()];
            }
            createOutputTable(programme, channel, scheduledRecording, displayProgramme);
					}
				}
			}
			// Entries exist only when hlRecord_Click ran earlier in this request.
			if (this.Recordings.Items.Count > 0) {
				DropDownList failedList = new DropDownList();

				// Reloaded because the click handler's scheduling changed the set of recordings
				// after the first load.
				knownRecordings = schedule.LoadKnownRecordings();
				for (int index = 0; index < this.Recordings.Items.Count; index++) {
					string details = this.Recordings.Items[index].Value;
					string[] detailParts = details.Split('@');

          // The part before '@' is the OID; if no known recording has that OID, the schedule is
          // counted as failed.
          if (!knownRecordings.Contains(Convert.ToInt32(detailParts[0]))) {
            failedList.Items.Add(new ListItem(detailParts[1], details));
          }
        }

				if (failedList.Items.Count > 0) {
					// Recordings is refilled with only the failed entries, so the dropdown shows
					// failures alone, by their descriptions.
					this.Recordings.Items.Clear();

					ListItem[] itemList = new ListItem[failedList.Items.Count];

					failedList.Items.CopyTo(itemList, 0);
					this.Recordings.Items.AddRange(itemList);

					this.RecordMessage.Text = "Recordings That Failed to Schedule:";
					this.Recordings.Visible = true;
					this.RecordMessage.Visible = true;
				} else {
					// When everything scheduled, the list is emptied and the message is hidden.
					this.Recordings.Items.Clear();
					this.Recordings.Visible = false;
					this.RecordMessage.Visible = false;
				}
			}
			// Releases the display helper once all rows have been built.
			displayProgramme.Dispose();
		}

		/// <summary>
		/// Adds one result row with the cells in the order checkbox, channel, programme details,
		/// air date, matching createHeaderRow.
		/// </summary>
		private void createOutputTable(Programme programme, Channel channel, ScheduledRecording scheduledRecording, ProgrammeDisplay displayProgramme) {
			TableCell programmeCell = new TableCell();

			// This call sets the programme cell's CSS class, which the other cells copy so that
			// the whole row is styled alike.
			displayProgramme.FillProgrammeDisplay(Server, programmeCell, programme, scheduledRecording, true);
			
			TableRow row = new TableRow();
			TableCell checkCell = new TableCell();

			// Already scheduled programmes get an empty cell, so they cannot be ticked again.
			if (scheduledRecording == null) {
				// The name "item<OID>" is the format hlRecord_Click parses when the form is posted
				// back.
				checkCell.Text = "<input name=\"item" + programme.getOID() + "\" type=\"checkbox\" value=\"" + programme.getOID() + "\">";
			}
			checkCell.CssClass = programmeCell.CssClass;
			row.Cells.Add(checkCell);

			TableCell channelName = new TableCell();

			channelName.Text = channel.channelName;
			channelName.CssClass = programmeCell.CssClass;
			row.Cells.Add(channelName);

			row.Cells.Add(programmeCell);

			TableCell airDate = new TableCell();

			airDate.Text = programme.getStartTime().ToLongDateString() + "<br><nobr>" + 
				programme.getStartTime().ToShortTimeString() + " - " + 
				programme.getEndTime().ToShortTimeString() + "</nobr>";
			airDate.CssClass = programmeCell.CssClass;
			row.Cells.Add(airDate);

			this.tableResults.Rows.Add(row);
		}

		/// <summary>
		/// Must run before any result rows are added, so the header is the table's first row.
		/// </summary>
		private void createHeaderRow() {
			TableRow row = new TableRow();
		
			TableCell checkCell = new TableCell();

			checkCell.CssClass = "header";
			// The select-all box calls the client-side SelectAllCheckboxes function, which is
			// defined outside this code.
			checkCell.Text = "<nobr><input type=\"checkbox\" class=\"selectall\" onclick=\"SelectAllCheckboxes(this);\"><b>Select</b></nobr>";
			row.Cells.Add(checkCell);
			
			TableCell channelName = new TableCell();

			channelName.CssClass = "header";
			channelName.Text = "Channel";
			row.Cells.Add(channelName);
			
			TableCell showName = new TableCell();

			showName.CssClass = "header";
			showName.Text = "Show";
			row.Cells.Add(showName);

			TableCell airDate = new TableCell();

			airDate.CssClass = "header";
			airDate.Text = "Air Date";
			row.Cells.Add(airDate);

			this.tableResults.Rows.Add(row);
		}
        #endregion
	}
}
