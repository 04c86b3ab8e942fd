/*
 * Holds the web front end's display and access settings: each field starts from a default and is
 * overridden from config-web.xml in the install directory. The constructor runs Load, and its
 * first GetSetting call reads the file into configWeb and indexes each element under
 * settings/globalSettings by name in globalSettings. Later reads and writes go through those XML
 * nodes. Save copies the fields back into the nodes and rewrites the whole file.
 * ParseAutologinNetworks turns the comma-separated autologinNetworks text into an IPList, and
 * GetVersionToolTip builds a cached version string from assembly attributes and a change log.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using IPNumbers;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.Win32;
using GBPVR.Public;

namespace gbweb
{
    public class Settings
    {
		/// <summary>
		/// Rebuilt from autologinNetworks by every ParseAutologinNetworks call, including the one
		/// Load makes; excluded from serialization.
		/// </summary>
		[NonSerialized]
		public IPList autologinNets;
		/// <summary>
		/// Static, so the tool tip is computed on first use and then shared by all instances for
		/// the life of the application domain.
		/// </summary>
		private static string versionToolTip;

		//These are the default settings:
        public string schedule = "GBPVR";
		/// <summary>
		/// The integer fields are parsed with Convert.ToInt32 in Load, so a non-numeric stored
		/// value throws out of the constructor.
		/// </summary>
		public int minuteSpan = 120;
		public int minuteInterval = 30;
		public int minuteSlice = 1;
		public int timelineRepeat = 10;
		public string theme = "default";
		public string recordingQuality = "Medium";
		public bool showSubtitle = true;
		public bool showDescription = true;
		/// <summary>
		/// Holds a mode string rather than a bool; Load maps a stored "true" to "singleGenre" and a
		/// stored "false" to "noGenre".
		/// </summary>
		public string showGenre = "singleGenre";
		public bool showRating = true;
		public bool showRepeat = true; //requires zap2it
		public bool showIMDB = true;
		public bool showNetflix = true;
		public bool showCredits = true;
		public bool showAirDate = true;
		public bool showStarRating = true;
		public bool useChannelIcons = false;
		/// <summary>
		/// Kept as strings and empty by default; they are stored under the keys chnlIconH and
		/// chnlIconW.
		/// </summary>
		public string channelIconHeight = "";
		public string channelIconWidth = "";
		/// <summary>
		/// Load and Save neither read nor write this field or the three file-name patterns below,
		/// so this class never changes them.
		/// </summary>
		public string channelIconExtensions = "jpg,png,gif";

		public string playlistExtension = "m3u";

	    public string musicFiles = @"^.*\.(mp3|wav|ogg|wma|ape)$";
	    public string videoFiles = @"^.*\.(mpeg|mpg|m2v|avi|ogm|mp4|wmv|iso|rm|dvr-ms)$";
	    public string coverFiles = @"^(cover|folder|albumart)\.(jpg|gif|png|bmp)$";

	    /// <summary>
	    /// The default list is loopback, the private address ranges and link-local, all in CIDR
	    /// form; ParseAutologinNetworks checks each entry.
	    /// </summary>
	    public string autologinNetworks = "127.0.0.0/8,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";

		/// <summary>
		/// Maps each module element name under settings/globalSettings to its XmlNode in configWeb;
		/// LoadFromFile fills it and SetSetting adds to it.
		/// </summary>
		private HybridDictionary globalSettings;
		private string webConfigFileName;
		/// <summary>
		/// Null until the first GetSetting call. SetSetting and SaveToFile use it directly, so they
		/// rely on the constructor's Load having created it.
		/// </summary>
		private XmlDocument configWeb;

		public Settings()
		{
			Load();
		}


		/// <summary>
		/// A key is applied only when it is present and non-empty, so missing or blank entries
		/// leave the defaults in place. Key names such as playlistExtnesion and UseChannelIcons
		/// must match those that Save writes.
		/// </summary>
		void Load()
		{
			string s;

			s = GetSetting(this, "schedule");
			if (s != null && s.Length > 0) schedule = s;

			s = GetSetting(this, "theme");
			if (s != null && s.Length > 0) theme = s;


			s = GetSetting(this, "minuteSpan");
			if (s != null && s.Length > 0) minuteSpan = Convert.ToInt32(s);

			s = GetSetting(this, "minuteInterval");
			if (s != null && s.Length > 0) minuteInterval = Convert.ToInt32(s);

			s = GetSetting(this, "minuteSlice");
			if (s != null && s.Length > 0) minuteSlice = Convert.ToInt32(s);

			s = GetSetting(this, "timelineRepeat");
			if (s != null && s.Length > 0) timelineRepeat = Convert.ToInt32(s);

			s = GetSetting(this, "recordingQuality");
			if (s != null && s.Length > 0) recordingQuality = s;

			s = GetSetting(this, "showDescription");
			if (s != null && s.Length > 0) showDescription = Convert.ToBoolean(s);

			s = GetSetting(this, "showSubtitle");
			if (s != null && s.Length > 0) showSubtitle = Convert.ToBoolean(s);

			s = GetSetting(this, "showGenre");
			if (s != null && s.Length > 0) showGenre = s;
			// Runs even when nothing was stored, and the comparison ignores case, so a stored
			// "True" also becomes "singleGenre".
			if (showGenre.ToLower() == "true") showGenre = "singleGenre";
			if (showGenre.ToLower() == "false") showGenre = "noGenre";

			s = GetSetting(this, "showRating");
			if (s != null && s.Length > 0) showRating = Convert.ToBoolean(s);

			s = GetSetting(this, "showRepeat");
			if (s != null && s.Length > 0) showRepeat = Convert.ToBoolean(s);

			s = GetSetting(this, "showIMDB");
			if (s != null && s.Length > 0) showIMDB = Convert.ToBoolean(s);

			s = GetSetting(this, "showNetflix");
			if (s != null && s.Length > 0) showNetflix = Convert.ToBoolean(s);

			s = GetSetting(this, "showCredits");
			if (s != null && s.Length > 0) showCredits = Convert.ToBoolean(s);

			s = GetSetting(this, "showAirDate");
			if (s != null && s.Length > 0) showAirDate = Convert.ToBoolean(s);

			s = GetSetting(this, "showStarRating");
			if (s != null && s.Length > 0) showStarRating = Convert.ToBoolean(s);

			s = GetSetting(this, "UseChannelIcons");
			if (s != null && s.Length > 0) useChannelIcons = Convert.ToBoolean(s);

			s = GetSetting(this, "playlistExtnesion");
			if (s != null && s.Length > 0) playlistExtension = s;

			s = GetSetting(this, "chnlIconH");
			if (s != null && s.Length > 0) channelIconHeight = s;

			s = GetSetting(this, "chnlIconW");
			if (s != null && s.Length > 0) channelIconWidth = s;

			s = GetSetting(this, "autologinNetworks");
			if (s != null && s.Length > 0) autologinNetworks = s;

			// Invalid entries are only logged; the valid ones still populate autologinNets.
			string[] invalidNetworks = ParseAutologinNetworks();
			if (invalidNetworks.Length > 0)
				Logger.Warning("Invalid autologinNetworks: " + String.Join(",",  invalidNetworks));
		}

		/// <summary>
		/// Writes every loaded field back as text, with bools as "True" or "False". SetSetting only
		/// changes the XML in memory, so values reach disk only through the final SaveToFile.
		/// </summary>
		public void Save()
		{
			SetSetting(this, "schedule", schedule);

			SetSetting(this, "theme", theme);

			SetSetting(this, "minuteSpan", minuteSpan.ToString());

			SetSetting(this, "minuteInterval", minuteInterval.ToString());

			SetSetting(this, "minuteSlice", minuteSlice.ToString());

			SetSetting(this, "timelineRepeat", timelineRepeat.ToString());

			SetSetting(this, "recordingQuality", recordingQuality);

			SetSetting(this, "showDescription", showDescription.ToString());

			SetSetting(this, "showSubtitle", showSubtitle.ToString());

			SetSetting(this, "showGenre", showGenre);

			SetSetting(this, "showRating", showRating.ToString());

			SetSetting(this, "showRepeat", showRepeat.ToString());

			SetSetting(this, "showIMDB", showIMDB.ToString());

			SetSetting(this, "showNetflix", showNetflix.ToString());

			SetSetting(this, "showCredits", showCredits.ToString());

			SetSetting(this, "showAirDate", showAirDate.ToString());

			SetSetting(this, "showStarRating", showStarRating.ToString());

			SetSetting(this, "UseChannelIcons", useChannelIcons.ToString());

			SetSetting(this, "playlistExtnesion", playlistExtension);

			SetSetting(this, "chnlIconH", channelIconHeight);

			SetSetting(this, "chnlIconW", channelIconWidth);
			
			SetSetting(this, "autologinNetworks", autologinNetworks);

			SaveToFile();
		}

	    public string[] ParseAutologinNetworks() {
	    
			ArrayList invalidNetworks = new ArrayList();
			autologinNets = new IPList();
	    
			// An empty string yields an empty IPList and no invalid entries.
			if (autologinNetworks.Length > 0) {
				foreach(string autologinNetwork in autologinNetworks.Split(',')) {
				if (autologinNetwork.ToLower() == "none")
						continue;
			    
					// An exception from the integer conversion or from IPList.Add marks only this
					// entry invalid, and parsing continues with the next one.
					try {
					 	string[] ipAndPrefixLength = autologinNetwork.Split('/');
					 	if (ipAndPrefixLength.Length == 1)
							autologinNets.Add(ipAndPrefixLength[0]);
					 	else if (ipAndPrefixLength.Length == 2) {
                			 if (ipAndPrefixLength[1].Split('.').Length == 1)
							autologinNets.Add(ipAndPrefixLength[0], Convert.ToInt32(ipAndPrefixLength[1]));
						  else if(ipAndPrefixLength[1].Split('.').Length == 4)
							autologinNets.Add(ipAndPrefixLength[0], ipAndPrefixLength[1]);
						  else
							invalidNetworks.Add(autologinNetwork);
						}else 
							invalidNetworks.Add(autologinNetwork);
					}
					catch{ invalidNetworks.Add(autologinNetwork); }
				}
			}

		    return (string[]) invalidNetworks.ToArray(typeof(string));

		}

	    
	    /// <summary>
	    /// Built once and cached in the static field. It needs HttpContext.Current, so the first
	    /// call must come during a request.
	    /// </summary>
	    public String GetVersionToolTip()
	    {
		if( versionToolTip == null )
		{
		    Assembly assembly = Assembly.GetExecutingAssembly();
		    
		    // Index 0 assumes the assembly carries an AssemblyConfigurationAttribute; without one,
		    // this line throws.
		    string configuration = ((AssemblyConfigurationAttribute)assembly.GetCustomAttributes(typeof(AssemblyConfigurationAttribute),false)[0]).Configuration;
		    
		    // ToString(2) keeps only the major and minor parts, for example 2.1.
		    string version = assembly.GetName().Version.ToString(2);
		    
		    XmlDocument changelog = new XmlDocument();
		    changelog.Load( HttpContext.Current.Server.MapPath("~/public/ChangeLog.xml"));
		    string lastRevision = changelog.SelectSingleNode("/changelog/@commit_revision").Value;
		    // Splitting on spaces and dollar signs makes element 2 the third token. For "$Rev: 123
		    // $" the parts are "", "Rev:", "123" and "", so 123 is appended.
		    string [] lastRevisionSplit = lastRevision.Split(new char[] {' ', '$'});
		    
		    versionToolTip = "GB-PVR web server, " + configuration + ", version: " + version + "." + lastRevisionSplit[2];
		}
		
		return versionToolTip;
	    }

		/// <summary>
		/// This method reads the given setting from the current section configuration group.
		/// </summary>
		/// <param name="moduleObject">Asembly where we read configuration settings from.</param>
		/// <param name="settingName">This is the id of the setting we are looking for in the XML structure.</param>
		public string GetSetting(object moduleObject, string settingName)
		{
			// The module key is the name of the assembly that defines the object's type; every
			// call in this class passes this, so all these settings share one element.
			String moduleName = moduleObject.GetType().Assembly.GetName().Name;
			Logger.Verbose("RecorderHelperConfig: GetSetting(" + moduleName + ", " + settingName + ")");
			// The file is loaded only on the first call; later calls reuse the cached document, so
			// later changes to the file on disk are not seen.
			LoadFromFile(/*reload*/false);
			XmlNode modulePrefs = (XmlNode)globalSettings[moduleName];
			if( modulePrefs == null )
				return null;

			// settingName is used as an XPath expression relative to the module element, so it
			// must be a valid child element name.
			XmlNode setting = modulePrefs.SelectSingleNode(settingName);
			if( setting == null )
				return null;

			return setting.InnerText;
		}

		/// <summary>
		/// This method saves the given setting to the current section configuration group.
		/// </summary>
		/// <param name="moduleObject">Assembly where we save configuration settings to.</param>
		/// <param name="settingName">This is the id of the setting we are looking for in the XML structure.</param>
		/// <param name="value">This is the value we are saving for the given setting.</param>
		public void SetSetting(object moduleObject, string settingName, string value)
		{
			String moduleName = moduleObject.GetType().Assembly.GetName().Name;
			Logger.Verbose("RecorderHelperConfig: SetSetting(" + moduleName + ", " + settingName + ")");
			// Missing module and setting elements are created in configWeb, so the first Save
			// after an absent or empty file builds the whole tree.
			XmlNode modulePrefs = (XmlNode)globalSettings[moduleName];
			if( modulePrefs == null ) {
				modulePrefs = configWeb.CreateElement(moduleName);
				globalSettings[moduleName] = modulePrefs;
			}

			XmlNode setting = modulePrefs.SelectSingleNode(settingName);
			if( setting == null ) {
				setting = configWeb.CreateElement(settingName);
				modulePrefs.AppendChild(setting);
			}
			setting.InnerText = value;
		}

		/// <summary>
		/// Saves the current configuration information.
		/// </summary>
		public void SaveSettings()
		{
			SaveToFile();
		}
		
		/// <summary>
		/// This method loads the configuration settings from the configuration XML file.
		/// </summary>
		/// <param name="reload">Set [true] if we want to reload the configuration settings
		/// from the configuration XML file.</param>
		void LoadFromFile(bool reload) {
			// Returns early when a document is already loaded and reload is false; only reload
			// true reads the file again.
			if( !reload && configWeb != null )	// no need to reload
				return;

			Logger.Verbose("RecorderHelperConfig: LoadFromFile()");

			configWeb = new XmlDocument();
			// A missing file leaves an empty document and so an empty globalSettings; every
			// GetSetting then returns null and the defaults stand.
			if( File.Exists(GetWebConfigFileName()) )
				configWeb.Load(GetWebConfigFileName());
			
			globalSettings = new HybridDictionary();
			foreach( XmlNode moduleTag in configWeb.SelectNodes("settings/globalSettings/*") )
				globalSettings[moduleTag.Name] = moduleTag;
		}

		/// <summary>
		/// This method saves the configuration settings in the configuration XML file.
		/// </summary>
		void SaveToFile()
		{
			Logger.Verbose("RecorderHelperConfig: SaveToFile()");
	    
			// Clears the document and rebuilds it as settings/globalSettings, then moves the
			// module nodes under it. RemoveAll detaches those nodes but keeps their child
			// settings.
			configWeb.RemoveAll();
			configWeb.AppendChild(configWeb.CreateXmlDeclaration("1.0", "UTF-8", null));
			XmlNode result = configWeb.CreateElement("settings");
			configWeb.AppendChild(result);
			XmlNode globalSettingsNode = configWeb.CreateElement("globalSettings");
			result.AppendChild(globalSettingsNode);
	    
			// Sorting the module names gives the saved file a stable element order.
			ArrayList moduleKeys = new ArrayList(globalSettings.Keys);
			moduleKeys.Sort();
	    
			foreach( string moduleName in moduleKeys )
				globalSettingsNode.AppendChild((XmlNode)globalSettings[moduleName]);
			
			configWeb.Save(GetWebConfigFileName());
		}

		private string GetWebConfigFileName()
		{
			// Computed once per instance, so the registry is read only on the first call.
			if( webConfigFileName == null )
				webConfigFileName = Path.Combine(GetInstallDir(), "config-web.xml");

			return webConfigFileName;
		}

		/// <summary>
		/// Get install dir for GB-PVR backend to access places such as config-web.xml.
		/// It will try registry, GBPVR installer will normally write to this location on [x86] machines.
		/// </summary>
		public string GetInstallDir()
		{
			// Fallback path, used when the registry value cannot be read.
			string GBInstalldir = @"c:\program files\solridor\gbpvr\";

			try {
				// If the key is missing, OpenSubKey returns null and the GetValue call throws. The
				// catch logs the error, and the fallback path is returned.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\solridor\")) {
					string RegInstalldir = (string)key.GetValue("GBPVR InstallDir");
					if (RegInstalldir != null)
						GBInstalldir = RegInstalldir;
				}
			}
			catch (Exception ex) {
				Logger.Error("Error reading install location from registry: " + ex.ToString());
			}

			return GBInstalldir;
		}

	}
} // namespace
