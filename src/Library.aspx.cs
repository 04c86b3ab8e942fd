/*
 * Renders a browsable media library page. A "path" query value of the form mode/library/subpath
 * maps to a configured folder. The page lists that folder's subfolders as links, the files that
 * match the mode's pattern with download and play links, an optional cover image, and whole-folder
 * play and download links. GetRealPath must run before the root listing, because it loads the
 * mode's name-to-folder table into the session.
 */
using System;
using System.Web;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using GBPVR.Public;

namespace gbweb
{
	public class Library : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Table libraryView;
		protected System.Web.UI.HtmlControls.HtmlTableCell coverArt;
		protected System.Web.UI.HtmlControls.HtmlAnchor playAlbum;
		protected System.Web.UI.HtmlControls.HtmlAnchor downloadAlbum;
		protected Header header;
		
		protected String Mode;
		protected String DisplayPath;

		// Reverse map virtual path to physical path
		static public String GetRealPath(String vpath)
		{
			// At most three parts, so "video/Movies/Action/Film" gives "video", "Movies" and
			// "Action/Film".
			string[] parts = vpath.Split(new char[] { '/' }, 3);
			string mode = CultureInfo.CurrentUICulture.TextInfo.ToTitleCase(parts[0]);

			// The table is cached per session and mode. Config changes take effect only in a new
			// session.
			Hashtable libraryDirs = (Hashtable)HttpContext.Current.Session[mode + "LibraryDirectories"];
			if ( libraryDirs == null )
			{
				// Built-in value used when the mode has no LibraryDirectory setting; it is parsed
				// the same way.
				string myLibraryPath = @"Video~|Music~";
				XmlNode node = Global.Config.SelectSingleNode("/settings/" + mode + "LibraryDirectory");
				if ( node != null )
					myLibraryPath = node.InnerText;

				string[] directories = myLibraryPath.Split('|');
				libraryDirs = new Hashtable();
				foreach ( string part in directories )
				{
					string[] nameValue = part.Split('~');
					// Setting format is "Name~Folder|Name~Folder". Entries without a "~" are
					// skipped, and a repeated name keeps the last folder.
					if ( part.Length > 0 && nameValue.Length > 1 )
						libraryDirs[nameValue[0]] = nameValue[1];
				}
				HttpContext.Current.Session[mode + "LibraryDirectories"] = libraryDirs;
			}

			String containerPath = null;

			// A mode with no library name gives null. An unknown library name also gives null.
			if ( parts.Length == 2 )
				containerPath = (String)libraryDirs[parts[1]];
			else if ( parts.Length == 3 && libraryDirs[parts[1]] != null )
			{
				String basePath = (String)libraryDirs[parts[1]];
				String combinedPath = Path.Combine(basePath, parts[2].Replace('/', Path.DirectorySeparatorChar));
				// The combined path is used only if it stays within the library folder; otherwise
				// the result is null.
				if ( IsInsideFolder(basePath, combinedPath) )
					containerPath = combinedPath;
			}

			return containerPath;
		}

		// Check that a path resolves to the given folder or somewhere below it
		static private bool IsInsideFolder(String basePath, String candidatePath)
		{
			// Both sides are made absolute and compared with trailing separators trimmed and case
			// ignored.
			String root = Path.GetFullPath(basePath.Length == 0 ? "." : basePath)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			String full = Path.GetFullPath(candidatePath.Length == 0 ? "." : candidatePath);

			// Requiring the separator after root means C:\Media2\x does not count as inside
			// C:\Media.
			return String.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
				|| full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		// Work out based on the mode what the regex for those files will be
		static public Regex GetRegex(string mode)
		{
			string reString;
			// The patterns come from settings; any mode other than video or music gets an empty
			// pattern.
			switch (mode.ToLower())
			{
				case "video":
					reString = Global.Settings.videoFiles;
					break;
				case "music":
					reString = Global.Settings.musicFiles;
					break;
				default:
					reString = string.Empty;
					break;
			}
			
			return new Regex(reString, RegexOptions.Compiled | RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// An empty or missing path yields mode "" and the root listing. A bad or unknown path
		/// leaves containerPath null, the listing throws inside the try, and only links already
		/// built are shown.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			playAlbum.Visible = false;
			
			string path = string.Empty;
			if ( Request["path"] != null && Request["path"].Length != 0)
				path = Request["path"];

			string[] url = path.Split(new char[] { '/' }, 3);
			Mode = CultureInfo.CurrentUICulture.TextInfo.ToTitleCase(url[0]);
			Regex mediaRegex = GetRegex(Mode);
			header.ActiveTab = Mode.ToLower() + "library";
			
			string containerPath = GetRealPath(path);
			
			ArrayList allowedDirectories = new ArrayList();
			ArrayList allowedFiles = new ArrayList();
			// Root level: the library names themselves are listed as folders, sorted, from the
			// table GetRealPath just stored.
			if ( url.Length == 1 )
			{
				// Virtual root; add in all Virtual Library paths
				Hashtable libraryDirs = (Hashtable)HttpContext.Current.Session[Mode + "LibraryDirectories"];
				ArrayList libraryKeys = new ArrayList(libraryDirs.Keys);
				libraryKeys.Sort();

				foreach ( string key in libraryKeys )
					allowedDirectories.Add(key);
			}
			else
			{
				if ( url.Length == 2 )
					DisplayPath = " - " + url[1];
				else if ( url.Length == 3 )
					DisplayPath = " - " + url[1] + "/" + url[2];

				try
				{
					// The ".." link to the parent comes first.
					if ( path.Length > 0 ) allowedDirectories.Add("..");

					string[] dirs = Directory.GetDirectories(containerPath);
					Array.Sort(dirs);
					// Only entries whose path already equals its full form are listed.
					foreach ( string thePath in dirs )
						if ( thePath == Path.GetFullPath(thePath) )
							allowedDirectories.Add(Path.GetFileName(thePath));

					string[] files = Directory.GetFiles(containerPath);
					Array.Sort(files);
					foreach ( string thePath in files )
						if ( thePath == Path.GetFullPath(thePath) )
							allowedFiles.Add(Path.GetFileName(thePath));
				}
				catch ( Exception ex )
				{
					Logger.Error(ex.ToString());
				}
			}

			// create a link for each directory
			String joinPath = String.Join("/", url);
			// The trailing slash lets folder and file names be appended directly.
			if ( joinPath.Length > 0 ) 
				joinPath += '/';

			TableCell field;
			foreach ( String folder in allowedDirectories )
			{
				TableRow newRow = new TableRow();
				newRow.CssClass = "tbg";
			
				field = new TableCell();
				field.VerticalAlign = VerticalAlign.Top;
				field.CssClass = "folder";
				if ( folder != ".." )
					containerPath = joinPath + folder;
				else
				{
					// The parent is everything before the last slash, so "video/Movies/Action"
					// goes to "video/Movies" and "video/Movies" goes to "video".
					containerPath = String.Join("/", url);
					containerPath = containerPath.Substring(0, containerPath.LastIndexOf("/"));
				}

				// Slashes are put back after encoding so paths stay readable in the link; the
				// visible name is HTML-encoded.
				field.Text = @"<a href=""?path=" + Server.UrlEncode(containerPath).Replace("%2f", "/") + @""" >[" + Server.HtmlEncode(folder) + @"]</a>";
				newRow.Cells.Add(field);

				libraryView.Rows.Add(newRow);
			}
			
			// create a play link and a download link for each file that matches the mode
			Regex coverRegex = new Regex(Global.Settings.coverFiles, RegexOptions.Compiled | RegexOptions.IgnoreCase);

			string coverFile = null;
			
			foreach ( String file in allowedFiles )
			{
				if ( mediaRegex.IsMatch(file) )
				{
					playAlbum.Visible = true;

					TableRow newRow = new TableRow();
					newRow.CssClass = "tbg";
			
					field = new TableCell();
					field.VerticalAlign = VerticalAlign.Top;
					field.CssClass = "file";
					// Each matching file gets a [dl] link and a link on its name, built with
					// different flags of GetDownloadUrl.
					field.Text = @"<a href=""" + Server.HtmlEncode(Download.GetDownloadUrl(
				true,
				true,
				Download.InternalFiles.LibraryFile,
				joinPath + file)) + @""">[dl]</a> <a href=""" + Server.HtmlEncode(Download.GetDownloadUrl(
				false,
				false,
				Download.InternalFiles.LibraryFile,
				joinPath + file)) + @""">" + Server.HtmlEncode(file) + @"</a> ";
					newRow.Cells.Add(field);

					libraryView.Rows.Add(newRow);
				}

				// Only the first file matching the cover pattern is used, in sorted order; it can
				// also be a media file.
				if ( coverRegex.IsMatch(file) && coverFile == null )
					coverFile = Download.GetDownloadUrl(
						false,
						true,
						Download.InternalFiles.LibraryFile,
						joinPath + file);
			}

			if ( coverFile != null )
				coverArt.Attributes.Add("background", coverFile);
			// Folder-level links appear only when at least one file matched the media pattern.
			downloadAlbum.Visible = playAlbum.Visible;

			if ( playAlbum.Visible )
			{
				playAlbum.HRef = Download.GetDownloadUrl(
					false,
					false,
					Download.InternalFiles.LibraryFolder,
					joinPath);

				downloadAlbum.HRef = Download.GetDownloadUrl(
					true,
					true,
					Download.InternalFiles.LibraryFolder,
					joinPath);
			}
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
