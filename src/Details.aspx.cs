/*
 * Shows one programme's details and either schedules it for recording or cancels an existing
 * recording. The first request decides the mode from the "rid" parameter and sets the LinkButton's
 * CommandName, which the control carries across the postback. It also fills the status text,
 * quality and description. The description is HTML-encoded programme text with markup extras
 * appended: rating, cleaned genres, ZapTools movie or air-date data and a repeat flag. On
 * postback, lnkRecordCancel_Click reads that CommandName back. It either turns the quality, time
 * and day choices into a Schedule call or cancels the recording, then runs the client-side
 * reloadAndClose script, or shows a failure message if recording failed.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib;

namespace gbweb
{
	public class Details : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label showTitle;
		protected System.Web.UI.WebControls.Label showSubTitle;
		protected System.Web.UI.WebControls.Panel subTitlePanel;
		protected System.Web.UI.WebControls.Panel descriptionPanel;
		protected System.Web.UI.WebControls.Panel recordingOptionsPanel;
		protected System.Web.UI.WebControls.Panel recordingDetailsPanel;
		protected System.Web.UI.WebControls.Label showStartDate;
		protected System.Web.UI.WebControls.Label showTimes;
		protected System.Web.UI.WebControls.Label showChannel;
		protected System.Web.UI.WebControls.Label showDescription;
		protected System.Web.UI.WebControls.Label recordingQuality;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divUniqueID;
		protected System.Web.UI.HtmlControls.HtmlAnchor watchLink;
		protected System.Web.UI.HtmlControls.HtmlGenericControl spanRecordCancel;
		protected System.Web.UI.WebControls.DropDownList quality;
		Settings guideParams;
		protected System.Web.UI.WebControls.LinkButton lnkRecordCancel;
		protected System.Web.UI.WebControls.RadioButtonList radioTime;
		protected System.Web.UI.WebControls.RadioButtonList radioDay;
		protected System.Web.UI.WebControls.CheckBoxList checkedDays;
		protected System.Web.UI.WebControls.TextBox keepRecordings;
		protected System.Web.UI.WebControls.Label RecordMessage;
		protected string programUniqueIdentifier;
 

		private void Page_Load(object sender, System.EventArgs e)
		{
			guideParams = Global.Settings;
			
			if (!Page.IsPostBack)
			{
				Schedule sh = Global.Schedule;
				GBPVR.Public.Programme prog = null;

				// A "rid" value selects recording mode: the options panel is hidden and the
				// button's command becomes "cancel", save for a recording deleted as a similar
				// conflict, which can be recorded again. Without it, the page is in programme mode and
				// the command is "record".
				if (Request.Params["rid"] != null)
				{
					//Recording Details

					recordingOptionsPanel.Visible = false;
					// These defaults stay on screen if no recording matches "rid".
					spanRecordCancel.InnerText = "Recording Not Found!";
					lnkRecordCancel.CommandName = "cancel";
					GBPVR.Public.ScheduledRecording record = sh.GetScheduledRecordingByOID(Convert.ToInt32(Request.Params["rid"]));
					if (record != null)
					{
						// The download link is built now but shown only for the Recording and
						// Recorded statuses below.
						watchLink.HRef = Download.GetDownloadUrl(false,false, Convert.ToInt32(Request.Params["rid"]) );
						watchLink.Visible = false;

						string qual;
						// Any quality value not listed leaves the label empty.
						switch (record.getQualitySetting())
						{
							case (int)GBPVR.Public.ScheduledRecording.Quality.Low:
								qual = "Low";
								break;
							case (int)GBPVR.Public.ScheduledRecording.Quality.Medium:
								qual = "Medium";
								break;
							case (int)GBPVR.Public.ScheduledRecording.Quality.High:
								qual = "High";
								break;
							case (int)GBPVR.Public.ScheduledRecording.Quality.Custom1:
								qual = "Custom 1";
								break;
							case (int)GBPVR.Public.ScheduledRecording.Quality.Custom2:
								qual = "Custom 2";
								break;
							case (int)GBPVR.Public.ScheduledRecording.Quality.LiveTV:
								qual = "LiveTV";
								break;
							default:
								qual = String.Empty;
								break;
						}
						recordingQuality.Text = qual;

						// Recording, Recorded and Failed get the red button class. Only
						// ConflictSimilarDeleted switches the command back to "record" and shows
						// the options again, so it can be scheduled anew.
						switch (record.getRecordingStatus())
						{
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.Scheduled:
								lnkRecordCancel.CssClass = "btn-normal-large";
								spanRecordCancel.InnerText = "Cancel Recording";
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.Recording:
								lnkRecordCancel.CssClass = "btn-normal-large-red";
								spanRecordCancel.InnerText = "Cancel Recording";
								watchLink.Visible = true;
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.Recorded:
								lnkRecordCancel.CssClass = "btn-normal-large-red";
								spanRecordCancel.InnerText = "Delete Recording";
								watchLink.Visible = true;
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.Failed:
								lnkRecordCancel.CssClass = "btn-normal-large-red";
								spanRecordCancel.InnerText = "Delete Recording";
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.Aborted:
								lnkRecordCancel.CssClass = "btn-normal-large";
								spanRecordCancel.InnerText = "Cancel Recording";
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.ConflictDeleted:
								lnkRecordCancel.CssClass = "btn-normal-large";
								spanRecordCancel.InnerText = "Cancel Recording";
								break;
							case (int)GBPVR.Public.ScheduledRecording.RecordingStatus.ConflictSimilarDeleted:
								lnkRecordCancel.CssClass = "btn-normal-large";
								spanRecordCancel.InnerText = "Record This Episode";
								lnkRecordCancel.CommandName = "record";
								recordingOptionsPanel.Visible = true;
								break;
							default:
								lnkRecordCancel.CssClass = "btn-normal-large";
								spanRecordCancel.InnerText = "Unknown Status!";
								break;
						}
					}
					// Recording mode still needs "id" as well as "rid", because the programme
					// details below come from it.
					prog = sh.GetProgrammeByOID(int.Parse(Request.Params["id"]));
				}
				else
				{
					//Show Details
					
					recordingDetailsPanel.Visible = false;
					spanRecordCancel.InnerText = "Record This Episode";
					lnkRecordCancel.CommandName = "record";

					prog = sh.GetProgrammeByOID(int.Parse(Request.Params["id"]));
				}
				showTitle.Text = Server.HtmlEncode(prog.getTitle());
				programUniqueIdentifier = prog.getUniqueProgrammeIdentifier();
				showSubTitle.Text = Server.HtmlEncode(prog.getSubTitle());
				// Encoding comes before the appended tags so they stay markup while programme text
				// cannot inject any.
				string description = Server.HtmlEncode(prog.getDescription());
				bool zapInitialize = ZapTools.Initialize();
				if (zapInitialize) ZapTools.OpenZapDB();
			
				// The extra "<br>" leaves a blank line before the rating; it is skipped when the
				// description is empty.
				if (ZapTools.checkZapEPG())
				{
					if (description.Length > 0) description += "<br>";
					string rated = prog.getRating();
					if (rated != null && rated != "") description += "<br>  Rated: " + Server.HtmlEncode(prog.getRating());
				}
				// Each removal restarts the search, so every match is removed. The search ignores
				// case, so "Unknown" and "UNKNOWN" both go, along with empty entries. For example,
				// ["Drama", "UNKNOWN", "", "Comedy"] becomes "Genres: Drama, Comedy", while a
				// single genre gives "Genre:" without the "s".
				ArrayList genres = prog.getGenreList();
				int unknownIndex = IndexOfGenre(genres, "unknown");
				while (unknownIndex > -1)
				{
					genres.RemoveAt(unknownIndex);
					unknownIndex = IndexOfGenre(genres, "unknown");
				}
				int noneIndex = IndexOfGenre(genres, String.Empty);
				while (noneIndex > -1)
				{
					genres.RemoveAt(noneIndex);
					noneIndex = IndexOfGenre(genres, String.Empty);
				}
				if (genres.Count > 0)
				{
					// ToArray(typeof(string)) needs every remaining entry to be a string, or it
					// throws InvalidCastException.
					description += "<br/>Genre" + (genres.Count > 1 ? "s" : String.Empty) + ": " + Server.HtmlEncode(String.Join(", ", (string[])genres.ToArray(typeof(string))));
				}
				if (zapInitialize)
				{
					// Element 0 is the release year, 1 the original air date and 2 the star
					// rating, with "0" or "none" meaning there is no value; a non-empty result
					// must hold at least three entries. Identifiers starting with "MV" are treated
					// as movies and get year and star rating, and others get the air date.
					string[] zapData = ZapTools.GetProgramInfo( programUniqueIdentifier );
					if (zapData.Length > 0)
					{
						if (programUniqueIdentifier.StartsWith("MV"))
						{
							if (zapData[0] != "0") description += "<br> Movie Release Year: " + Server.HtmlEncode(zapData[0]);
							if (zapData[2] != "none") description += "<br> Star Rating: " + Server.HtmlEncode(zapData[2]);
						}
						else
						{
							if (zapData[1] != "none") description += "<br> Original Air Date: " + Server.HtmlEncode(zapData[1]);
						}
					}
					if (ZapTools.IsRepeat(programUniqueIdentifier)) description += "<br><B>  (Repeat)</B>";
					// The database was opened only when Initialize succeeded, so it is only closed
					// in that case.
					ZapTools.CloseZapDB();
				}
				showDescription.Text = description;
				subTitlePanel.Visible = showSubTitle.Text.Length > 0;
				// Any appended extra, such as a rating line, makes the description non-empty and
				// keeps this panel visible even without programme text.
				descriptionPanel.Visible = showDescription.Text.Length > 0;
				divUniqueID.Visible = programUniqueIdentifier.Length > 0;
				showStartDate.Text = prog.getStartTime().ToLongDateString();
				showTimes.Text = prog.getStartTime().ToShortTimeString() + " - " + prog.getEndTime().ToShortTimeString();
				GBPVR.Public.Channel chan = sh.GetChannelByOID(prog.getChannelOID());
				string chanName = chan.getName();
				// The number is stripped only when the name continues past it with a non-digit.
				// For example, number 5 and name "5 News" give " News", but "52 Foo" is left whole
				// because the character after "5" is a digit.
				if (chanName.StartsWith(chan.getChannelNumber().ToString()) && chanName.Length > chan.getChannelNumber().ToString().Length
					&& !Char.IsDigit(chanName, chan.getChannelNumber().ToString().Length))
					chanName = chanName.Substring(chan.getChannelNumber().ToString().Length);
				showChannel.Text = "<span class=\"channelnumber\"><b>" + chan.getChannelNumber() + "</b></span> (<span class=\"channelname\"><nobr>" + Server.HtmlEncode(chanName) + "</nobr></span>)";
				// The quality drop-down starts at the value stored in the site settings.
				quality.SelectedValue = guideParams.recordingQuality;
			}
		}

		/// <summary>
		/// Returns the index of the first entry that compares equal to genre under a
		/// case-insensitive comparer, or -1 when none does.
		/// </summary>
		private static int IndexOfGenre(ArrayList genres, string genre)
		{
			CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();
			for (int i = 0; i < genres.Count; i++)
				if (comparer.Compare(genres[i], genre) == 0) return i;
			return -1;
		}

		private void lnkRecordCancel_Click(object sender, System.EventArgs e)
		{
			Schedule sh = Global.Schedule;
			// The programme is read again from "id" because the page fields set on the first
			// request are not kept across the postback.
			GBPVR.Public.Programme prog = sh.GetProgrammeByOID(int.Parse(Request.Params["id"]));
			bool success = true;
			if (lnkRecordCancel.CommandName == "record")
			{
				// A quality string that matches none of the cases falls back to High. The
				// "quality" parameter must be present, since ToLower is called on it directly.
				Schedule.Quality qual = Schedule.Quality.High;
				switch (Request.Params["quality"].ToLower())
				{
					case "high":
						qual = Schedule.Quality.High;
						break;
					case "medium":
						qual = Schedule.Quality.Medium;
						break;
					case "low":
						qual = Schedule.Quality.Low;
						break;
					case "custom1":
						qual = Schedule.Quality.Custom1;
						break;
					case "custom2":
						qual = Schedule.Quality.Custom2;
						break;
				}
				// "once" books only this showing. Success also requires the programme's OID to
				// appear among the known recordings afterwards, so an accepted but unbooked
				// request counts as a failure.
				if (radioTime.SelectedValue == "once")
				{
					success = sh.ScheduleOnce(prog,qual);
					if(success)
					{
						IDictionary Recordings = sh.LoadKnownRecordings();
						if(!Recordings.Contains(prog.getOID()))
							success = false;
					}
				}
				else
				{
					// Text that Convert.ToInt32 cannot parse, such as "abc" or an empty box, makes
					// the keep count 0.
					int max = 0;
					try
					{
						if (keepRecordings.Text != null)
							max = Convert.ToInt32(keepRecordings.Text);
						else
							max = 0;
					}
					catch
					{
						max=0;
					}
					// "thisTime" passes a DayType to ScheduleThisTime; any other radioTime value
					// falls through to ScheduleAnyTime with the same day choices.
					if (radioTime.SelectedValue == "thisTime")
					{
						if (radioDay.SelectedValue == "anyDay")
							success = sh.ScheduleThisTime(prog, qual, Schedule.DayType.SheduleAnyDay, max);
						else if (radioDay.SelectedValue == "thisDay")
						{
							success = sh.ScheduleThisTime(prog, qual, Schedule.DayType.SheduleThisDay, max);
							if(success)
							{
								IDictionary Recordings = sh.LoadKnownRecordings();
								if(!Recordings.Contains(prog.getOID()))
									success = false;
							}
						}
						else
						{
							// Days are taken from the checked items' display text; text matching
							// no weekday name is skipped, so no boxes checked gives an empty list.
							ArrayList days = new ArrayList();
							
							for (int i = 0; i < checkedDays.Items.Count; i++)
								if (checkedDays.Items[i].Selected)
									switch (checkedDays.Items[i].Text)
									{
										case "Monday": days.Add(Schedule.Day.Monday); break;
										case "Tuesday": days.Add(Schedule.Day.Tuesday); break;
										case "Wednesday": days.Add(Schedule.Day.Wednesday); break;
										case "Thursday": days.Add(Schedule.Day.Thursday); break;
										case "Friday": days.Add(Schedule.Day.Friday); break;
										case "Saturday": days.Add(Schedule.Day.Saturday); break;
										case "Sunday": days.Add(Schedule.Day.Sunday); break;
									}
							success = sh.ScheduleThisTime(prog, qual, Schedule.DayType.SheduleSpecificDays, max, days);
							if(success)
							{
								IDictionary Recordings = sh.LoadKnownRecordings();
								if(!Recordings.Contains(prog.getOID()))
									success = false;
							}
						}
					}
					else
					{
						if (radioDay.SelectedValue == "anyDay")
						{
							success = sh.ScheduleAnyTime(prog, qual, Schedule.DayType.SheduleAnyDay, max);
							if(success)
							{
								IDictionary Recordings = sh.LoadKnownRecordings();
								if(!Recordings.Contains(prog.getOID()))
									success = false;
							}
						}
						else if (radioDay.SelectedValue == "thisDay")
						{
							success = sh.ScheduleAnyTime(prog, qual, Schedule.DayType.SheduleThisDay, max);
							if(success)
							{
								IDictionary Recordings = sh.LoadKnownRecordings();
								if(!Recordings.Contains(prog.getOID()))
									success = false;
							}
						}
						else
						{
							ArrayList days = new ArrayList();
							
							for (int i = 0; i < checkedDays.Items.Count; i++)
								if (checkedDays.Items[i].Selected)
									switch (checkedDays.Items[i].Text)
									{
										case "Monday": days.Add(Schedule.Day.Monday); break;
										case "Tuesday": days.Add(Schedule.Day.Tuesday); break;
										case "Wednesday": days.Add(Schedule.Day.Wednesday); break;
										case "Thursday": days.Add(Schedule.Day.Thursday); break;
										case "Friday": days.Add(Schedule.Day.Friday); break;
										case "Saturday": days.Add(Schedule.Day.Saturday); break;
										case "Sunday": days.Add(Schedule.Day.Sunday); break;
									}
							success = sh.ScheduleAnyTime(prog, qual, Schedule.DayType.SheduleSpecificDays, max, days);
							if(success)
							{
								IDictionary Recordings = sh.LoadKnownRecordings();
								if(!Recordings.Contains(prog.getOID()))
									success = false;
							}
						}
					}
				}

				// On success the startup script reloads the opener and closes this window;
				// otherwise the page stays open with the message shown.
				if (success)
				{
					this.Page.RegisterStartupScript("startupScript", "<script language=JavaScript>reloadAndClose();</script>");
				}
				else
				{
					RecordMessage.Text = "Recording Failed!";
					RecordMessage.Visible = true;
				}
			}
			else if (lnkRecordCancel.CommandName == "cancel")
			{
				//attempt to find the scheduled recording object from the given record id and delete it
				GBPVR.Public.ScheduledRecording rec = sh.GetScheduledRecordingByOID(Convert.ToInt32(Request.Params["rid"]));
				// A missing recording is ignored, and the reload-and-close script still runs.
				if (rec != null) sh.CancelScheduledRecording(rec);
				this.Page.RegisterStartupScript("startupScript", "<script language=JavaScript>reloadAndClose();</script>");
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs first so both the Click and Load handlers are attached
			// before the base class raises its init events.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.lnkRecordCancel.Click += new System.EventHandler(this.lnkRecordCancel_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
