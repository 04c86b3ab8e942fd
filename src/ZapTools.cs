/*
 * Reads programme details from a Jet database, zapdb.mdb, in the install directory: repeat flag,
 * genre, year, air date, star rating and crew. Initialize must run first, to set the file path and
 * report whether the file exists. OpenZapDB then opens a connection stored in
 * HttpContext.Current.Items, so each request has its own. The query methods use that connection
 * until CloseZapDB. checkZapEPG instead queries the main database through Global for ZAP2IT EPG
 * source rows.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.IO;
using System.Web;

namespace gbweb {

    public class ZapTools {

        /// <summary>
        /// One distinct crew row; Role holds the role column's byte cast to the enum.
        /// </summary>
        public struct Crew {
            public string GivenName;
            public string SurName;
            public Role Role;
        }

        public enum Role : int {
            Actor = 1,
            Director = 2,
            Producer = 3,
            Writer = 4,
            ExecProducer = 5,
            GuestStar = 6,
            Host = 7
        }

	    /// <summary>
	    /// Static and shared by all requests; Initialize sets it once.
	    /// </summary>
	    private static string databaseFileName = null;

	    /// <summary>
	    /// Per-request storage; the getter returns null before OpenZapDB has run in the current
	    /// request.
	    /// </summary>
	    private static OleDbConnection zapConnection {
		      get {
			        return HttpContext.Current.Items["zapConnection"] as OleDbConnection;
		      }
		      set {
			        HttpContext.Current.Items["zapConnection"] = value;
		      }
	    }

	    public static bool Initialize() {
			    if( databaseFileName == null )
				      databaseFileName = Path.Combine(Global.Settings.GetInstallDir(), "zapdb.mdb");
			    
			    // Returns false when the file is missing; OpenZapDB does not check this itself.
			    return File.Exists(databaseFileName);
		  }

		public static bool checkZapEPG()
		{
			using (OleDbConnection GBPVR = Global.GetOpenGBPVRDbConnection())
			{
				OleDbCommand myCommand = new OleDbCommand("select capture_source_oid from ZAP2IT_EPGSOURCE", GBPVR);
				OleDbDataReader reader = myCommand.ExecuteReader();
				bool zapEpg = false;
				// Any row at all counts, whatever its capture_source_oid value.
				if(reader.HasRows)
					zapEpg = true;
				GBPVR.Close();
				return zapEpg;
			}
		}

        public static void OpenZapDB() {
	        // Builds the connection from databaseFileName as set by Initialize, so Initialize must
	        // be called first.
	        zapConnection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + databaseFileName);
	        zapConnection.Open();
        }

        public static void CloseZapDB() {
	        zapConnection.Close();
        }

        public static bool IsRepeat(string UniqueProgrammeIdentifier) {
	        byte result = 0;
	        // OleDb binds ? placeholders by position, so the parameter name is only a label; a
	        // null identifier is sent as an empty string.
	        OleDbCommand myCommand = new OleDbCommand(
		        "select repeat from Schedule where scheduleid=?", zapConnection);
	        myCommand.Parameters.AddWithValue("@scheduleid", UniqueProgrammeIdentifier ?? string.Empty);
	        OleDbDataReader reader = myCommand.ExecuteReader();
	        // Only the first row is read; when no row matches, result stays 0, so an unknown
	        // programme counts as not a repeat.
	        if (reader.Read())
		        result = reader.GetByte(0);
	        reader.Close();

            return result != 0;
        }

        public static string GetGenre(string UniqueProgrammeIdentifier) {
	        // SELECT class FROM Genre where program_id='EP00000397.0000'

	        string genreResult = string.Empty;
	        OleDbCommand myCommand = new OleDbCommand(
		        "select class from Genre where program_id=?", zapConnection);
	        myCommand.Parameters.AddWithValue("@program_id", UniqueProgrammeIdentifier ?? string.Empty);
	        OleDbDataReader reader = myCommand.ExecuteReader();
	        if (reader.Read())
		        genreResult = reader.GetString(0);
	        reader.Close();

	        return genreResult;
        }

	    public static string[] GetProgramInfo(string UniqueProgrammeIdentifier) {
		    // Stays an empty array when no row matches, so callers must check the length before
		    // using the three fields.
		    string[] result = new string[] {};
		    // SELECT year_released,air_date,star_rating FROM ProgramData where program_id='EP00000397.0000'
		    OleDbCommand myCommand = new OleDbCommand(
			    "select year_released,air_date,star_rating from ProgramData where program_id=?", zapConnection);
		    myCommand.Parameters.AddWithValue("@program_id", UniqueProgrammeIdentifier ?? string.Empty);

		    OleDbDataReader reader = myCommand.ExecuteReader();
		    try {
			    // an empty column reads as the value that means none: "0" for the year, "none" for the others
			    if( reader.Read() )
				    result = new string[] { reader.IsDBNull(0) ? "0" : Convert.ToString(reader.GetInt32(0)),
					    reader.IsDBNull(1) ? "none" : reader.GetString(1), reader.IsDBNull(2) ? "none" : reader.GetString(2) };
		    } finally {
			    reader.Close();
		    }
		    return result;
	    }

        /// <summary>
        /// Retrieves the people who act and worked in a programme.
        /// </summary>
        /// <param name="UniqueProgrammeIdentifier">a programme identifier</param>
        /// <returns>an ArrayList of Crew entries that describes the Cast</returns>
        public static ArrayList GetCast(string UniqueProgrammeIdentifier) {
	        ArrayList arlResult = new ArrayList();
	        Crew crew;
	        OleDbCommand myCommand = new OleDbCommand(
		        "select DISTINCT givenname,surname,role FROM Crew where program_id=? ORDER BY role", zapConnection);
	        myCommand.Parameters.AddWithValue("@program_id", UniqueProgrammeIdentifier ?? string.Empty);
	        OleDbDataReader reader = myCommand.ExecuteReader();
	        // Crew is a struct, so each Add boxes a copy and reusing the local is fine. Rows
	        // arrive ordered by role number, so actors come first.
	        while (reader.Read()) {
		        crew.GivenName = reader.GetString(0);
		        crew.SurName = reader.GetString(1);
		        // Role values outside 1 to 7 still cast without error and give an unnamed enum
		        // value.
		        crew.Role = (Role)(reader.GetByte(2));
		        arlResult.Add(crew);
	        }
	        reader.Close();

	        return arlResult;
        }
    }
}
