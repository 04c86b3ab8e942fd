/*
 * Drives the web site's listings pages (Guide, Details, Credits, Search and SearchResults) through
 * a Browser and checks both the HTML and the rows that each action leaves in the schedule
 * database, read back with site.Sql. Each test picks its programme with Programme(), which skips
 * any programme already in RECORDING_SCHEDULE. Because of that, tests sharing the site's data
 * don't trip over rows that other tests have scheduled. HeaderTimes and Titles pull the guide's
 * column times and the programme titles out of the raw HTML, and Results builds on Titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace gbweb.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, so tests that post schedules never
	/// run at the same time.
	/// </summary>
	[Collection("site")]
	public class ListingsTests
	{
		/// <summary>
		/// Keeps only programmes more than an hour ahead in local time that no RECORDING_SCHEDULE
		/// row points at, so a test never picks a programme that an earlier test has already
		/// scheduled.
		/// </summary>
		const string Upcoming = " and start_time > datetime('now', 'localtime', '+1 hour') and oid not in (select programme_oid from RECORDING_SCHEDULE where programme_oid is not null)";
		readonly Site site;
		readonly Browser browser;

		public ListingsTests(Site site)
		{
			this.site = site;
			browser = new Browser(site);
		}

		/// <summary>
		/// The condition is pasted into the SQL as is, so it must be a valid SQLite expression over
		/// PROGRAMME. Of the matches, the earliest by start time is taken.
		/// </summary>
		int Programme(string where)
		{
			return Convert.ToInt32(site.Sql("select oid from PROGRAMME where " + where + Upcoming + " order by start_time limit 1")[0]);
		}

		static List<string> HeaderTimes(string html)
		{
			// The optional group skips a link, span and div that may come before the time in a
			// header cell. Group 1 is the time text, for example "18:30".
			return Regex.Matches(html, "class=\"header\" colspan=\"\\d+\"[^>]*>(?:<a[^>]*><span>[^<]*</span></a><div[^>]*>)?([0-9:]+)")
				.Cast<Match>().Select(m => m.Groups[1].Value).ToList();
		}

		static List<string> Titles(string html)
		{
			// The title ends at the first "<" or ":", so "Garden Hour: Winter Beds" gives "Garden
			// Hour".
			return Regex.Matches(html, "\\);return false;\"><b>([^<:]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
		}

		[Fact]
		public void GuideShowsTheWindowMovesAndFilters()
		{
			browser.Get("Guide.aspx");
			List<string> times = HeaderTimes(browser.Html);
			// Four distinct times, each found twice, for eight header cells.
			Assert.Equal(new[] { 4, 8 }, new[] { times.Distinct().Count(), times.Count });
			DateTime start = DateTime.Parse(times[0]);
			Assert.Contains("listingr pending", browser.Html);
			Assert.Contains("SearchResults.aspx?listChannels=7", browser.Html);
			Assert.Matches("<a href=\"Details.aspx\\?id=\\d+\" onclick=\"EditPop\\(this.href,'Add2'\\);return false;\">", browser.Html);

			browser.PostBack(Regex.Match(browser.Html, "__doPostBack\\(&#39;([^&]*viewrightbutton)").Groups[1].Value);
			// The right arrow moves the window by two hours, so a guide starting at 18:00 should
			// start at 20:00 afterwards.
			Assert.Equal(start.AddMinutes(120).ToString("HH:mm"), HeaderTimes(browser.Html)[0]);
			browser.PostBack(Regex.Match(browser.Html, "__doPostBack\\(&#39;([^&]*viewleftbutton)").Groups[1].Value);
			// The left arrow must bring back exactly the first view.
			Assert.Equal(times[0], HeaderTimes(browser.Html)[0]);

			// The fourth date in the jump list, so the jump leaves the current day.
			string date = Regex.Matches(browser.Html, "<option[^>]*value=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList()[3];
			browser.PostBack("GoButton", "dateJump", date, "timeJump", "20:00");
			Assert.Equal("20:00", HeaderTimes(browser.Html)[0]);
			Assert.Contains(DateTime.Parse(date).ToLongDateString(), browser.Text);

			// After filtering by genre, only the two Sports titles may remain, and at least one
			// must be shown.
			browser.PostBack("genreList", "genreList", "Sports");
			Assert.NotEmpty(Titles(browser.Html));
			Assert.All(Titles(browser.Html), title => Assert.Contains(title, new[] { "Match of the Week", "Racing Today" }));
		}

		[Fact]
		public void DetailsShowTheProgrammeAndItsZapLines()
		{
			browser.Get("Details.aspx?id=" + Programme("name = 'The Long Road'"));
			Assert.Contains("The Long Road", browser.Text);
			Assert.Contains("Two brothers cross the country by car. Rated: PG Genres: Drama, Movie Movie Release Year: 1998 Star Rating: ***+", browser.Text);
			Assert.Contains("Unique ID: MV000301.0000", browser.Text);
			Assert.Contains("<option selected=\"selected\" value=\"Medium\">", browser.Html);

			// a movie with no release year or star rating in the zap database
			site.Sql("update ProgramData set year_released = null, star_rating = null where program_id like 'MV000302%'", "zapdb.mdb");
			browser.Get("Details.aspx?id=" + Programme("name = 'Night Train'"));
			site.Sql("update ProgramData set year_released = 2004, star_rating = '**' where program_id like 'MV000302%'", "zapdb.mdb");
			Assert.Contains("A thriller on the last train home. Rated: R Genres: Movie, Thriller Unique ID: MV000302", browser.Text);

			// Of the Garden Hour episodes, only odd oids are allowed: these are the ones expected
			// to show the subtitle Winter Beds and the Repeat mark.
			browser.Get("Details.aspx?id=" + Programme("name = 'Garden Hour' and oid % 2 = 1"));
			Assert.Contains("Winter Beds", browser.Text);
			Assert.Matches("Rated: TV-G Genre: Home Original Air Date: 2019-03-\\d\\d \\(Repeat\\)", browser.Text);
		}

		[Fact]
		public void DetailsRecordOnceAtTheChosenQuality()
		{
			int oid = Programme("name = 'Quiz Night'");
			browser.Get("Details.aspx?id=" + oid);
			browser.PostBack("lnkRecordCancel", "quality", "Low");
			Assert.Contains("reloadAndClose();", browser.Html);
			// The two selects give one value each: status 0 is pending, and quality 2 is Low, the
			// third Quality value.
			Assert.Equal(new object[] { 0L, 2L }, site.Sql("select status from RECORDING_SCHEDULE where programme_oid = " + oid
				+ " union all select quality from RECORDING_SCHEDULE where programme_oid = " + oid));
		}

		[Fact]
		public void DetailsOfARecordingShowItAndCancelDeletesIt()
		{
			// The first recording with status 2 (available). Its file must exist at this point so
			// that the later check for deletion means something.
			long rid = (long)site.Sql("select oid from RECORDING_SCHEDULE where status = 2 order by oid limit 1")[0];
			string file = (string)site.Sql("select filename from RECORDING_SCHEDULE where oid = " + rid)[0];
			browser.Get("Details.aspx?id=" + site.Sql("select programme_oid from RECORDING_SCHEDULE where oid = " + rid)[0] + "&rid=" + rid);
			Assert.Contains("Quality: High", browser.Text);
			Assert.Contains("Delete Recording", browser.Text);
			Assert.Contains("href=\"download.ashx/" + rid + ",0\"", browser.Html);

			browser.PostBack("lnkRecordCancel");
			Assert.Contains("reloadAndClose();", browser.Html);
			// Status 6 is deleted, and the file on disk must be gone too.
			Assert.Equal(6L, site.Sql("select status from RECORDING_SCHEDULE where oid = " + rid)[0]);
			Assert.False(System.IO.File.Exists(file));

			// Reloading the same rid now offers recording again. Scheduling it must add a second,
			// pending row (status 0) next to the deleted one, not revive the deleted row.
			browser.Get(browser.Url);
			Assert.Contains("Record This Episode", browser.Text);
			browser.PostBack("lnkRecordCancel", "quality", "Low");
			Assert.Contains("reloadAndClose();", browser.Html);
			Assert.Equal(new object[] { 6L, 0L }, site.Sql("select status from RECORDING_SCHEDULE where programme_oid = (select programme_oid from RECORDING_SCHEDULE where oid = " + rid + ") order by oid"));
		}

		/// <summary>
		/// A rule row has no programme, and its filename column holds the title. The newest such
		/// row is taken, in case an earlier run or test left one.
		/// </summary>
		long Rule(string title)
		{
			// The title is pasted into the SQL inside quotes, so it must not contain a quote.
			return (long)site.Sql("select oid from RECORDING_SCHEDULE where programme_oid is null and filename = '" + title + "' order by oid desc limit 1")[0];
		}

		[Fact]
		public void DetailsRecordASeriesOnTheChosenDays()
		{
			// strftime('%w') counts from Sunday as 0, so '1' picks a Monday.
			int monday = Programme("name = 'Evening News' and strftime('%w', start_time) = '1'");
			browser.Get("Details.aspx?id=" + monday);
			// The checkboxes count from Monday ($0) to Sunday ($6), but the days mask uses Sunday
			// as bit 0. Monday plus Sunday is therefore 2 + 1 = 3.
			browser.PostBack("lnkRecordCancel", "quality", "Medium", "radioTime", "thisTime", "radioDay", "days",
				"checkedDays$0", "Monday", "checkedDays$6", "Sunday", "keepRecordings", "");
			Assert.Contains("reloadAndClose();", browser.Html);
			long rule = Rule("Evening News");
			// Expected values, in this order: days mask 3, keep 0 for an empty keep field, and
			// quality 1 for Medium.
			Assert.Equal(new object[] { 3L, 0L, 1L }, site.Sql("select days from RECORDING_SCHEDULE where oid = " + rule
				+ " union all select keep from RECORDING_SCHEDULE where oid = " + rule + " union all select quality from RECORDING_SCHEDULE where oid = " + rule));
			string slot = (string)site.Sql("select time(start_time) from PROGRAMME where oid = " + monday)[0];
			// With thisTime, every recording the rule creates starts at the Monday programme's
			// time of day, and only on Sundays ("0") or Mondays ("1").
			Assert.Equal(new object[] { slot }, site.Sql("select distinct time(start_time) from RECORDING_SCHEDULE where rule_oid = " + rule));
			Assert.Equal(new object[] { "0", "1" }, site.Sql("select distinct strftime('%w', start_time) from RECORDING_SCHEDULE where rule_oid = " + rule + " order by 1"));

			int cartoon = Programme("name = 'Space Cadets'");
			browser.Get("Details.aspx?id=" + cartoon);
			browser.PostBack("lnkRecordCancel", "quality", "LiveTV", "radioTime", "anyTime", "radioDay", "thisDay", "keepRecordings", "three");
			Assert.Contains("reloadAndClose();", browser.Html);
			rule = Rule("Space Cadets");
			// With thisDay, the mask has only the bit of the programme's weekday: a Wednesday
			// ('3') gives 1 << 3 = 8.
			long day = 1L << Convert.ToInt32(site.Sql("select strftime('%w', start_time) from PROGRAMME where oid = " + cartoon)[0]);
			Assert.Equal(new object[] { day, 0L, 0L }, site.Sql("select days from RECORDING_SCHEDULE where oid = " + rule
				+ " union all select keep from RECORDING_SCHEDULE where oid = " + rule + " union all select quality from RECORDING_SCHEDULE where oid = " + rule));
			// With anyTime, the rule is stored at this fixed date, which has no time slot. Its
			// recordings must then fall at more than one time of day.
			Assert.Equal("2001-01-01 00:00:00", site.Sql("select start_time from RECORDING_SCHEDULE where oid = " + rule)[0]);
			Assert.True((long)site.Sql("select count(distinct time(start_time)) from RECORDING_SCHEDULE where rule_oid = " + rule)[0] > 1);
		}

		[Fact]
		public void DetailsSayWhenTheRecordingFailed()
		{
			browser.Get("Details.aspx?id=" + Programme("name = 'Kitchen Rescue'"));
			// Days is chosen but no day is ticked. The page must report the failure and stay open
			// instead of closing the popup.
			browser.PostBack("lnkRecordCancel", "radioTime", "anyTime", "radioDay", "days");
			Assert.Contains("Recording Failed!", browser.Text);
			Assert.DoesNotContain("reloadAndClose();", browser.Html);
		}

		[Fact]
		public void CreditsListCastAndCrewByRole()
		{
			browser.Get("Credits.aspx?id=" + Programme("name = 'The Long Road'"));
			// The role headings come first and the names after them, in the order given here.
			Assert.Contains("Actors Directors Exec. Producers Producers Writers Guest Stars Hosts Anna Berg Marc Delmar Iris Vance Ruth Iles Ben Okafor Lena Ostrova Tom Hale", browser.Text);
			Assert.Contains("onclick=\"EditPop2(this,'IMDB');return false;\"", browser.Html);

			browser.Get("Credits.aspx?id=" + Programme("name = 'Garden Hour'"));
			Assert.Contains("No Credits Available", browser.Text);
		}

		[Fact]
		public void SearchOpensTheResultsOfItsCriteria()
		{
			browser.Get("Search.aspx");
			// The channel list of the search form has four options.
			Assert.Equal(4, Regex.Matches(Regex.Match(browser.Html, "<select[^>]*listChannels.*?</select>", RegexOptions.Singleline).Value, "<option").Count);
			Assert.Contains("<option value=\"Sports\">Sports</option>", browser.Html);

			// The keyword is given in capitals, so the title match must ignore case. Channel 7
			// then narrows the results to Night Train.
			browser.PostBack("hlSubmit", "textKeyWord", "TRAIN", "checkTitle", "on", "listChannels", "7");
			Assert.Contains("<title>Search Results</title>", browser.Html);
			Assert.NotEmpty(Titles(browser.Html));
			Assert.All(Titles(browser.Html), title => Assert.Equal("Night Train", title));
		}

		List<string> Results(string query)
		{
			browser.Get("SearchResults.aspx?" + query);
			// Distinct and sorted, so the asserts don't depend on how many airings there are or on
			// the order of the rows.
			return Titles(browser.Html).Distinct().OrderBy(title => title).ToList();
		}

		[Fact]
		public void SearchResultsFilterByEachCriterion()
		{
			Assert.Equal(new[] { "Match of the Week", "Racing Today" }, Results("listChannels=9"));
			Assert.Equal(new[] { "Night Train", "The Long Road" }, Results("textMinLength=100"));
			Assert.Equal(new[] { "Harbour Lights", "Kitchen Rescue", "Space Cadets" }, Results("textMaxLength=30"));
			Assert.Equal(new[] { "Match of the Week" }, Results("textMinLength=90&textMaxLength=90&genreList=Sports&checkTitle=on&textKeyWord=week"));
			// checkTitle matches part of a title, while matchTitle needs the whole title. This is
			// why "night" alone finds nothing, but "night train" does.
			Assert.Equal(new[] { "Night Train", "Quiz Night" }, Results("checkTitle=on&textKeyWord=night"));
			Assert.Empty(Results("matchTitle=on&textKeyWord=night"));
			Assert.Equal(new[] { "Night Train" }, Results("matchTitle=on&textKeyWord=night+train"));
			Assert.Equal(new[] { "Garden Hour" }, Results("checkSubtitle=on&textKeyWord=winter"));
			Assert.Equal(new[] { "The Long Road" }, Results("matchUniqueID=on&textKeyWord=mv000301.0000"));

			// A keyword with no field ticked to search in sends the browser back to the search
			// form.
			browser.Get("SearchResults.aspx?textKeyWord=night");
			Assert.EndsWith("/Search.aspx", browser.Url);
		}

		[Fact]
		public void SearchResultsRecordTickedRowsOnceOrAsOneSeriesPerTitle()
		{
			browser.Get("SearchResults.aspx?matchTitle=on&textKeyWord=Night+Train");
			// Each checkbox is named "item" plus the programme oid. Substring(4) below strips
			// "item" to get the oid.
			List<string> boxes = Regex.Matches(browser.Html, "name=\"(item\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
			browser.PostBack("hlRecord", boxes[1], "x", boxes[2], "x", "quality", "Custom1");
			Assert.DoesNotContain("name=\"" + boxes[1] + "\"", browser.Html);
			Assert.DoesNotContain("name=\"" + boxes[2] + "\"", browser.Html);
			Assert.Contains("name=\"" + boxes[3] + "\"", browser.Html);
			// Custom1 is quality 3. The two ticked rows leave the page, while the unticked fourth
			// row stays.
			Assert.Equal(new object[] { 3L, 3L }, site.Sql("select quality from RECORDING_SCHEDULE where programme_oid in (" + boxes[1].Substring(4) + "," + boxes[2].Substring(4) + ")"));

			browser.Get("SearchResults.aspx?matchTitle=on&textKeyWord=Racing+Today");
			boxes = Regex.Matches(browser.Html, "name=\"(item\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
			// Three airings ticked with anyTime must give a single season rule (type 5) for the
			// title, not three. The rule's recordings take every row off the page.
			browser.PostBack("hlRecord", boxes[0], "x", boxes[1], "x", boxes[2], "x", "radioTime", "anyTime");
			Assert.Equal(1L, site.Sql("select count(*) from RECORDING_SCHEDULE where recording_type = 5 and filename = 'Racing Today'")[0]);
			Assert.DoesNotContain("name=\"item", browser.Html);
			Assert.DoesNotContain("Failed to Schedule", browser.Html);
		}

		[Fact]
		public void SearchResultsListWhatFailedToSchedule()
		{
			browser.Get("SearchResults.aspx?matchTitle=on&textKeyWord=Garden+Hour");
			List<string> boxes = Regex.Matches(browser.Html, "name=\"(item\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
			// This time of day, with no day ticked, cannot be scheduled. The option value starts
			// with digits and "@".
			browser.PostBack("hlRecord", boxes[0], "x", "radioTime", "thisTime", "radioDay", "days");
			Assert.Contains("Recordings That Failed to Schedule:", browser.Text);
			Assert.Matches("<select name=\"Recordings\" id=\"Recordings\">\\s*<option value=\"\\d+@Metro One Garden Hour [^\"]*\">Metro One Garden Hour ", browser.Html);

			// A post-back with nothing ticked must still succeed and keep showing the earlier
			// failures.
			browser.PostBack("hlRecord");
			Assert.Equal(200, browser.Status);
			Assert.Contains("Recordings That Failed to Schedule: Metro One Garden Hour", browser.Text);
		}
	}
}
