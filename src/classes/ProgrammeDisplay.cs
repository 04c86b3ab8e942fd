/*
 * Builds the HTML for one listing table cell from a programme, a scheduled recording, or both.
 * Site settings choose which extra details appear: description, subtitle, rating, genre, air date,
 * repeat flag, credits and external search links. Whether the extra programme database and its EPG
 * data are available is probed once per process and cached in static flags. The constructor opens
 * that database and Dispose closes it, so each instance should be disposed after the cells are
 * filled. The recording status picks the cell's CSS class when highlighting is on.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI.WebControls;
using Public=GBPVR.Public;

namespace gbweb.classes
{
    public class ProgrammeDisplay : IDisposable
    {
        /// <summary>
        /// The Loaded flags record whether each probe has run, so the result flags are read only
        /// after the first probe. The values are shared by all instances for the life of the
        /// process.
        /// </summary>
        private static bool zapEPGLoaded = false;
        private static bool zapToolsLoaded = false;
        private static bool zapEPG = false;
        private static bool zapTools = false;

        public ProgrammeDisplay()
        {
            // Opens the database only when initialization succeeded. Dispose checks the same
            // cached flag, so opens and closes stay paired.
            if (getZapTools())
            { ZapTools.OpenZapDB(); }
        }

        #region IDisposable Members
        public void Dispose()
        {
            if (getZapTools())
            { ZapTools.CloseZapDB(); }
        }
        #endregion

        #region Programme Display Functions and Methods

        /// <summary>
        /// Runs the EPG check once. Later calls return the cached result even if availability
        /// changes.
        /// </summary>
        private static bool getZapEPG()
        {
            if (!zapEPGLoaded)
            {
                zapEPG = ZapTools.checkZapEPG();
                zapEPGLoaded = true;
            }
            return zapEPG;
        }

        /// <summary>
        /// Initialize runs at most once per process. A failed first attempt is never retried.
        /// </summary>
        private static bool getZapTools()
        {
            if (!zapToolsLoaded)
            {
                zapTools = ZapTools.Initialize();
                zapToolsLoaded = true;
            }
            return zapTools;
        }


        /// <summary>
        /// Fills a listing cell with the programme or scheduled recording
        /// </summary>
        /// <param name="Server"></param>
        /// <param name="colShow"></param>
        /// <param name="programme"></param>
        /// <param name="scheduledRecording"></param>
        /// <param name="highlightRecordedShows"></param>
        public void FillProgrammeDisplay(HttpServerUtility Server, TableCell colShow, Public.Programme programme, Public.ScheduledRecording scheduledRecording, bool highlightRecordedShows)
        {
            Settings Syssettings = Global.Settings;

            string title = string.Empty;
            string subTitle = string.Empty;
            string url = null;
            string target = string.Empty;
            bool haveProgramme = true;
            string description = string.Empty;
            bool coloredBackground = false; // hightlight the cell to show it is being recorded
            string descriptionClass;

            if (scheduledRecording != null)
            {
                // A single-shot recording keeps its programme, if one was given, so that
                // programme's details are still shown. Only a single-shot recording with no
                // programme becomes a plain "Manual Recording" entry with no link and no external
                // search links.
                if (scheduledRecording.getRecordingType() == Public.RecordingType.RECORDINGTYPE_SINGLESHOT)
                {
                    if (programme == null)
                    {
                        title = "Manual Recording";
                        haveProgramme = false;
                    }
                }
                else
                {
                    // A repeating recording is shown by its file name and linked to a title
                    // search. Setting programme to null skips the whole programme-detail block
                    // below.
                    title = scheduledRecording.getFileName();
                    url = "SearchResults.aspx?matchTitle=on&textKeyWord=" + Server.UrlEncode(title);
                    programme = null;
                }
                if (highlightRecordedShows)
                    coloredBackground = true;
            }

            // Reached for a plain programme or for a single-shot recording of a programme.
            if (programme != null)
            {
                bool zapEPG = getZapEPG();
                bool zapTools = getZapTools();

                title = programme.getTitle();

                string moreInfo = string.Empty;
                // When descriptions are on, the subtitle is stored too, so it is also appended to
                // the title later. It fills the description only when the programme has none.
                if (Syssettings.showDescription)
                { 
                    description = programme.getDescription();
                    if (description.Length > 0)
                        description = "<br/><img height=\"4\" src=\"public/t.gif\" border=\"0\"><br/>" + Server.HtmlEncode(description);
                    subTitle = programme.getSubTitle();
                    if (subTitle.Length > 0 && description.Length == 0)
                        description = "<br/><img height=\"4\" src=\"public/t.gif\" border=\"0\"><br/>" + Server.HtmlEncode(subTitle);
                }
                else if (Syssettings.showSubtitle)
                {
                    subTitle = programme.getSubTitle();
                }
                // The spacer goes in whenever any later section could add text. It may therefore
                // be followed by nothing if those sections find no data.
                if (Syssettings.showGenre != "noGenre" || (zapEPG && Syssettings.showRating) || (zapTools && (Syssettings.showRepeat || Syssettings.showCredits)))
                    description += "<br/><img height=\"4\" src=\"public/t.gif\" border=\"0\"><br/> ";

                //Rating & Genre
                if (zapEPG && Syssettings.showRating)
                {
                    string rating = programme.getRating();
                    if ((rating != null) && (rating.Length > 0))
                        moreInfo += "Rated: " + Server.HtmlEncode(rating);
                }
                if (Syssettings.showGenre != "noGenre")
                {
                    ArrayList genres = programme.getGenreList();
                    // Searches repeatedly for "unknown", ignoring case, and removes each hit until
                    // the search returns a negative index. Empty strings are handled the same way
                    // next.
                    int genreID = genres.BinarySearch("unknown", new CaseInsensitiveComparer());
                    while (genreID > -1)
                    { genres.RemoveAt(genreID); genreID = genres.BinarySearch("unknown", new CaseInsensitiveComparer()); }
                    int emptyID = genres.BinarySearch(string.Empty, new CaseInsensitiveComparer());
                    while (emptyID > -1)
                    { genres.RemoveAt(emptyID); emptyID = genres.BinarySearch(string.Empty, new CaseInsensitiveComparer()); }
                    if (genres.Count > 0)
                    {
                        if (moreInfo.Length > 0)
                            moreInfo += "<br>";
                        // "allGenre" lists every remaining genre, with a plural label when there
                        // are several. Any other setting except "noGenre" shows only the first
                        // genre.
                        if (Syssettings.showGenre == "allGenre")
                            moreInfo += "Genre" + (genres.Count > 1 ? "s" : string.Empty) + ": " + Server.HtmlEncode(string.Join(", ", (string[])(genres.ToArray(typeof(string)))));
                        else
                            moreInfo += "Genre: " + Server.HtmlEncode((string)genres[0]);
                    }
                }
                if (zapTools)
                {
                    string UPID = programme.getUniqueProgrammeIdentifier();
                    if (Syssettings.showAirDate || Syssettings.showStarRating)
                    {
                        // By the labels used below, the entries are release year, original air
                        // date and star rating. "0" and "none" mark missing values.
                        string[] ProgramInfo = ZapTools.GetProgramInfo(UPID);
                        if (ProgramInfo.Length > 0)
                            if (UPID.StartsWith("MV"))
                            {
                                if ((Syssettings.showAirDate) && (ProgramInfo[0] != "0"))
                                {
                                    if (moreInfo.Length > 0)
                                        moreInfo += "<br>";
                                    moreInfo += " Movie Release Year: " + Server.HtmlEncode(ProgramInfo[0]) ;
                                }
                                if ((Syssettings.showStarRating) && (ProgramInfo[2] != "none"))
                                {
                                    if (moreInfo.Length > 0)
                                        moreInfo += "<br>";
                                    moreInfo += " Star Rating: " + Server.HtmlEncode(ProgramInfo[2]);
                                }
                            }
                            else if ((Syssettings.showAirDate) && (ProgramInfo[1] != "none"))
                            {
                                if (moreInfo.Length > 0)
                                    moreInfo += "<br>";
                                moreInfo += " Original Air Date: " + Server.HtmlEncode(ProgramInfo[1]);
                            }
                    }
                    if (Syssettings.showRepeat && ZapTools.IsRepeat(UPID))
                    {
                        if (moreInfo.Length > 0)
                            moreInfo += "<br>";
                        moreInfo += "<b> (Repeat)</b>";
                    }
                    if (Syssettings.showCredits)
                    {
                        if (moreInfo.Length > 0)
                            moreInfo += "<br>";
                        // The credits link opens through the page script instead of normal
                        // navigation, because the onclick returns false.
                        moreInfo += "(<a href=\"Credits.aspx?id=" + programme.getOID() + "\" onclick=\"EditPop2(this.href,'Add1');return false;\">Credits</a>)";
                    }
                }

                // Replaces the search URL a repeating recording might have set. Here the title
                // links to the programme details page.
                url = "Details.aspx?id=" + programme.getOID();


                if (scheduledRecording != null)
                {
                    if (highlightRecordedShows)
                       coloredBackground = true;
                    // Adds the recording id so the details page can refer to the scheduled
                    // recording as well.
                    url += "&rid=" + scheduledRecording.getOID();
                }

                // Makes the title link open through the EditPop script instead of navigating.
                target = " onclick=\"EditPop(this.href,'Add2');return false;\"";
                description += moreInfo;
            }
            // haveProgramme is false only for the manual single-shot case. Each external link is
            // put in front of the description, so the second one added ends up first.
            if (haveProgramme)
            {
                if (Syssettings.showNetflix)
                    description = " (<a href=\"http://www.netflix.com/Search?dtl=1&type=title&v1=" + Server.UrlEncode(title) + "\" target=\"_blank\">Netflix</a>)" + description;
                if (Syssettings.showIMDB)
                    description = " (<a href=\"http://www.imdb.com/find?s=tt&q=" + Server.UrlEncode(title) + "\" target=\"_blank\">IMDB</a>)" + description;
            }

            // coloredBackground is set only when scheduledRecording is not null, so the status
            // switch below always has a recording.
            if (coloredBackground)
            {
                switch (scheduledRecording.getRecordingStatus())
                {
                    case Public.RecordingStatus.RECORDINGSTATUS_PENDING:
                        colShow.CssClass = "pending";
                        break;
                    case Public.RecordingStatus.RECORDINGSTATUS_INPROGRESS:
                        colShow.CssClass = "inprogress";
                        break;
                    case Public.RecordingStatus.RECORDINGSTATUS_AVAILABLE:
                        colShow.CssClass = "available";
                        break;
                    case Public.RecordingStatus.RECORDINGSTATUS_FAILED:
                        colShow.CssClass = "failed";
                        break;
                    case Public.RecordingStatus.RECORDINGSTATUS_CONFLICT:
                        colShow.CssClass = "conflict";
                        break;
                    default:   
                        colShow.CssClass = "recorded";
                        break;
                }
                // The highlighted listing class is combined with the status class, and highlighted
                // cells use a different description class.
                colShow.CssClass = "listingr " + colShow.CssClass;
                descriptionClass = "listdescr";
            }
            else
            {
                colShow.CssClass = "listing";
                descriptionClass = "listdesc";
            }

            // Only the raw title and subtitle text are encoded at this point. The description was
            // built from pieces already encoded, plus deliberate markup, so it is not encoded
            // again.
            title = Server.HtmlEncode(title);

            if (subTitle.Length > 0)
            {
                title = title + ": <span class=\"subtitle\">" + Server.HtmlEncode(subTitle) + "</span>";
            }


            title = "<b>" + title + "</b>";

            if (url != null)
            {
                // Without a URL, as for a manual recording, the bold title is shown with no link.
                title = "<a href=\"" + url + "\"" + target + ">" + title + "</a>";
            }

            if (description.Length > 0)
            {
                title = title + "<span class=\"" + descriptionClass + "\">" + description + "</span>";
            }

            colShow.Text = title;
        }

        #endregion
    }
}
