/*
 * Integration tests for the status and settings pages of the shared site. `Info.aspx` is checked
 * against values read directly from the site's database (disk, recording, tuner, guide and
 * transcode lines); `Admin.aspx` for requiring sign-in, its helper buttons and saving; and
 * `ColorCoding.aspx` with its stylesheet. Tests that change the database or settings put back the
 * values other tests expect, in `finally`.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace gbweb.Tests
{
	[Collection("site")]
	public class StatusTests
	{
		readonly Site site;
		readonly Browser browser;

		public StatusTests(Site site)
		{
			this.site = site;
			browser = new Browser(site);
		}

		[Fact]
		public void InfoShowsDisksLogCountsTunersGuideDataAndTranscodes()
		{
			browser.Get("Info.aspx");
			// Two disk lines are expected, each with total and free sizes and a free percentage
			// with two decimals.
			Assert.Equal(2, Regex.Matches(browser.Text, "/ \\d+\\.\\d [KMGT]?B Total, \\d+\\.\\d [KMGT]?B Free, \\d+\\.\\d\\d% Free").Count);
			Assert.Matches("id=\"imgRecordingUsedSystem\" [^>]*width=\"\\d+\" title=\"[\\d.]+ [KMGT]?B Used \\(System\\), [\\d.]+%\"", browser.Html);
			Assert.Matches("id=\"imgBufferFree\" [^>]*width=\"\\d+\" title=\"[\\d.]+ [KMGT]?B Free, [\\d.]+%\"", browser.Html);
			Assert.Matches("<a id=\"hlLogFile\" href=\"download.ashx/-1,1\">[^<]+\\.log</a>", browser.Html);

			string[] names = { "Pending", "In Progress", "Available", "Failed", "Conflict", "Reoccurring", "Deleted" };
			// The status value for each label in `names`. Conflict is 5 and Reoccurring is 4,
			// while the page lists Conflict first.
			int[] statuses = { 0, 1, 2, 3, 5, 4, 6 };
			// Builds the same comma-separated line the page shows, for example "3 Pending, 1 In
			// Progress, ...", from counts taken directly from the database.
			string counts = string.Join(", ", statuses.Select((status, i) => site.Sql("select count(*) from RECORDING_SCHEDULE where status = " + status)[0] + " " + names[i]));
			Assert.Contains(counts, browser.Text);

			Assert.Contains("Tuner 1 Idle Tuner 2 Live TV (live1.mpg) Capture Source #3 Recording Harbour Lights", browser.Text);
			DateTime last = DateTime.Parse((string)site.Sql("select max(start_time) from PROGRAMME")[0]);
			// The day count is rounded to a whole number, measured from today's midnight to the
			// last programme start.
			Assert.Contains("You have guide data until " + last.ToShortDateString() + " (" + (last - DateTime.Today).TotalDays.ToString("0") + " days)", browser.Text);
			Assert.Matches("Quiz Night_\\d{8}_\\d{4} : 42% Complete", browser.Text);
		}

		[Fact]
		public void LiveTVTunerLinksToAPlaylistOfItsFile()
		{
			browser.Get("Info.aspx");
			Assert.Contains("<a href=\"download.ashx/-3,0?1\" >Live TV (live1.mpg)</a>", browser.Html);
			browser.Get("download.ashx/-3,0?1");
			// The third non-empty line of the playlist is the stream URL. A new `Browser` requests
			// it without cookies.
			string url = browser.Html.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[2];
			Browser player = new Browser(site);
			player.Get(url);
			Assert.Equal(File.ReadAllBytes(Path.Combine(site.InstallDir, "LiveTV", "live1.mpg")), player.Body);
		}

		[Fact]
		public void TranscodeLineCapsAtAHundredAndSaysWhenThereIsNone()
		{
			try
			{
				// A percentage above 100 must be shown as 100.
				site.Sql("update TRANSCODE_QUEUE set percentage = 150");
				browser.Get("Info.aspx");
				Assert.Matches("Quiz Night_\\d{8}_\\d{4} : 100% Complete", browser.Text);
				// With no queue entry at status 1, the page shows the empty-queue message instead.
				site.Sql("update TRANSCODE_QUEUE set status = 0");
				browser.Get("Info.aspx");
				Assert.Contains("There are currently no files being transcoded", browser.Text);
			}
			finally
			{
				// Restores the 42% and status 1 that the Info test expects.
				site.Sql("update TRANSCODE_QUEUE set percentage = 42, status = 1");
			}
		}

		/// <summary>
		/// Returns the HTML-decoded value of the named input, or null when the tag or its value
		/// attribute is missing.
		/// </summary>
		static string Field(string html, string name)
		{
			return Browser.Attribute(Regex.Match(html, "<input[^>]*name=\"" + name + "\"[^>]*>").Value, "value");
		}

		[Fact]
		public void AdminIsForANamedUserAndItsButtonsFillTheirFields()
		{
			browser.Get("Admin.aspx");
			// Even from the loopback address that signs Manage.aspx in automatically, Admin
			// redirects to the login page.
			Assert.Contains("/Login.aspx?ReturnUrl=%2fAdmin.aspx", browser.Url);
			Assert.Contains("id=\"LoginButton\"", browser.Html);

			browser.Login("admin", "pvrweb", "Admin.aspx");
			Assert.EndsWith("/Admin.aspx", browser.Url);
			Assert.Equal("120", Field(browser.Html, "txtMinuteSpan"));
			Assert.Equal("m3u", Field(browser.Html, "playlistExtension"));
			Assert.Contains("<option selected=\"selected\" value=\"default\">default</option>", browser.Html);
			Assert.Contains("(listings with ratings found)", browser.Text);
			Assert.Contains("(zap database found)", browser.Text);

			// The posted 40 and 60 must be cleared by the `sizeDefault` button.
			browser.PostBack("sizeDefault", "txtChnlIconH", "40", "txtChnlIconW", "60");
			Assert.Equal(new[] { "", "" }, new[] { Field(browser.Html, "txtChnlIconH"), Field(browser.Html, "txtChnlIconW") });
			browser.PostBack("hlAutologinNone");
			Assert.Equal("none", Field(browser.Html, "txtAutologinList"));
			browser.PostBack("hlAutologinInternal");
			Assert.Equal(SignInTests.InternalNetworks, Field(browser.Html, "txtAutologinList"));
		}

		[Fact]
		public void AdminSavesSettingsThatThePagesAndANewSettingsUse()
		{
			try
			{
				// The autologin list mixes one valid entry with two invalid ones. The page warns
				// about the invalid ones but saves the text as entered.
				Browser admin = site.SaveSettings("txtMinuteSpan", "60", "playlistExtension", "pls", "UseChannelIcons", "on",
					"txtAutologinList", "127.0.0.0/8,300.1.1.1,10.0.0.0/255.0.255.0");
				Assert.Contains("WARNING: Invalid ranges: 300.1.1.1,10.0.0.0/255.0.255.0", admin.Text);

				string saved = File.ReadAllText(Path.Combine(site.InstallDir, "config-web.xml"));
				Assert.Contains("<minuteSpan>60</minuteSpan>", saved);
				// A new `Settings` reads config-web.xml from the install dir found through the
				// registry path that `Site` set.
				Settings settings = new Settings();
				Assert.Equal(60, settings.minuteSpan);
				Assert.Equal("pls", settings.playlistExtension);
				Assert.True(settings.useChannelIcons);
				Assert.Equal("127.0.0.0/8,300.1.1.1,10.0.0.0/255.0.255.0", settings.autologinNetworks);

				browser.Get("Guide.aspx");
				// Integer division by 2: four or five header cells are expected, once the span is
				// 60 minutes.
				Assert.Equal(2, Regex.Matches(browser.Html, "class=\"header\" colspan=").Count / 2);
				Assert.Contains("<img title=\"7 - Cinema Seven\" src=\"download.ashx/-5,1?Cinema Seven.png\" />", browser.Html);
				// The recording with status 1 (In Progress) now gets a playlist with the ".pls"
				// extension.
				browser.Get("download.ashx/" + site.Sql("select oid from RECORDING_SCHEDULE where status = 1")[0] + ",0");
				Assert.EndsWith(".pls\"", browser.Headers["Content-Disposition"]);
			}
			finally
			{
				// A null for UseChannelIcons leaves the checkbox out of the post, which unchecks
				// it.
				site.SaveSettings("txtMinuteSpan", "120", "playlistExtension", "m3u", "UseChannelIcons", null, "txtAutologinList", SignInTests.InternalNetworks);
			}
		}

		[Fact]
		public void ColorCodingShowsTheStatusColours()
		{
			browser.Get("ColorCoding.aspx");
			Assert.Matches("<div id=\"\\w*header\" class=\"colorcoding\">", browser.Html);
			foreach (string status in new[] { "pending", "inprogress", "available", "failed", "conflict", "recorded", "deleted" })
				Assert.Contains("class=\"listingr " + status + "\"", browser.Html);
			// Follows the page's own stylesheet link, a relative path under the default theme, to
			// check that the status classes are defined.
			browser.Get(Regex.Match(browser.Html, "href=\"(themes/default/styles.css)\"").Groups[1].Value);
			Assert.Contains(".inprogress {", browser.Html);
		}
	}
}
