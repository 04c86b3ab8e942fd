/*
 * Builds a table of scheduled recordings, filtered by status and sorted by a user-chosen key
 * order, with links to play, download or cancel each one. Page_Load reads two cookies, applies any
 * ticked checkbox or clicked column header, and writes both cookies back. It then acts on a cancel
 * request only if the request carries the session's cancel key. It looks up each recording's
 * channel once into channelCache, which both row rendering and the nested RecordingComparer read,
 * so the cache must be filled before sorting. Each row's other cells copy the CSS class that the
 * programme display helper sets on the show cell.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using GBPVR.Public;

namespace gbweb
{
	/// <summary>
	/// Page whose filter and sort choices persist in cookies for a year, while its cancel key lives
	/// in session state.
	/// </summary>
	public class Manage : Page
	{
		/// <summary>
		/// Maps a channel OID to the Channel the schedule returned for it, which may be null; each
		/// distinct OID is looked up once per request.
		/// </summary>
		Hashtable channelCache = new Hashtable();

		protected CheckBoxList recordingTypes;
		protected Table schedView;

		/// <summary>
		/// Keeps one checkbox and one bit of recordingTypeFilter in step. When the item is not yet
		/// in the list, it is created and its tick copied from the filter. When it already exists,
		/// as after a postback, the tick wins and sets or clears the bit in the filter instead.
		/// </summary>
		void checkRecordingType(ref int recordingTypeFilter, string text, int value) {
			ListItem item = recordingTypes.Items.FindByValue(value.ToString());
			// Status number value owns bit value of the filter, so value 3 gives mask 8.
			int itemValue = (int)Math.Pow(2, value);
			if (item == null) {
				item = new ListItem(text, value.ToString());
				recordingTypes.Items.Add(item);
				item.Selected = (recordingTypeFilter & itemValue) != 0;
			} else {
				// Clearing subtracts the bit from 0xFFFF, so the result keeps only the low 16 bits
				// of the filter.
				if (item.Selected)
					recordingTypeFilter = (recordingTypeFilter | itemValue);
				else
					recordingTypeFilter = (recordingTypeFilter & (0xFFFF - itemValue));
			}
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			// read the recording type settings
			HttpCookie typeCookie = Request.Cookies["recordingTypeFilter"];
			// With no cookie, every bit of 0xFFFF is set except the deleted status's bit, so
			// everything but deleted recordings shows by default.
			int recordingTypeFilter = (typeCookie == null ? 0xFFFF - (1 << RecordingStatus.RECORDINGSTATUS_DELETED) : Convert.ToInt32(typeCookie.Value));
			// The calls run in this order, which is the order the checkboxes appear; each may
			// rewrite recordingTypeFilter before the cookie is saved below.
			checkRecordingType( ref recordingTypeFilter, "Pending",		RecordingStatus.RECORDINGSTATUS_PENDING);
			checkRecordingType( ref recordingTypeFilter, "In Progress", RecordingStatus.RECORDINGSTATUS_INPROGRESS);
			checkRecordingType( ref recordingTypeFilter, "Available",	RecordingStatus.RECORDINGSTATUS_AVAILABLE);
			checkRecordingType( ref recordingTypeFilter, "Failed",		RecordingStatus.RECORDINGSTATUS_FAILED);
			checkRecordingType( ref recordingTypeFilter, "Conflict",	RecordingStatus.RECORDINGSTATUS_CONFLICT);
			checkRecordingType( ref recordingTypeFilter, "Reoccurring", RecordingStatus.RECORDINGSTATUS_REOCCURRING);
			checkRecordingType( ref recordingTypeFilter, "Deleted",		RecordingStatus.RECORDINGSTATUS_DELETED);
			// save the recording type settings
			typeCookie = new HttpCookie("recordingTypeFilter", recordingTypeFilter.ToString());
			// Reissuing the cookie on every request moves its expiry a year ahead on each visit.
			typeCookie.Expires = DateTime.Now.AddYears(1);
			Response.Cookies.Add(typeCookie);

			// read the current sort order setting
			HttpCookie sortCookie = Request.Cookies["sortOrder"];
			// The stored order is a comma-joined list of keys, each optionally suffixed " desc";
			// trimming the commas avoids an empty first or last key.
			string sortOrder = sortCookie == null ? "datetime,channel,title,status" : sortCookie.Value.Trim(',');
			// Example: from the default order, sort=channel gives channel,datetime,title,status,
			// while sort=datetime gives datetime desc,channel,title,status because datetime was
			// already first.
			ArrayList sortKeys = new ArrayList(sortOrder.Split(','));

			// Param direct from html
			String newSortKey = Request["sort"];

			// if there is a sort key, the value is new
			if (newSortKey != null) {
				// if this sort key is already in the list
				if (sortKeys.Contains(newSortKey)) {
					// if the sort key is already the first key
					if (sortKeys[0].ToString() == newSortKey) {
						// delete the key from it's current position
						sortKeys.Remove(newSortKey);
						// insert the reverse sort key into the first position
						sortKeys.Insert(0, newSortKey + " desc");

					// the new sort key was already in there somewhere
					}
					else {
						// delete the key from it's current position
						sortKeys.Remove(newSortKey);
						// insert this key into the first position
						sortKeys.Insert(0, newSortKey);
					}
				} else {
					// The key is absent in ascending form but may be present as descending. With
					// datetime desc first, clicking datetime again removes it here and puts plain
					// datetime first, so repeated clicks on one header toggle the direction.
					sortKeys.Remove(newSortKey + " desc");		// may be in there as descending
					sortKeys.Insert(0, newSortKey);
				}
			}

			// save the new sort order
			sortOrder = String.Join(",", (String[])sortKeys.ToArray(typeof(string)));
			// The next request reads this back, so the latest click stays the primary key and
			// earlier keys become tie-breakers.
			sortCookie = new HttpCookie("sortOrder", sortOrder);
			sortCookie.Expires = DateTime.Now.AddYears(1);
			Response.Cookies.Add(sortCookie);

			// get schedule information
			Schedule schedule = Global.Schedule;

			// Fills the show cell of every row in the loop below and is disposed once all rows are
			// built.
			gbweb.classes.ProgrammeDisplay pd = new gbweb.classes.ProgrammeDisplay();

			// load the known recordings
			IDictionary knownRecordings = schedule.LoadKnownRecordings();

			// the cancel links carry this session's key, so that another site can't have the browser follow one
			String cancelKey = (String)Session["cancelKey"];
			// One key per session: every cancel link rendered in this session carries it, and a
			// cancel param is acted on only when the key param matches it.
			if (cancelKey == null)
				Session["cancelKey"] = cancelKey = Guid.NewGuid().ToString("N");

			// if there is a cancel param (the delete button was pressed)
			String cancelOID = Request.Params["cancel"];
			// The cancel happens before the schedule is loaded for display; an OID that finds no
			// recording is ignored.
			if (cancelOID != null && cancelOID.Length > 0 && Request.Params["key"] == cancelKey) {
				// find the recording
				ScheduledRecording recording = schedule.GetScheduledRecordingByOID(Convert.ToInt32(cancelOID));
				// cancel it
				if (null != recording) {
					schedule.CancelScheduledRecording(recording);
				}
			}

			// create the display
			IList recordings = schedule.LoadRecordingSchedule();
			
			// fill the channel cache
			foreach(ScheduledRecording recording in recordings) {
				// The cache must be filled before sorting, because the comparer's channel key
				// reads it; a null lookup result is cached too, so it is not retried.
				int oid = recording.getChannelOID();
				if (!this.channelCache.Contains(oid)) {
					Channel channel = schedule.GetChannelByOID(oid);
					this.channelCache.Add(oid, channel);
				}
			}

			// create the column header
			TableRow headerRow = new TableRow();
			TableCell headerStatus = new TableCell();
			// Each header link sends its key back as sort; only the current primary key gets an
			// (asc) or (desc) marker.
			headerStatus.Text = "<a href=\"?sort=status\"><b>Status</b></a>" + getSortDescription(sortKeys[0], "status");
			headerStatus.CssClass = "header";
			headerStatus.Width = 150;
			headerStatus.Wrap = false;
			headerRow.Cells.Add(headerStatus);
			TableCell headerDate = new TableCell();
			headerDate.Text = "<a href=\"?sort=datetime\">Air Date</a>" + getSortDescription(sortKeys[0], "datetime");
			headerDate.CssClass = "header";
			headerDate.Wrap = false;
			headerRow.Cells.Add(headerDate);
			TableCell headerChannel = new TableCell();
			headerChannel.Text = "<a href=\"?sort=channel\">Channel</a>" + getSortDescription(sortKeys[0], "channel");
			headerChannel.CssClass = "header";
			headerChannel.Wrap = false;
			headerRow.Cells.Add(headerChannel);
			TableCell headerShow = new TableCell();
			headerShow.Text = "<a href=\"?sort=title\">Show</a>" + getSortDescription(sortKeys[0], "title");
			headerShow.CssClass = "header";
			headerShow.Wrap = false;
			headerRow.Cells.Add(headerShow);
			this.schedView.Rows.Add(headerRow);

			// sort the recordings
			if (recordings is ArrayList) {
				((ArrayList)recordings).Sort(new RecordingComparer(sortKeys, this.channelCache));
			}

			foreach(ScheduledRecording recording in recordings) {

                // Uses the same bit mapping as checkRecordingType: a recording shows only if the
                // bit for its status is set in the filter.
                int typeValue = (int)Math.Pow(2, recording.getRecordingStatus());
                if ((recordingTypeFilter & typeValue) == 0)
                    continue;

                TableRow thisRow = new TableRow();
				thisRow.CssClass="tbg";

				TableCell status = new TableCell();
				status.VerticalAlign = VerticalAlign.Top;
				TableCell datetime = new TableCell();
				datetime.VerticalAlign = VerticalAlign.Top;
				datetime.Wrap = false;
				TableCell channel = new TableCell();
				channel.VerticalAlign = VerticalAlign.Top;
				TableCell show = new TableCell();
				show.VerticalAlign = VerticalAlign.Top;

				// Maps the transcode setting to a label; any other setting shows an empty label.
				string quality;
				switch(recording.getQualitySetting()) {
					case TranscodeSetting.TRANSCODESETTING_LOWBITRATE:
						quality = "Low";
						break;
					case TranscodeSetting.TRANSCODESETTING_MEDIUMBITRATE:
						quality = "Medium";
						break;
					case TranscodeSetting.TRANSCODESETTING_HIGHBITRATE:
						quality = "High";
						break;
					case TranscodeSetting.TRANSCODESETTING_CUSTOM1:
						quality = "Custom 1";
						break;
					case TranscodeSetting.TRANSCODESETTING_CUSTOM2:
						quality = "Custom 2";
						break;
					case TranscodeSetting.TRANSCODESETTING_LIVETV:
						quality = "LiveTV";
						break;
					default:
						quality = String.Empty;
						break;
				}

				Programme programme = recording.getProgramme();
				// Pending and reoccurring rows get a cancel link and failed and conflict rows a
				// delete link, all pointing back to this page with the OID and the session cancel
				// key. In-progress and available rows get play and download links, and deleted
				// rows get no actions.
				switch (recording.getRecordingStatus()) {
					case RecordingStatus.RECORDINGSTATUS_PENDING:
						status.CssClass = "pending";
						status.Text =
							"Pending<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"Manage.aspx?cancel=" +
							recording.getOID() + "&amp;key=" + cancelKey +
							"\" class=\"btn-normal-small-red\"><span>Cancel Recording</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_INPROGRESS:
						status.CssClass = "inprogress";
						status.Text =
							"In Progress<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"" + Download.GetDownloadUrl(false, false, recording.getOID()) + "\" class=\"btn-normal-small\"><span>Play Program</span></a>" +
							"<a href=\"" + Download.GetDownloadUrl(true, true, recording.getOID()) + "\" class=\"btn-normal-small\"><span>Download</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_AVAILABLE:
						status.CssClass = "available";
						status.Text =
							"Available<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"" + Download.GetDownloadUrl(false, false, recording.getOID()) + "\" class=\"btn-normal-small\"><span>Play Program</span></a>" +
							"<a href=\"" + Download.GetDownloadUrl(true, true, recording.getOID()) + "\" class=\"btn-normal-small\"><span>Download</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_FAILED:
						status.CssClass = "failed";
						status.Text =
							"Failed<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"Manage.aspx?cancel=" +
							recording.getOID() + "&amp;key=" + cancelKey +
							"\" class=\"btn-normal-small\"><span>Delete</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_CONFLICT:
						status.CssClass = "conflict";
						status.Text =
							"Conflict<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"Manage.aspx?cancel=" +
							recording.getOID() + "&amp;key=" + cancelKey +
							"\" class=\"btn-normal-small\"><span>Delete</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_REOCCURRING:
						status.CssClass = "reoccurring";
						status.Text =
							"Reoccurring<br/><img src=\"public/t.gif\" width=\"1\" height=\"4\"/><br/>Quality: <i>" +
							quality +
							"</i><br><a href=\"Manage.aspx?cancel=" +
							recording.getOID() + "&amp;key=" + cancelKey +
							"\" class=\"btn-normal-small-red\"><span>Cancel Recording</span></a>";
						break;
					case RecordingStatus.RECORDINGSTATUS_DELETED:
						status.CssClass = "deleted";
						status.Text =
							"Deleted<br/>";
						break;
					default:
						// An unlisted status gets this text and no status class of its own, though
						// the show class is still prefixed below.
						status.Text = "NONE!!";
						break;
				}

				// Both strings start null; a recording type outside these cases leaves both null,
				// and the cell shows only the line break.
				string dateStr = null,
					       timeStr = null;
				switch (recording.getRecordingType()) {
					case RecordingType.RECORDINGTYPE_SINGLESHOT:
						dateStr = recording.getStartTime().ToLongDateString();
						timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
					case RecordingType.RECORDINGTYPE_DAILY:
						dateStr = "Daily";
						timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
					case RecordingType.RECORDINGTYPE_WEEKDAYS:
						dateStr = "Week Days";
						timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
					case RecordingType.RECORDINGTYPE_WEEKEND:
						dateStr = "Weekend Days";
						timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
					case RecordingType.RECORDINGTYPE_WEEKLY:
						dateStr = "Weekly: " + recording.getStartTime().DayOfWeek;
						timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
					case RecordingType.RECORDINGTYPE_SEASON:
						dateStr = "Season";
						// For season recordings the time range is left out when the start year is
						// 2001, so the cell shows only the Season label.
						if (recording.getStartTime().Year != 2001)
							timeStr = recording.getStartTime().ToShortTimeString() + " - " + recording.getEndTime().ToShortTimeString();
						break;
				}
				datetime.Text = "" + dateStr + "<br>" + timeStr;

				// Reads the cache filled earlier; a null entry leaves the channel cell empty.
				Channel channelInfo = (Channel)this.channelCache[recording.getChannelOID()];

				if (channelInfo != null) {
					String channelName = channelInfo.getName();
					// Drops the channel number from the start of the name when a non-digit follows
					// it: number 5 turns "5ABC" into "ABC", but "55ABC" and a bare "5" stay as
					// they are.
					if (channelName.StartsWith(channelInfo.getChannelNumber().ToString()) && channelName.Length > channelInfo.getChannelNumber().ToString().Length
						&& !Char.IsDigit(channelName, channelInfo.getChannelNumber().ToString().Length))
						channelName = channelName.Substring(channelInfo.getChannelNumber().ToString().Length);
					channel.Text = "<span class=\"channelnumber\"><b>" + channelInfo.getChannelNumber() + "</b></span><br><span class=\"channelname\"><nobr>" + channelName + "</nobr></span>";
				}

				// Must run before the class assignments below, which copy the class it sets on the
				// show cell onto the other cells.
				pd.FillProgrammeDisplay(Server, show, programme, recording, false);

				// The status cell keeps its own status class after the show class, so both apply.
				status.CssClass = show.CssClass + " " + status.CssClass;
				datetime.CssClass = show.CssClass;
				channel.CssClass = show.CssClass;

				thisRow.Cells.Add(status);
				thisRow.Cells.Add(datetime);
				thisRow.Cells.Add(channel);
				thisRow.Cells.Add(show);

				schedView.Rows.Add(thisRow);
			}
			// cleanup
			pd.Dispose();
		}

		/// <summary>
		/// Looks only at the first sort key: given "title desc" and thisSort "title", it returns "
		/// (desc)"; any other header gets an empty string.
		/// </summary>
		private string getSortDescription(object selectedSort, string thisSort) {
			if (selectedSort.ToString() == thisSort)
				return " (asc)";
			else if (selectedSort.ToString() == thisSort + " desc")
				return " (desc)";
			return string.Empty;
		}

		/// <summary>
		/// Orders recordings by the page's key list, using later keys only to break ties on earlier
		/// ones.
		/// </summary>
		class RecordingComparer : IComparer {
			private IList sortKeys;
			private Hashtable channelCache;

			/// <summary>
			/// Holds the page's own key list and channel cache rather than copies, so both must be
			/// complete before Sort is called.
			/// </summary>
			public RecordingComparer(IList SortKeys, Hashtable ChannelCache) {
				this.sortKeys = SortKeys;
				this.channelCache = ChannelCache;
			}

			/// <summary>
			/// For any one key, both recordings yield the same type, which CompareTo needs: strings
			/// for status and title, long tick counts for datetime and an int channel number for
			/// channel.
			/// </summary>
			private IComparable getRecordingValue(Object obj, string key) {
				ScheduledRecording rec = (ScheduledRecording)obj;

				switch (key) {
					// Status sorts by label text, so ascending runs Available, Conflict, Deleted,
					// Failed, In Progress, NONE!!, Pending, Reoccurring.
					case "status":
						switch (rec.getRecordingStatus()) {
							case RecordingStatus.RECORDINGSTATUS_PENDING:
								return "Pending";
							case RecordingStatus.RECORDINGSTATUS_INPROGRESS:
								return "In Progress";
							case RecordingStatus.RECORDINGSTATUS_AVAILABLE:
								return "Available";
							case RecordingStatus.RECORDINGSTATUS_FAILED:
								return "Failed";
							case RecordingStatus.RECORDINGSTATUS_CONFLICT:
								return "Conflict";
							case RecordingStatus.RECORDINGSTATUS_REOCCURRING:
								return "Reoccurring";
							case RecordingStatus.RECORDINGSTATUS_DELETED:
								return "Deleted";
							default:
								return "NONE!!";
						}
					// Single-shot recordings compare by full start ticks and repeating ones by
					// time of day only, so repeating recordings order by clock time among
					// themselves.
					case "datetime":
						switch (rec.getRecordingType()) {
							case RecordingType.RECORDINGTYPE_SINGLESHOT:
								return rec.getStartTime().Ticks;
							default:
								return rec.getStartTime().TimeOfDay.Ticks;
						}
					// A channel with no cached entry sorts as number 0.
					case "channel":
						Channel channelInfo = (Channel)this.channelCache[rec.getChannelOID()];
						if (channelInfo != null)
							return channelInfo.getChannelNumber();
						return 0;
					// Single-shot recordings compare by programme title plus subtitle, or by a
					// fixed label when there is no programme; other types compare by file name.
					case "title":
						Programme programme = rec.getProgramme();
						switch(rec.getRecordingType()) {
							case RecordingType.RECORDINGTYPE_SINGLESHOT:
								if (programme == null)
									return "Manual Recording";
								if (programme.getSubTitle().Length > 0)
									return programme.getTitle() + ": " + programme.getSubTitle();
								return programme.getTitle();
							default:
								return rec.getFileName();
						}
				}
				// An unknown key yields the same empty string for both sides, so every recording
				// ties on it.
				return string.Empty;
			}

			/// <summary>
			/// Walks the keys in order and returns the first non-zero comparison, negated for keys
			/// ending in " desc". If every key ties it returns 0, and ArrayList.Sort may then put
			/// the two in either order.
			/// </summary>
			public int Compare(object x, object y) {
				for (int i = 0; i < sortKeys.Count; i++) {
					string key = sortKeys[i].ToString();
					int direction = 1;
					// The suffix is five characters long, so "title desc" becomes "title".
					if (key.EndsWith(" desc")) {
						key = key.Substring(0, key.Length - 5);
						direction = -1;
					}
					int result = getRecordingValue(x, key).CompareTo(getRecordingValue(y, key));
					if (result != 0)
						return result * direction;
				}
				return 0;
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Wires Page_Load to the Load event before the base class runs its own initialisation.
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
