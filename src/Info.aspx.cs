/*
 * Builds a status page for the recorder: a usage bar and summary for each of the recordings and
 * live-TV disks, counts of scheduled recordings by status, per-tuner status lines, how far guide
 * data reaches, and current transcode progress. Page_Load drives everything. Disk figures come
 * from WMI queries plus a recursive walk of the configured folder. Tuner lines come from a remote
 * recording service that is cached statically for all requests. Guide and transcode text come from
 * the database through one shared open connection.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;
using System.Xml;
using GBPVR.Public;
using GBPVR.Backend.Common;

namespace gbweb
{
	public class Info : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label lblRecordingStats;
		protected System.Web.UI.WebControls.HyperLink hlLogFile;
		protected System.Web.UI.WebControls.Repeater rptRecordingSource;
		protected System.Web.UI.WebControls.Label lblScheduleStatus;
		protected System.Web.UI.HtmlControls.HtmlImage imgRecordingFree;
		protected System.Web.UI.HtmlControls.HtmlImage imgBufferFree;
		protected System.Web.UI.HtmlControls.HtmlImage imgRecordingUsedSystem;
		protected System.Web.UI.HtmlControls.HtmlImage imgRecordingUsedGBPVR;
		protected System.Web.UI.HtmlControls.HtmlImage imgBufferUsedSystem;
		protected System.Web.UI.HtmlControls.HtmlImage imgBufferUsedGBPVR;
		protected System.Web.UI.WebControls.Label lblEPGRemaining;
		protected System.Web.UI.WebControls.Label lblBufferStats;
		protected System.Web.UI.WebControls.Label lblCurrentTranscode;

		public static Regex liveTVRegex = new Regex(@":Live TV \((.*\.mpg)\)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Static, so one proxy is shared by every request and page once GetRecordingService has
		/// created it.
		/// </summary>
		static private IRecordingService cachedRecordingService = null;

		/// <summary>
		/// Each section fails on its own. Disk errors are shown in the label; tuner, guide and
		/// transcode errors are logged and written into an HTML comment, so the rest of the page
		/// still renders.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// The setting name selects which configured folder is measured; the controls passed in
			// receive the text and bar widths.
			GetDiskInformation("RecordingsDirectory", lblRecordingStats, imgRecordingUsedSystem, imgRecordingUsedGBPVR, imgRecordingFree);
			GetDiskInformation("LiveTVDirectory",  lblBufferStats, imgBufferUsedSystem, imgBufferUsedGBPVR, imgBufferFree);

			hlLogFile.Text = AppDomain.CurrentDomain.FriendlyName + ".log";
			hlLogFile.NavigateUrl = Download.GetDownloadUrl(
				false,
				true,
				Download.InternalFiles.Log);

			// Statuses are counted from one loaded list, so the seven counts come from the same
			// snapshot.
			Schedule mySchedule = Global.Schedule;
			IList myScheduledRecordings = mySchedule.LoadRecordingSchedule();

			lblScheduleStatus.Text 
				= GetScheduleStatus(myScheduledRecordings, "Pending", RecordingStatus.RECORDINGSTATUS_PENDING) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "In Progress", RecordingStatus.RECORDINGSTATUS_INPROGRESS) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "Available", RecordingStatus.RECORDINGSTATUS_AVAILABLE) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "Failed", RecordingStatus.RECORDINGSTATUS_FAILED) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "Conflict", RecordingStatus.RECORDINGSTATUS_CONFLICT) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "Reoccurring", RecordingStatus.RECORDINGSTATUS_REOCCURRING) + ", "
				+ GetScheduleStatus(myScheduledRecordings, "Deleted", RecordingStatus.RECORDINGSTATUS_DELETED);
			try
			{
				GetRecordingStatuses();
			}
			catch ( Exception ex )
			{
				Logger.Error(ex.ToString());
				Response.Write("<!--\n" + ex.ToString() + "\n-->");
			}

			// Both database lookups share this connection. It is closed and disposed even if
			// either lookup throws, because each lookup has its own catch.
			using ( OleDbConnection myGBPVRDbConnection = Global.GetOpenGBPVRDbConnection() )
			{
				try
				{
					lblEPGRemaining.Text = GetEPGRemaining(myGBPVRDbConnection);
				}
				catch ( Exception ex )
				{
					Logger.Error(ex.ToString());
					Response.Write("<!--\n" + ex.ToString() + "\n-->");
				}

				try
				{
					lblCurrentTranscode.Text = GetCurrentTranscode(myGBPVRDbConnection);
				}
				catch ( Exception ex )
				{
					Logger.Error(ex.ToString());
					Response.Write("<!--\n" + ex.ToString() + "\n-->");
				}

				myGBPVRDbConnection.Close();
			}		
		}
		
		/// <summary>
		/// Sets lblStatus text and three bar widths out of 300 px for the disk that holds the
		/// configured folder. Remote folders are resolved to a drive on the server that shares
		/// them. If either WMI lookup fails, it hides the bars and returns early.
		/// </summary>
		private void GetDiskInformation(string nodeName, Label lblStatus, HtmlImage imgUsedSystem, HtmlImage imgUsedGBPVR, HtmlImage imgFree)
		{
			string mypathname = Global.Config.SelectSingleNode("/settings/" + nodeName).InnerText;

			string mountpath;
			string rootpath;

			// UNC path: the disk must be queried on the share's host, so the host and the share's
			// local path are looked up first.
			if ( mypathname.StartsWith(@"\\") )
			{
                // For \\server\share\dir this keeps "\\server", the text before the first
                // backslash after the leading pair.
                mountpath = mypathname.Substring(0, mypathname.IndexOf(@"\", 2));
				rootpath = Directory.GetDirectoryRoot(mypathname);
				// The root is "\\server\share", so skipping the host and one separator leaves
				// "share" for the Win32_Share lookup.
				string sharename = rootpath.Substring(mountpath.Length + 1);
				ManagementObject mo = new ManagementObject(mountpath + @"\root\cimv2", @"Win32_Share.Name=""" + sharename + @"""", null);
				try
				{
					mo.Get();
				}
				catch ( Exception ex )
				{
					lblStatus.Text = "Could not load share info for " + rootpath;
					imgFree.Visible = false;
					imgUsedGBPVR.Visible = false;
					imgUsedSystem.Visible = false;
					Logger.Warning(ex.ToString());
					mo.Dispose();
					return;
				}

				// The share's local path on the host, such as D:\Recordings, gives the drive root
				// D:\.
				rootpath = Directory.GetDirectoryRoot(mo["Path"].ToString());
				mo.Dispose();
			}
			else
			{
				// "." targets the local machine's WMI namespace.
				mountpath = @"\\.";
				rootpath = Directory.GetDirectoryRoot(mypathname);
			}

			// Win32_LogicalDisk.DeviceID has no trailing separator, so "C:\" becomes "C:".
			rootpath = rootpath.Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);

			ManagementObject disk =
				new ManagementObject(mountpath + @"\root\cimv2", @"Win32_LogicalDisk.DeviceID=""" + rootpath + @"""", null);
			try
			{
				disk.Get();
			}
			catch ( Exception ex )
			{
				lblStatus.Text = "Could not load disk info for " + Directory.GetDirectoryRoot(mypathname);
				imgFree.Visible = false;
				imgUsedGBPVR.Visible = false;
				imgUsedSystem.Visible = false;
				Logger.Warning(ex.ToString());
				disk.Dispose();
				return;
			}

			Double diskSize = Convert.ToInt64(disk["Size"]);
			Double diskAvailable = Convert.ToInt64(disk["FreeSpace"]);
			disk.Dispose();
			Double diskUsedGBPVR = GetDirectorySize(mypathname);
			// Whatever is neither free nor inside the configured folder counts as used by the
			// system.
			Double diskUsedSystem = diskSize - diskAvailable - diskUsedGBPVR;
			Double diskFreePercent = (diskAvailable / diskSize) * 100;
			Double diskUsedPercentGBPVR = (diskUsedGBPVR / diskSize) * 100;
			Double diskUsedPercentSystem = (diskUsedSystem / diskSize) * 100;

			string sizeTotalUnit = "B";
			string sizeFreeUnit = "B";
			string sizeUsedUnitGBPVR = "B";
			string sizeUsedUnitSystem = "B";

			ReduceSIUnit(ref diskSize, ref sizeTotalUnit);
			ReduceSIUnit(ref diskAvailable, ref sizeFreeUnit);
			ReduceSIUnit(ref diskUsedGBPVR, ref sizeUsedUnitGBPVR);
			ReduceSIUnit(ref diskUsedSystem, ref sizeUsedUnitSystem);

			lblStatus.Text = Directory.GetDirectoryRoot(mypathname) + " " + diskSize.ToString("0.0") + " " + sizeTotalUnit + " Total, " + diskAvailable.ToString("0.0") + " " + sizeFreeUnit + " Free, " + diskFreePercent.ToString("#0.00") + "% Free";

			// Bar widths are percentages of 300 px; 25% free gives a 75 px free bar. A zero-width
			// bar is hidden rather than drawn empty.
			double width = 300;
			
			imgFree.Width = (int)(diskFreePercent * width / 100);
			imgFree.Visible = imgFree.Width > 0;

			imgUsedGBPVR.Width = (int)(diskUsedPercentGBPVR * width / 100);
			imgUsedGBPVR.Visible = imgUsedGBPVR.Width > 0;

			imgUsedSystem.Width = (int)(diskUsedPercentSystem * width / 100);
			imgUsedSystem.Visible = imgUsedSystem.Width > 0;


			imgUsedSystem.Attributes["title"] = diskUsedSystem.ToString("0.0") + " " + sizeUsedUnitSystem + " Used (System), " + diskUsedPercentSystem.ToString("#0.00") + "%";
			imgUsedGBPVR.Attributes["title"] = diskUsedGBPVR.ToString("0.0") + " " + sizeUsedUnitGBPVR + " Used (GB-PVR), " + diskUsedPercentGBPVR.ToString("#0.00") + "%";
			imgFree.Attributes["title"] = diskAvailable.ToString("0.0") + " " + sizeFreeUnit + " Free, " + diskFreePercent.ToString("#0.00") + "%";
		}

		/// <summary>
		/// Divides by 1024 until the value is at most 1024 and prefixes the unit. For example,
		/// 5368709120 B divides three times to 5 GB. Exactly 1024 stays as 1024 B.
		/// </summary>
		private void ReduceSIUnit(ref double value, ref string unit)
		{
			int index = 0;
			string[] prefixes = {"", "K", "M", "G", "T", "P"};
 
			while ( value > 1024 )
			{
				index++;
				value = value / 1024;
			}
			unit = prefixes[index] + unit;
		}
		
		/// <summary>
		/// Sums file lengths recursively. An entry that throws is logged and counted as 0, so the
		/// total may be too low but is still returned.
		/// </summary>
		private long GetDirectorySize(string pathName)
		{
			long size = 0;
			
			FileSystemInfo[] fileSystemInfoCollection = new DirectoryInfo(pathName).GetFileSystemInfos();
			foreach( FileSystemInfo fileSystemInfo in fileSystemInfoCollection)
			{
				long fileSize = 0;
				try 
				{
					if (fileSystemInfo is FileInfo)
						fileSize = (fileSystemInfo as FileInfo).Length;
					else if (fileSystemInfo is DirectoryInfo)
						fileSize = GetDirectorySize((fileSystemInfo as DirectoryInfo).FullName);
				}
				catch ( Exception ex )
				{
					Logger.Error(ex.ToString());
					Response.Write("<!--\n" + ex.ToString() + "\n-->");
				}
				size += fileSize;
			}
			
			return size;
		}

		/// <summary>
		/// Returns text like "3 Pending" for the records whose status equals the given code; an
		/// empty list gives "0 Pending".
		/// </summary>
		private string GetScheduleStatus(IList myScheduledRecordings, string name, int status)
		{
			int count = 0;
			foreach ( ScheduledRecording rec in myScheduledRecordings )
				if ( rec.getRecordingStatus() == status )
					count++;
			return count + " " + name;
		}
		
		private void GetRecordingStatuses()
		{
			IRecordingService myRecordingService = GetRecordingService();
			
			string[] sourceStatuses = myRecordingService.getTunerStatus();
			
			rptRecordingSource.DataSource = sourceStatuses;
			rptRecordingSource.DataBind();
		}
		
		/// <summary>
		/// Data items are tuner strings of the form "name:status"; this returns the part before the
		/// first colon.
		/// </summary>
		protected string GetSourceName(RepeaterItem Container)
		{
			string rtn = Container.DataItem.ToString();
			rtn = rtn.Substring(0, rtn.IndexOf(":"));
			// The placeholder source name is replaced by a 1-based label, so item 0 shows "Capture
			// Source #1".
			if ( rtn == "My Source Name" )
				return "Capture Source #" + (Container.ItemIndex + 1);
			else
				return rtn;
		}

		/// <summary>
		/// Returns the text after the first colon. When the line is a live TV entry, the text is
		/// wrapped in a link whose item index identifies the tuner.
		/// </summary>
		protected string GetSourceStatus(RepeaterItem Container)
		{
			string rtn = Container.DataItem.ToString();
			rtn = rtn.Substring(rtn.IndexOf(":") + 1);
			if ( liveTVRegex.IsMatch(Container.DataItem.ToString()) )
				rtn = @"<a href=""" + Download.GetDownloadUrl(
					false,
					false,
					Download.InternalFiles.LiveTV,
					Container.ItemIndex.ToString()) + @""" >" + rtn + "</a>";
			return rtn;
		}
		
		/// <summary>
		/// Reads the latest programme start time. With no rows, or a NULL maximum, it throws
		/// DataException, which Page_Load logs so the label keeps its markup text.
		/// </summary>
		private string GetEPGRemaining(OleDbConnection aConnection)
		{
			string sqlString = "SELECT MAX(start_time) FROM PROGRAMME";

			OleDbCommand myDbCommand = new OleDbCommand(sqlString, aConnection);
	    
			OleDbDataReader myDbReader = myDbCommand.ExecuteReader();

			DateTime lastProgrammeTime = DateTime.MinValue;
			while ( myDbReader.Read() )
				if ( !myDbReader.IsDBNull(0) )
					lastProgrammeTime = myDbReader.GetDateTime(0);
			
			myDbReader.Close();

			if ( lastProgrammeTime != DateTime.MinValue )
			{
				// Measured from midnight today, so a last start at 18:00 in two days shows about 3
				// days after rounding with "0".
				TimeSpan timeDifference = lastProgrammeTime.Subtract(DateTime.Today);
				return "You have guide data until " + lastProgrammeTime.ToShortDateString() + " (" + timeDifference.TotalDays.ToString("0") + " days)";
			}
			else
				throw new DataException();
		}
		
		/// <summary>
		/// Lists every queue row with status 1 joined to its recording, one "name : n% Complete"
		/// per line separated by &lt;br/&gt;.
		/// </summary>
		private string GetCurrentTranscode(OleDbConnection aConnection)
		{
			string sqlString = "SELECT t.percentage, r.filename FROM TRANSCODE_QUEUE t, RECORDING_SCHEDULE r WHERE (r.oid = t.scheduled_recording_oid) AND (t.status = 1)";

			OleDbCommand myDbCommand = new OleDbCommand(sqlString, aConnection);
	    
			OleDbDataReader myDbReader = myDbCommand.ExecuteReader();

			string rtn = String.Empty;
			while ( myDbReader.Read() )
			{
				int percentage = myDbReader.GetInt32(0);
				string filename = myDbReader.GetString(1);

				// Percentages above 100 are shown as 100.
				if ( percentage > 100 )
					percentage = 100;

				filename = Path.GetFileNameWithoutExtension(filename);

				if ( rtn.Length > 0 )
					rtn += @"<br/>";

				rtn += filename + " : " + percentage + "% Complete";
			}
			
			myDbReader.Close();

			if ( rtn.Length > 0 )
				return rtn;
			else
				return "There are currently no files being transcoded";
			}

		/// <summary>
		/// Uses the configured RecordingServiceLocation, or a built-in local TCP endpoint when the
		/// setting is absent.
		/// </summary>
		static public IRecordingService GetRecordingService()
		{
			if ( cachedRecordingService != null )
				return cachedRecordingService;

			XmlNode backendNode = Global.Config.SelectSingleNode("/settings/RecordingServiceLocation");
			string backendUrl = backendNode != null ? backendNode.InnerText : null;

			if ( backendUrl == null )
				backendUrl = "tcp://localhost:7968/RecordingRemote";

			// Activator.GetObject only builds a remoting proxy. A proxy is cached even if the
			// service is down, and that failure surfaces at the first call.
			cachedRecordingService = (IRecordingService)Activator.GetObject(
				typeof(IRecordingService), backendUrl);

			if ( cachedRecordingService == null )
				Logger.Error("Couldn't open communication channel remote recording service");

			return cachedRecordingService;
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
