// Stand-in for the PVR backend's recording service: publishes IRecordingService over .NET remoting
// TCP as RecordingRemote, answering from the CAPTURE_SOURCE table of gbpvr.mdb.
// Usage: RecordingService.exe PORT PATH/TO/gbpvr.mdb
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Mono.Data.Sqlite;
using GBPVR.Backend.Common;

namespace RecordingService
{
	public class RecordingService : MarshalByRefObject, IRecordingService
	{
		static string database;

		/// <summary>"source name:status" for each capture source, by oid.</summary>
		public string[] getTunerStatus()
		{
			ArrayList statuses = new ArrayList();
			using (SqliteConnection db = new SqliteConnection("Data Source=" + database + ";FailIfMissing=True"))
			{
				db.Open();
				using (SqliteCommand command = new SqliteCommand("select name, status from CAPTURE_SOURCE order by oid", db))
				using (SqliteDataReader reader = command.ExecuteReader())
					while (reader.Read())
						statuses.Add(reader.GetString(0) + ":" + reader.GetString(1));
			}
			return (string[])statuses.ToArray(typeof(string));
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		static void Main(string[] args)
		{
			database = args[1];
			ChannelServices.RegisterChannel(new TcpChannel(Convert.ToInt32(args[0])), false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(RecordingService), "RecordingRemote", WellKnownObjectMode.Singleton);
			Console.WriteLine("Recording service on port " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
