/*
 * Owns the process-wide Schedule and Settings, built once in the static constructor, and gives
 * pages per-session access to config.xml and to the .mdb database over OleDb. The Schedule class
 * is picked by name from Settings.schedule, so that setting must name a class
 * gbweb.{name}Schedule. On every request it sets the thread culture from the browser's languages,
 * lets signed-in users skip URL authorization, and logs unhandled errors.
 */
namespace gbweb
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Globalization;
	using System.Threading;
	using GBPVR.Public;
	using System.Xml;
	using System.Data.OleDb;
	using System.IO;
	using System.Reflection;

	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		public Global()
		{
			InitializeComponent();
		}

		private static Schedule schedule;
		private static Settings settings;

		static Global()
		{
			lock (typeof(Schedule))
			{
				settings = new Settings();
				// If no such type exists, GetType returns null and InvokeMember throws, so type
				// initialization fails and every later use of Global throws too.
				Type t = Type.GetType("gbweb." + Settings.schedule + "Schedule");
				schedule = t.InvokeMember(null, BindingFlags.CreateInstance, null, null, null) as Schedule;
			}
			// On Mono the first LosFormatter made with PublicDownload's MAC key modifier puts the modifier in
			// place of the machine's validation key, and sign-ins and view state signed before then no longer
			// validate; make it here, before the first request signs anything.
			PublicDownload.Serialize(0);
		}

		public static Schedule Schedule
		{
			get { return schedule; }
		}
		
		public static Settings Settings
		{
			get { return settings; }
		}

		public static string ThemePath
		{
			get { return "themes/" + Settings.theme; }
		}

        public static XmlDocument Config
        {
            get
            {
                // The parsed config is cached per session under the key config, so edits to
                // config.xml reach only new sessions; a current HttpContext with session state is
                // required, which is why the download handler asks for session state.
                if (HttpContext.Current.Session["config"] == null)
                {
                    string configPath;
                    configPath = System.IO.Path.Combine(Settings.GetInstallDir(), "config.xml");

                    // bit of a hack

                    if (!File.Exists(configPath))
                    if (File.Exists(@"c:\temp\config-master.dont-edit-me.xml"))
                        configPath = @"c:\temp\config-master.dont-edit-me.xml";
                    else
                        Logger.Error("Error finding config.xml");


                    XmlDocument config = new System.Xml.XmlDocument();
                    // If neither file exists, the error is only logged and Load then throws on the
                    // missing file.
                    config.Load(configPath);
                    HttpContext.Current.Session["config"] = config;
                }
                return (XmlDocument)HttpContext.Current.Session["config"];
            }
        }

		public static OleDbConnection GetOpenGBPVRDbConnection()
		{
			String connectionString = Config.SelectSingleNode("/settings/DatabaseConnectionString").InnerText;
			string dbpath = System.IO.Path.Combine(Settings.GetInstallDir(), "gbpvr.mdb");
			// The relative .\gbpvr.mdb in the stored string is replaced with the full path in the
			// install directory; the caller owns the open connection and must close it.
			connectionString = connectionString.Replace(@".\gbpvr.mdb", dbpath);
			OleDbConnection dbconn = new OleDbConnection(connectionString);
			dbconn.Open();
			return dbconn;
		}

		public static void FillGenreList(System.Web.UI.WebControls.DropDownList genreList)
		{
			OleDbConnection dbconn = GetOpenGBPVRDbConnection();
			OleDbCommand command = new OleDbCommand("select genre_name from genre order by genre_name", dbconn);
			OleDbDataReader reader = command.ExecuteReader();
			// The empty first item stands for no genre filter, which the guide treats as showing
			// every programme.
			genreList.Items.Add(string.Empty);
			while (reader.Read())
				genreList.Items.Add(reader.GetString(0));
			reader.Close();
			dbconn.Close();
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
			if (base.Request.UserLanguages != null) 
			{
				Thread thread = Thread.CurrentThread;
				foreach (string Lang in base.Request.UserLanguages) 
				{ 
					try 
					{
						// Each entry, such as en-GB;q=0.8, is cut at its first ';' and tried in
						// the browser's order; the first that CultureInfo accepts wins, and if
						// none is accepted the thread keeps the culture it already had.
						thread.CurrentCulture = new CultureInfo(Lang.Split(";".ToCharArray(), 2)[0]);
					} 
					catch 
					{ 
						continue; 
					} 
					break;
				}
				thread.CurrentUICulture = thread.CurrentCulture;
			}
		}

		// Mono's URL authorization takes a signed-in user with an empty name (an automatic login) for
		// an anonymous one; as on .NET, a signed-in user passes web.config's rule.
		protected void Application_PostAuthenticateRequest(Object sender, EventArgs e)
		{
			if (Request.IsAuthenticated)
				Context.SkipAuthorization = true;
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			Logger.Error(Server.GetLastError().ToString());
		}
		
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			components = new System.ComponentModel.Container();
        }
	}
}
