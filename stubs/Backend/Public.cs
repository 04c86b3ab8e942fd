// Stand-in for the PVR backend: the public types the web site reads (channels, programmes,
// recordings, their numbers) and the backend's log.
using System;
using System.Collections;
using System.IO;

namespace GBPVR.Public
{
	public class Logger
	{
		/// <summary>
		/// Appends to the folder of this assembly, in a file named after the application domain:
		/// the file that download.ashx serves as the log.
		/// </summary>
		static void Write(string level, string text)
		{
			string folder = Path.GetDirectoryName(typeof(Logger).Assembly.GetModules()[0].FullyQualifiedName);
			lock (typeof(Logger))
				File.AppendAllText(Path.Combine(folder, AppDomain.CurrentDomain.FriendlyName + ".log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text + Environment.NewLine);
		}

		public static void Error(string text) { Write("Error", text); }
		public static void Warning(string text) { Write("Warning", text); }
		public static void Info(string text) { Write("Info", text); }
		public static void Verbose(string text) { Write("Verbose", text); }
	}

	public class Channel
	{
		public int oid;
		public int channelNumber;
		public string channelName;
		public ArrayList programmes = new ArrayList();

		public string getName() { return channelName; }
		public int getChannelNumber() { return channelNumber; }
		public ArrayList getProgrammeList() { return programmes; }
	}

	public class Programme
	{
		public int oid;
		public int channelOid;
		public string title, subTitle, description, rating, uniqueIdentifier;
		public string[] genres;
		public DateTime startTime, endTime;

		public int getOID() { return oid; }
		public int getChannelOID() { return channelOid; }
		public string getTitle() { return title; }
		public string getSubTitle() { return subTitle; }
		public string getDescription() { return description; }
		public string getRating() { return rating; }
		public string getUniqueProgrammeIdentifier() { return uniqueIdentifier; }
		public DateTime getStartTime() { return startTime; }
		public DateTime getEndTime() { return endTime; }

		/// <summary>
		/// A new list on each call, sorted case-insensitively: callers remove from it and
		/// BinarySearch it.
		/// </summary>
		public ArrayList getGenreList()
		{
			ArrayList list = new ArrayList(genres);
			list.Sort(new CaseInsensitiveComparer());
			return list;
		}
	}

	public class ScheduledRecording
	{
		/// <summary>The season type: a rule that records a title on a channel.</summary>
		public const int REPEATING = RecordingType.RECORDINGTYPE_SEASON;

		public enum Quality { High, Medium, Low, Custom1, Custom2, LiveTV }
		public enum RecordingStatus { Scheduled, Recording, Recorded, Failed, Aborted, ConflictDeleted, ConflictSimilarDeleted }

		public int oid, channelOid, status, type, quality;
		public DateTime startTime, endTime;
		public string fileName;
		public Programme programme;

		public int getOID() { return oid; }
		public int getChannelOID() { return channelOid; }
		public int getRecordingStatus() { return status; }
		public int getRecordingType() { return type; }
		public int getQualitySetting() { return quality; }
		public DateTime getStartTime() { return startTime; }
		public DateTime getEndTime() { return endTime; }
		public string getFileName() { return fileName; }
		public Programme getProgramme() { return programme; }
	}

	public class RecordingStatus
	{
		public const int RECORDINGSTATUS_PENDING = 0;
		public const int RECORDINGSTATUS_INPROGRESS = 1;
		public const int RECORDINGSTATUS_AVAILABLE = 2;
		public const int RECORDINGSTATUS_FAILED = 3;
		public const int RECORDINGSTATUS_REOCCURRING = 4;
		public const int RECORDINGSTATUS_CONFLICT = 5;
		public const int RECORDINGSTATUS_DELETED = 6;
	}

	public class RecordingType
	{
		public const int RECORDINGTYPE_SINGLESHOT = 0;
		public const int RECORDINGTYPE_DAILY = 1;
		public const int RECORDINGTYPE_WEEKDAYS = 2;
		public const int RECORDINGTYPE_WEEKEND = 3;
		public const int RECORDINGTYPE_WEEKLY = 4;
		public const int RECORDINGTYPE_SEASON = 5;
	}

	public class TranscodeSetting
	{
		public const int TRANSCODESETTING_HIGHBITRATE = 0;
		public const int TRANSCODESETTING_MEDIUMBITRATE = 1;
		public const int TRANSCODESETTING_LOWBITRATE = 2;
		public const int TRANSCODESETTING_CUSTOM1 = 3;
		public const int TRANSCODESETTING_CUSTOM2 = 4;
		public const int TRANSCODESETTING_LIVETV = 5;
	}
}
