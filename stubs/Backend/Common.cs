// Stand-in for the PVR backend: its schedule helper over the SQLite file gbpvr.mdb in the backend's
// install dir, and the recording service's interface.
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using GBPVR.Public;

namespace GBPVR.Backend.Common
{
	public interface IRecordingService
	{
		/// <summary>One "source name:status" entry for each capture source.</summary>
		string[] getTunerStatus();
	}

	public interface IScheduleHelper
	{
		IList LoadRecordingSchedule();
		Programme GetProgrammeByOID(int oid);
		Channel GetChannelByOID(int oid);
		IList GetListingsForTimePeriod(DateTime startTime, DateTime endTime);
		void CancelScheduledRecording(ScheduledRecording scheduledRecording);
		ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name);
		ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name, int quality);
		ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name, int quality, int keepNumRecordings, int days);
	}

	public class ScheduleHelper : IScheduleHelper
	{
		static ScheduleHelper instance;

		/// <summary>A rule with no time slot is stored on this date.</summary>
		static readonly DateTime AnyTime = new DateTime(2001, 1, 1);

		const string ProgrammeColumns = "p.oid, p.name, p.sub_title, p.description, p.start_time, p.end_time, p.channel_oid, p.unique_identifier, p.rating, p.genres";
		const string RecordingQuery = "select r.oid, r.channel_oid, r.filename, r.status, r.recording_type, r.quality, r.start_time, r.end_time, "
			+ ProgrammeColumns + " from RECORDING_SCHEDULE r left join PROGRAMME p on p.oid = r.programme_oid";

		readonly string installDir;

		ScheduleHelper()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\solridor"))
				installDir = (string)key.GetValue("GBPVR InstallDir");
		}

		public static IScheduleHelper getInstance()
		{
			lock (typeof(ScheduleHelper))
			{
				if (instance == null)
					instance = new ScheduleHelper();
				return instance;
			}
		}

		SqliteConnection Open()
		{
			SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(installDir, "gbpvr.mdb"));
			db.Open();
			return db;
		}

		static string Text(DateTime time)
		{
			return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		static DateTime Time(object value)
		{
			return DateTime.ParseExact((string)value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		delegate object RowReader(IDataRecord row);

		static ArrayList Query(SqliteConnection db, string sql, RowReader read, params object[] values)
		{
			ArrayList rows = new ArrayList();
			using (SqliteCommand command = Command(db, sql, values))
			using (IDataReader reader = command.ExecuteReader())
				while (reader.Read())
					rows.Add(read(reader));
			return rows;
		}

		static SqliteCommand Command(SqliteConnection db, string sql, object[] values)
		{
			SqliteCommand command = new SqliteCommand(sql, db);
			for (int i = 0; i < values.Length; i++)
				command.Parameters.AddWithValue("@p" + i, values[i] is DateTime ? Text((DateTime)values[i]) : values[i]);
			return command;
		}

		static Programme ReadProgramme(IDataRecord row, int at)
		{
			if (row.IsDBNull(at))
				return null;
			Programme programme = new Programme();
			programme.oid = Convert.ToInt32(row[at]);
			programme.title = (string)row[at + 1];
			programme.subTitle = (string)row[at + 2];
			programme.description = (string)row[at + 3];
			programme.startTime = Time(row[at + 4]);
			programme.endTime = Time(row[at + 5]);
			programme.channelOid = Convert.ToInt32(row[at + 6]);
			programme.uniqueIdentifier = (string)row[at + 7];
			programme.rating = (string)row[at + 8];
			programme.genres = ((string)row[at + 9]).Split(',');
			return programme;
		}

		/// <summary>The programmes that meet the condition, by start time.</summary>
		static ArrayList Programmes(SqliteConnection db, string condition, params object[] values)
		{
			return Query(db, "select " + ProgrammeColumns + " from PROGRAMME p where " + condition + " order by p.start_time",
				delegate(IDataRecord row) { return ReadProgramme(row, 0); }, values);
		}

		static object ReadRecording(IDataRecord row)
		{
			ScheduledRecording recording = new ScheduledRecording();
			recording.oid = Convert.ToInt32(row[0]);
			recording.channelOid = Convert.ToInt32(row[1]);
			recording.fileName = (string)row[2];
			recording.status = Convert.ToInt32(row[3]);
			recording.type = Convert.ToInt32(row[4]);
			recording.quality = Convert.ToInt32(row[5]);
			recording.startTime = Time(row[6]);
			recording.endTime = Time(row[7]);
			recording.programme = ReadProgramme(row, 8);
			return recording;
		}

		static object ReadChannel(IDataRecord row)
		{
			Channel channel = new Channel();
			channel.oid = Convert.ToInt32(row[0]);
			channel.channelName = (string)row[1];
			channel.channelNumber = Convert.ToInt32(row[2]);
			return channel;
		}

		public IList LoadRecordingSchedule()
		{
			using (SqliteConnection db = Open())
				return Query(db, RecordingQuery + " order by r.oid", ReadRecording);
		}

		public Programme GetProgrammeByOID(int oid)
		{
			using (SqliteConnection db = Open())
			{
				ArrayList found = Programmes(db, "p.oid = @p0", oid);
				return found.Count > 0 ? (Programme)found[0] : null;
			}
		}

		public Channel GetChannelByOID(int oid)
		{
			using (SqliteConnection db = Open())
			{
				ArrayList found = Query(db, "select oid, name, channel_number from CHANNEL where oid = @p0", ReadChannel, oid);
				return found.Count > 0 ? (Channel)found[0] : null;
			}
		}

		/// <summary>
		/// Every channel, each holding its programmes that overlap the period, by start time.
		/// </summary>
		public IList GetListingsForTimePeriod(DateTime startTime, DateTime endTime)
		{
			using (SqliteConnection db = Open())
			{
				ArrayList channels = Query(db, "select oid, name, channel_number from CHANNEL order by channel_number", ReadChannel);
				Hashtable byOid = new Hashtable();
				foreach (Channel channel in channels)
					byOid[channel.oid] = channel;
				foreach (Programme programme in Programmes(db, "p.start_time < @p1 and p.end_time > @p0", startTime, endTime))
					((Channel)byOid[programme.channelOid]).programmes.Add(programme);
				return channels;
			}
		}

		/// <summary>
		/// Marks the recording Deleted; an Available one loses its file, and a rule takes its
		/// pending recordings with it.
		/// </summary>
		public void CancelScheduledRecording(ScheduledRecording scheduledRecording)
		{
			if (scheduledRecording.status == RecordingStatus.RECORDINGSTATUS_AVAILABLE && File.Exists(scheduledRecording.fileName))
				File.Delete(scheduledRecording.fileName);
			using (SqliteConnection db = Open())
			using (SqliteCommand command = Command(db, "update RECORDING_SCHEDULE set status = 6 where oid = @p0 or (rule_oid = @p0 and status = 0)", new object[] { scheduledRecording.oid }))
				command.ExecuteNonQuery();
		}

		public ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name)
		{
			return SheduleRecording(channelOid, startTime, endTime, programme, recordingType, keep, name, (int)ScheduledRecording.Quality.High);
		}

		public ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name, int quality)
		{
			return SheduleRecording(channelOid, startTime, endTime, programme, recordingType, keep, name, quality, keep, 127);
		}

		/// <summary>
		/// Type 0 adds one pending recording of the programme. The season type adds a rule for the
		/// title on the channel, tied to the time slot unless the times are DateTime.MinValue, on
		/// the weekdays of the mask (bit n for DayOfWeek n), and a pending recording for each
		/// programme still to come that matches it and is not scheduled yet.
		/// </summary>
		public ScheduledRecording SheduleRecording(int channelOid, DateTime startTime, DateTime endTime, Programme programme, int recordingType, int keep, string name, int quality, int keepNumRecordings, int days)
		{
			using (SqliteConnection db = Open())
			{
				if (recordingType != ScheduledRecording.REPEATING)
					return Find(db, AddPending(db, programme, quality, 0));

				if (startTime == DateTime.MinValue)
					startTime = endTime = AnyTime;
				long rule = Insert(db, 0, 0, channelOid, name, RecordingStatus.RECORDINGSTATUS_REOCCURRING, recordingType, quality, startTime, endTime, keepNumRecordings, days);
				foreach (Programme match in Programmes(db, "p.channel_oid = @p0 and p.name = @p1 and p.end_time > @p2", channelOid, name, DateTime.Now))
				{
					bool onDay = (days & (1 << (int)match.startTime.DayOfWeek)) != 0;
					bool inSlot = startTime == AnyTime || match.startTime.TimeOfDay == startTime.TimeOfDay;
					if (onDay && inSlot)
						AddPending(db, match, quality, rule);
				}
				return Find(db, rule);
			}
		}

		ScheduledRecording Find(SqliteConnection db, long oid)
		{
			return (ScheduledRecording)Query(db, RecordingQuery + " where r.oid = @p0", ReadRecording, oid)[0];
		}

		/// <summary>The programme's recording that is not deleted, or else a new pending one.</summary>
		long AddPending(SqliteConnection db, Programme programme, int quality, long rule)
		{
			ArrayList known = Query(db, "select oid from RECORDING_SCHEDULE where programme_oid = @p0 and status <> 6", delegate(IDataRecord row) { return row[0]; }, programme.oid);
			if (known.Count > 0)
				return Convert.ToInt64(known[0]);

			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(installDir, "config.xml"));
			string folder = config.SelectSingleNode("/settings/RecordingsDirectory").InnerText;
			string file = Path.Combine(folder, programme.title + "_" + programme.startTime.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".mpg");
			return Insert(db, programme.oid, rule, programme.channelOid, file, RecordingStatus.RECORDINGSTATUS_PENDING, RecordingType.RECORDINGTYPE_SINGLESHOT,
				quality, programme.startTime, programme.endTime, 0, 127);
		}

		static long Insert(SqliteConnection db, int programmeOid, long rule, int channelOid, string file, int status, int recordingType, int quality, DateTime startTime, DateTime endTime, int keep, int days)
		{
			using (SqliteCommand command = Command(db, "insert into RECORDING_SCHEDULE (programme_oid, rule_oid, channel_oid, filename, status, recording_type, quality, start_time, end_time, keep, days) "
				+ "values (nullif(@p0, 0), @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10); select last_insert_rowid()",
				new object[] { programmeOid, rule, channelOid, file, status, recordingType, quality, startTime, endTime, keep, days }))
				return Convert.ToInt64(command.ExecuteScalar());
		}
	}
}
