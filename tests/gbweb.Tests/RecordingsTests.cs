/*
 * Integration tests for the recordings pages and the download handler of the site that `Site`
 * starts. `Manage.aspx` is tested for listing, cancelling, filtering and sorting; `download.ashx`
 * and `Library.aspx` for playlists, raw files, byte ranges, zips, channel icons, the log and
 * folder browsing. Every test shares one running site and its database through the "site"
 * collection, so a test that changes data must leave the other tests' expectations intact. Each
 * test gets a fresh `Browser`, so cookies never carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace gbweb.Tests
{
	[Collection("site")]
	public class RecordingsTests
	{
		readonly Site site;
		readonly Browser browser;

		public RecordingsTests(Site site)
		{
			this.site = site;
			browser = new Browser(site);
		}

		/// <summary>
		/// Returns the lowest oid of RECORDING_SCHEDULE that matches the SQL condition. An empty
		/// result makes the `[0]` index throw.
		/// </summary>
		long Recording(string where)
		{
			return (long)site.Sql("select oid from RECORDING_SCHEDULE where " + where + " order by oid limit 1")[0];
		}

		string Cookie(string name)
		{
			return browser.Cookies[name];
		}

		static List<string> Statuses(string html)
		{
			// Group 2 of the pattern is the status label of each listing cell, one word or two
			// (for example "In Progress"), in page order.
			return Regex.Matches(html, "<td class=\"listing[^\"]* (\\w+)\" valign=\"top\">(\\w+ ?\\w*)<").Cast<Match>().Select(m => m.Groups[2].Value).ToList();
		}

		[Fact]
		public void ManageListsEveryRecordingWithItsButtons()
		{
			browser.Get("Manage.aspx");
			string text = browser.Text;
			foreach (string shown in new[] { "Pending", "In Progress", "Available", "Failed", "Conflict", "Reoccurring", "Quality: Custom 2",
				"Daily 18:00 - 19:00", "Week Days 07:00 - 07:30", "Weekend Days 13:30 - 15:00", "Weekly: Friday 22:00 - 00:00", "Season 5 Drama Harbour Lights" })
				Assert.Contains(shown, text);
			// The status labels must not include "Deleted", because the default filter leaves that
			// status out.
			Assert.DoesNotContain("Deleted", Statuses(browser.Html));
			long available = Recording("status = 2");
			// The oid of the first Available recording (status 2) must appear in the playlist
			// link, with ",0" after it.
			Assert.Contains("<a href=\"download.ashx/" + available + ",0\" class=\"btn-normal-small\"><span>Play Program</span></a>", browser.Html);
			Assert.Matches("<a href=\"public/download.aspx\\?rid=[^\"]*&mode=1\" class=\"btn-normal-small\"><span>Download</span></a>", browser.Html);

			long pending = Recording("status = 0");
			// as a link on another site would have it: without the page's key
			browser.Get("Manage.aspx?cancel=" + pending);
			// The status is still 0 (Pending), so the request without the key changed nothing.
			Assert.Equal(0L, site.Sql("select status from RECORDING_SCHEDULE where oid = " + pending)[0]);
			// Takes the cancel link as the page renders it, with its key and with `&` written as
			// `&amp;`. The match is HTML-decoded before it is requested.
			string cancel = Regex.Match(browser.Html, "Manage.aspx\\?cancel=" + pending + "&amp;key=\\w+(?=\" class)").Value;
			browser.Get(System.Web.HttpUtility.HtmlDecode(cancel));
			// With the key, the recording moves to status 6, the value that StatusTests counts as
			// "Deleted".
			Assert.Equal(6L, site.Sql("select status from RECORDING_SCHEDULE where oid = " + pending)[0]);
			// The page no longer offers a cancel link for that recording.
			Assert.DoesNotContain("href=\"Manage.aspx?cancel=" + pending + "&", browser.Html);
		}

		[Fact]
		public void ManageFiltersByStatusAndKeepsTheFilterInACookie()
		{
			browser.Get("Manage.aspx");
			// The default filter has all sixteen bits set except bit 6, the Deleted status: 65535
			// - 64 = 65471.
			Assert.Equal((0xFFFF - (1 << 6)).ToString(), Cookie("recordingTypeFilter"));
			// Unchecks boxes 0, 1, 3, 4 and 5 and checks box 6. Box 2 stays checked as the page
			// rendered it, and it is also the event target.
			browser.PostBack("recordingTypes$2", "recordingTypes$0", null, "recordingTypes$1", null, "recordingTypes$3", null,
				"recordingTypes$4", null, "recordingTypes$5", null, "recordingTypes$6", "6");
			// Bits 0 to 6 follow the checked boxes and the upper bits are kept: 0xFF80 (65408) + 4
			// + 64 = 65476.
			Assert.Equal((0xFF80 + 4 + 64).ToString(), Cookie("recordingTypeFilter"));
			// A plain GET with no postback must still apply the filter, which comes back from the
			// cookie.
			browser.Get("Manage.aspx");
			Assert.NotEmpty(Statuses(browser.Html));
			// Only statuses 2 and 6 are selected, so only "Available" and "Deleted" rows may
			// appear.
			Assert.All(Statuses(browser.Html), status => Assert.Contains(status, new[] { "Available", "Deleted" }));
			Assert.Contains("Deleted", Statuses(browser.Html));
		}

		[Fact]
		public void ManageSortsByColumnAndReversesOnASecondClick()
		{
			browser.Get("Manage.aspx?sort=status");
			// The clicked column goes to the front of the cookie, and the other columns keep their
			// order after it.
			Assert.Equal("status,datetime,channel,title", Cookie("sortOrder"));
			Assert.Contains("<b>Status</b></a> (asc)", browser.Html);
			List<string> ascending = Statuses(browser.Html);
			// The rendered labels must already be in current-culture order.
			Assert.Equal(ascending.OrderBy(s => s, StringComparer.CurrentCulture).ToList(), ascending);

			browser.Get("Manage.aspx?sort=status");
			// A second click on the column at the front of the cookie marks it "desc" and changes
			// nothing else.
			Assert.Equal("status desc,datetime,channel,title", Cookie("sortOrder"));
			Assert.Contains("<b>Status</b></a> (desc)", browser.Html);
			Assert.Equal(ascending.OrderByDescending(s => s, StringComparer.CurrentCulture).ToList(), Statuses(browser.Html));

			browser.Get("Manage.aspx?sort=title");
			// A different column moves to the front. The earlier column keeps its "desc" behind
			// it, and "title" is taken out of its old place.
			Assert.Equal("title,status desc,datetime,channel", Cookie("sortOrder"));
		}

		[Fact]
		public void PlaylistPointsAtTheAnonymousDownloadWhichStreamsTheFile()
		{
			long rid = Recording("status = 2");
			string file = (string)site.Sql("select filename from RECORDING_SCHEDULE where oid = " + rid)[0];
			// The ",0" form returns a playlist whose file name is taken from the recording's file.
			browser.Get("download.ashx/" + rid + ",0");
			Assert.Equal("attachment; filename=\"" + Path.GetFileNameWithoutExtension(file) + ".m3u\"", browser.Headers["Content-Disposition"]);
			// The playlist lines are separated by CRLF. The third line is the URL of the stream.
			string[] lines = browser.Html.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal("#EXTM3U", lines[0]);
			Assert.Equal("#EXTINF:3600," + Path.GetFileNameWithoutExtension(file), lines[1]);
			Assert.StartsWith("http://127.0.0.1:" + site.Port + "/public/download.aspx?rid=", lines[2]);
			Assert.EndsWith("&mode=1", lines[2]);

			// A new `Browser` has no cookies, so this is an anonymous request. With redirects off,
			// the body must be the file itself and not a redirect page.
			Browser player = new Browser(site);
			player.FollowRedirects = false;
			player.Get(lines[2]);
			Assert.Equal(File.ReadAllBytes(file), player.Body);

			// Alters the rid value by one character, 30 characters after the start of "rid=". The
			// altered link must return an empty body.
			int at = lines[2].IndexOf("rid=") + 30;
			player.Get(lines[2].Substring(0, at) + (lines[2][at] == 'A' ? 'B' : 'A') + lines[2].Substring(at + 1));
			Assert.Empty(player.Body);
		}

		[Fact]
		public void DownloadAnswersAByteRange()
		{
			long rid = Recording("status = 2");
			byte[] file = File.ReadAllBytes((string)site.Sql("select filename from RECORDING_SCHEDULE where oid = " + rid)[0]);
			// The ",1" form returns raw bytes. "100-199" turns into a Range header for bytes 100
			// to 199 inclusive.
			browser.Get("download.ashx/" + rid + ",1", "100-199");
			Assert.Equal(206, browser.Status);
			Assert.Equal("bytes 100-199/" + file.Length, browser.Headers["Content-Range"]);
			// 199 - 100 + 1 = 100 bytes, starting at offset 100 of the file.
			Assert.Equal(file.Skip(100).Take(100).ToArray(), browser.Body);
		}

		[Fact]
		public void DownloadServesLibraryFilesFoldersIconsAndTheLog()
		{
			string music = Path.Combine(site.InstallDir, "Music", "Quiet Hours");
			// -2 serves the library file named in the query, with its path relative to the library
			// roots.
			browser.Get("download.ashx/-2,1?music/Albums/Quiet%20Hours/02%20Low%20Tide.mp3");
			Assert.Equal(File.ReadAllBytes(Path.Combine(music, "02 Low Tide.mp3")), browser.Body);

			// -4 with ",0" builds a playlist of the folder, named after the folder. Each track
			// gets "#EXTINF:0," and an anonymous download URL.
			browser.Get("download.ashx/-4,0?music/Albums/Quiet%20Hours/");
			Assert.Equal("attachment; filename=\"Quiet Hours.m3u\"", browser.Headers["Content-Disposition"]);
			Assert.Equal(new[] { "01 Morning", "02 Low Tide", "03 Lanterns" },
				Regex.Matches(browser.Html, "#EXTINF:0,(.*)\r\n").Cast<Match>().Select(m => m.Groups[1].Value));
			Assert.Equal(3, Regex.Matches(browser.Html, "\r\nhttp://127.0.0.1:" + site.Port + "/public/download.aspx\\?rid=[^\r]*&mode=1\r\n").Count);

			// -4 with ",1" returns the folder as a zip. The entries sit under the folder name, in
			// track order.
			browser.Get("download.ashx/-4,1?music/Albums/Quiet%20Hours/");
			using (ZipArchive zip = new ZipArchive(new MemoryStream(browser.Body)))
			{
				Assert.Equal(new[] { "Quiet Hours/01 Morning.mp3", "Quiet Hours/02 Low Tide.mp3", "Quiet Hours/03 Lanterns.mp3" }, zip.Entries.Select(e => e.FullName));
				using (MemoryStream entry = new MemoryStream())
				{
					zip.Entries[1].Open().CopyTo(entry);
					Assert.Equal(File.ReadAllBytes(Path.Combine(music, "02 Low Tide.mp3")), entry.ToArray());
				}
			}

			// -5 serves channel icons from media/ChannelLogos.
			browser.Get("download.ashx/-5,1?Cinema%20Seven.png");
			Assert.Equal(File.ReadAllBytes(Path.Combine(site.InstallDir, "media", "ChannelLogos", "Cinema Seven.png")), browser.Body);
			// A path that climbs out of the logo folder returns an empty body.
			browser.Get("download.ashx/-5,1?../config.xml");
			Assert.Empty(browser.Body);

			// -1 serves the log as plain text. The pattern expects a timestamped "Verbose" line
			// from reading the gbweb schedule setting.
			browser.Get("download.ashx/-1,1");
			Assert.Equal("text/plain", browser.Headers["Content-Type"]);
			Assert.Matches("\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d Verbose RecorderHelperConfig: GetSetting\\(gbweb, schedule\\)", browser.Html);
		}

		[Fact]
		public void LibraryBrowsesItsRootsFoldersAndMatchingFiles()
		{
			browser.Get("Library.aspx?path=video");
			// `Text` collapses whitespace, so the roots of the video library and the links around
			// them read as one line.
			Assert.Contains("Logout Video Library [Clips] [Movies] Change log", browser.Text);
			Assert.Contains("class=\"videolibrary\"", browser.Html);

			browser.Get("Library.aspx?path=video/Clips");
			Assert.Contains("<a href=\"?path=video\" >[..]</a>", browser.Html);
			Assert.Contains("<a href=\"?path=video/Clips/Holiday\" >[Holiday]</a>", browser.Html);

			browser.Get("Library.aspx?path=music/Albums/Quiet%20Hours");
			Assert.Contains("Music Library - Albums/Quiet Hours", browser.Text);
			// "notes.txt" is in the album folder but is not listed. Only the mp3 files get "[dl]"
			// links and the album buttons.
			Assert.Contains("[dl] 01 Morning.mp3 [dl] 02 Low Tide.mp3 [dl] 03 Lanterns.mp3 Play Album Download Album", browser.Text);
			Assert.DoesNotContain("notes.txt", browser.Text);
			Assert.Contains("<a href=\"download.ashx/-2,0?music/Albums/Quiet Hours/01 Morning.mp3\">01 Morning.mp3</a>", browser.Html);
			Assert.Contains("background=\"download.ashx/-2,1?music/Albums/Quiet Hours/cover.png\"", browser.Html);
			Assert.Contains("href=\"download.ashx/-4,0?music/Albums/Quiet Hours/\"", browser.Html);
			Assert.Matches("id=\"downloadAlbum\" [^>]*href=\"public/download.aspx\\?rid=", browser.Html);

			// A folder with "&" in its name checks that the heading is HTML-encoded and that the
			// link to its subfolder still resolves.
			Directory.CreateDirectory(Path.Combine(site.InstallDir, "Video", "Clips", "Cats & Dogs", "Live"));
			browser.Get("Library.aspx?path=video/Clips/Cats%20%26%20Dogs");
			Assert.Contains("<h2>Video Library - Clips/Cats &amp; Dogs</h2>", browser.Html);
			// Takes the href of the [Live] link as rendered and resolves it against the current
			// URL, as a browser would.
			browser.Get(new Uri(new Uri(browser.Url), Browser.Attribute(Regex.Match(browser.Html, "<a[^>]*>\\[Live\\]").Value, "href")).ToString());
			Assert.Contains("Video Library - Clips/Cats & Dogs/Live [..]", browser.Text);

			// A path that climbs above the library roots must list no files and exactly one folder
			// link.
			browser.Get("Library.aspx?path=music/Albums/../../..");
			Assert.DoesNotContain("class=\"file\"", browser.Html);
			Assert.Single(Regex.Matches(browser.Html, "class=\"folder\"").Cast<Match>());
		}
	}
}
