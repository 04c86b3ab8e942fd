/*
 * Serves recordings, library files and folders, the live TV buffer file, the application log and
 * channel icons over HTTP, and builds the URLs that point back at it. An authenticated URL has the
 * form download.ashx/{rid},{0|1}?{path}: ProcessRequest splits the path info into rid and direct
 * flag, URL-decodes the whole query as the path, and passes them to ProcessDownload. A negative
 * rid picks one of the InternalFiles pseudo-files; any other value is looked up as a scheduled
 * recording OID. With direct false a one-entry M3U playlist pointing at an anonymous direct URL is
 * written instead of the file; otherwise the file is streamed, honouring one byte Range, through
 * WriteLargeFileSlowly, and library folders become a multi-entry playlist or an uncompressed zip.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Threading;
using System.IO;
using GBPVR.Public;
using System.Xml;
using System.Text.RegularExpressions;
using System.Web.Caching;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace gbweb
{
    public class Download : IRequiresSessionState, IHttpHandler
    {
        /// <summary>
        /// Turns a FilePath searchstring into a download URL
        /// </summary>
        /// <param name="anon">Will this URL be visited by an anonymous user?</param>
        /// <param name="direct">For playlist emulation, or stuff played through browser, set false.  For real downloads, true.</param>
        /// <param name="internalType">For internal pseudo-files.</param>
        /// <returns></returns>
        public static string GetDownloadUrl(bool anon, bool direct, Download.InternalFiles internalType)
        {
            // The enum is cast to its negative rid so pseudo-files share the rid-based URL format
            // with recordings; for example Log becomes rid -1.
            return GetDownloadUrl(anon, direct, (int)internalType);
        }

        /// <summary>
        /// Turns a FilePath searchstring into a download URL
        /// </summary>
        /// <param name="anon">Will this URL be visited by an anonymous user?</param>
        /// <param name="direct">For playlist emulation, or stuff played through browser, set false.  For real downloads, true.</param>
        /// <param name="internalType">For internal pseudo-files.</param>
        /// <param name="path">Path to file or folder to return.</param>
        /// <returns></returns>
        public static string GetDownloadUrl(bool anon, bool direct, Download.InternalFiles internalType, string path)
        {
            return GetDownloadUrl(anon, direct, (int)internalType, path);
        }

        /// <summary>
        /// Turns a FilePath searchstring into a download URL
        /// </summary>
        /// <param name="anon">Will this URL be visited by an anonymous user?</param>
        /// <param name="direct">For playlist emulation, or stuff played through browser, set false.  For real downloads, true.</param>
        /// <param name="rid">FilePath searchstring RID value</param>
        public static string GetDownloadUrl(bool anon, bool direct, int rid)
        {
            // A null path leaves the path part off the URL entirely.
            return GetDownloadUrl(anon, direct, rid, null);
        }

        /// <summary>
        /// Turns a FilePath searchstring into a download URL
        /// </summary>
        /// <param name="anon">Will this URL be visited by an anonymous user?</param>
        /// <param name="direct">For playlist emulation, or stuff played through browser, set false.  For real downloads, true.</param>
        /// <param name="rid">FilePath searchstring RID value</param>
        public static string GetDownloadUrl(bool anon, bool direct, int rid, string path)
        {
            string url;
            // The anonymous form points at the public page with rid and path run through
            // PublicDownload.Serialize instead of sent as plain values; mode=1 is added only when
            // direct is true.
            if (anon)
            {
                url = @"public/download.aspx?rid=" + PublicDownload.Serialize(rid);
                if (path != null)
                    url += @"&path=" + PublicDownload.Serialize(path);
                if (direct)
                    url += "&mode=1";
            }
            else
            {
                // For example rid 42 with direct true gives download.ashx/42,1, which
                // ProcessRequest splits back on the comma; the path, when given, is the whole
                // query string with no key.
                url = @"download.ashx/" + rid + (direct ? ",1" : ",0");
                if (path != null)
                    url += @"?" + path;
            }
            return url;
        }

        /// <summary>
        /// Bytes per chunk in WriteLargeFileSlowly, which also caps each read at the smaller of
        /// this and the bytes still to send.
        /// </summary>
        private const int buffersize = 500000;
        /// <summary>
        /// Milliseconds slept after each chunk, so a copy runs at no more than about 500000 bytes
        /// per 100 ms, roughly 5,000,000 bytes a second.
        /// </summary>
        private const int bufferdelay = 100;

        /// <summary>
        /// Negative rids that ProcessDownload switches on before falling back to the recording
        /// lookup for any other value.
        /// </summary>
        public enum InternalFiles
        {
            Log = -1,
            LibraryFile = -2,
            LiveTV = -3,
            LibraryFolder = -4,
            ChannelIcon = -5
        }

        public void ProcessRequest(HttpContext context)
        {

            // For a URL built by GetDownloadUrl this is the part after download.ashx, such as
            // /42,1.
            string download = context.Request.PathInfo;
            string path;
            string[] parts;
            int rid;
            bool direct;

            path = download.TrimStart('/');
            parts = path.Split(',');
            // Both parts must be present: path info with no comma makes parts[1] throw, and a
            // non-numeric rid makes Convert.ToInt32 throw.
            rid = Convert.ToInt32(parts[0]);
            direct = (parts[1] == "1");
            // The whole query after '?' is taken as one decoded path, so characters such as '&' or
            // '=' in it stay literal text instead of splitting it into parameters.
            path = HttpUtility.UrlDecode(context.Request.Url.Query.TrimStart('?'));

            ProcessDownload(context.Request, context.Response, direct, rid, path);

        }

        /// <summary>
        /// The handler keeps no instance fields, so ASP.NET may reuse one instance across requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Resolves rid and path to a real file, then either writes a playlist or streams the file;
        /// when no file is found, whether from a failed library lookup, a missing live TV entry, an
        /// icon outside its folder or an unknown OID, it returns without writing anything.
        /// </summary>
        public static void ProcessDownload(HttpRequest Request, HttpResponse Response, bool direct, int rid, string path)
        {
            Schedule schedule = Global.Schedule;
            string file = null;
            string formattype = null;
            // forcedownload chooses attachment over inline and, with direct false, the playlist
            // branch; rangeability decides whether Accept-Ranges and Content-Length are sent. The
            // log clears both, live TV clears only rangeability.
            bool forcedownload = true;
            bool rangeability = true;
            GBPVR.Public.ScheduledRecording sr = null;
            string progexe;

            switch (rid)
            {
                case (int)InternalFiles.Log:
                    // The log lies beside the module that defines ScheduledRecording and is named
                    // after this AppDomain's friendly name plus .log.
                    progexe = typeof(ScheduledRecording).Assembly.GetModules()[0].FullyQualifiedName;
                    progexe = Path.GetDirectoryName(progexe);
                    string logfile = System.AppDomain.CurrentDomain.FriendlyName + ".log";
                    file = Path.Combine(progexe, logfile);
                    formattype = "text/plain";
                    // Because forcedownload is false, the log streams inline even when direct is
                    // false instead of becoming a playlist.
                    forcedownload = false;
                    rangeability = false;
                    break;
                case (int)InternalFiles.LibraryFile:
                    try
                    {
                        // Any failure to map the library path ends the request with nothing
                        // written.
                        file = Library.GetRealPath(path);
                    }
                    catch
                    {
                        return;
                    }
                    break;
                case (int)InternalFiles.LibraryFolder:
                    // handleLibraryFolder writes and ends the response itself; file stays null
                    // here, so the method would return right after the switch.
                    handleLibraryFolder(Request, Response, direct, path);
                    break;
                case (int)InternalFiles.LiveTV:
                    //set the tuner #
                    string[] statuses = Info.GetRecordingService().getTunerStatus();
                    // Here path holds a tuner index; that tuner's status text is matched against
                    // Info.liveTVRegex and its first group names the file inside the configured
                    // LiveTVDirectory.
                    string status = statuses[Convert.ToInt32(path)];
                    Match statusMatch = Info.liveTVRegex.Match(status);
                    XmlNode livetv = Global.Config.SelectSingleNode("/settings/LiveTVDirectory");
                    // Without the config entry or exactly one capture, file stays null and nothing
                    // is sent.
                    if (livetv != null && statusMatch.Captures.Count == 1)
                        file = Path.Combine(livetv.InnerText, statusMatch.Groups[1].ToString());
                    rangeability = false;
                    break;
                case (int)InternalFiles.ChannelIcon:
                    // The folder is made full with a trailing separator, so the StartsWith test
                    // only accepts files inside ChannelLogos; a path such as ..\x.png resolves
                    // into the media folder and leaves file null.
                    string iconFolder = Path.GetFullPath(Path.Combine(Global.Settings.GetInstallDir(), "media", "ChannelLogos") + Path.DirectorySeparatorChar);
                    string iconFile = Path.GetFullPath(Path.Combine(iconFolder, path));
                    if (iconFile.StartsWith(iconFolder, StringComparison.OrdinalIgnoreCase))
                        file = iconFile;
                    break;
                default:
                    // sr is kept so the playlist branch can state the recording's duration.
                    sr = schedule.GetScheduledRecordingByOID(rid);
                    if (sr != null)
                    {
                        file = sr.getFileName();
                    }
                    break;

            }

            if (file == null)
                return;

            // Clears anything already buffered before this response's headers and body are
            // written.
            Response.Clear();

            if (!direct && forcedownload)
            {
                //playlist file

                int duration = -1;
                if (sr != null)
                    duration = (int)((sr.getEndTime() - sr.getStartTime()).TotalSeconds);

                Response.AppendHeader("Content-Type", "audio/mpegurl");
                Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileNameWithoutExtension(file) + "." +Global.Settings.playlistExtension+"\"");
                Response.Write("#EXTM3U\r\n");
                Response.Write("#EXTINF:" + duration + "," + Path.GetFileNameWithoutExtension(file) + "\r\n");
                
                // The server's own authority is swapped for the client's Host header, so the
                // playlist link names the host the client used; everything from download.ashx on
                // is then replaced by an anonymous direct URL, which carries the serialized rid
                // and path instead of depending on the caller's sign-in.
                string url = Request.Url.ToString().Replace(Request.Url.Scheme + Uri.SchemeDelimiter + Request.Url.Authority, Request.Url.Scheme + Uri.SchemeDelimiter + Request.Headers["Host"]);
                url = url.Substring(0, url.IndexOf("download.ashx"));
                url += GetDownloadUrl(true, true, rid, path);
                Response.Write(url + "\r\n");
                Response.End();
            }
            else
            {
                //actual file

                try
                {
                    //get real mime type for more browser compatibility with the player
                    Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(Path.GetExtension(file));
                    // The type comes from the registry entry for the file's extension; a missing
                    // key leaves regKey null, the throw is swallowed, and formattype stays as the
                    // switch set it: text/plain for the log, otherwise null.
                    string cgmime = (string)regKey.GetValue("Content Type");
                    regKey.Close();

                    if (cgmime != null)
                        formattype = cgmime;
                }
                catch { /* on failure, just use default */ }

                // When no type was found, no Content-Type header is added.
                if (formattype != null)
                    Response.AppendHeader("Content-Type", formattype);

                // Unbuffered so each chunk reaches the client as it is written instead of the
                // whole file collecting in memory.
                Response.Buffer = false;
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using (Stream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long from = 0;
                    long to = fs.Length-1;

                    //rudimentary support for multipart/byterange
                    string overallrange = Request.Headers["Range"];
                    // Splitting on '=' and '-' turns bytes=100-199 into bytes, 100, 199, giving
                    // from 100 and to 199; bytes=100- keeps to at the last byte; bytes=-500 on a
                    // 2000-byte file gives from 1500 and to 1999. The end is clamped to the last
                    // byte, a suffix longer than the file starts at 0, and any Range header sets
                    // status 206.
                    if (overallrange != null)
                    {
                        Response.StatusCode = 206;
                        string[] botop = overallrange.Split('=', '-');
                        if (botop.Length > 1 && botop[1].Length > 0)
                            from = Convert.ToInt64(botop[1]);
                        if (botop.Length > 2 && botop[2].Length > 0)
                            if (botop[1].Length > 0)
                                to = Math.Min(Convert.ToInt64(botop[2]), fs.Length - 1);
                            else
                                from = Math.Max(0, fs.Length - Convert.ToInt64(botop[2]));
                        Response.AppendHeader("Content-Range", "bytes " + from + "-" + to + "/" + fs.Length);
                    }

                    // Bytes to send: 100 for the range 100-199, and the whole file when no Range
                    // came.
                    long length = to - from + 1;

                    if (forcedownload)
                        Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
                    else
                        Response.AppendHeader("Content-Disposition", "inline; filename=\"" + Path.GetFileName(file) + "\"");

                    if (rangeability)
                    {
                        Response.AppendHeader("Accept-Ranges", "bytes");
                        try
                        {
                            Response.AppendHeader("Content-Length", length + "");
                        }
                        catch (System.OverflowException)
                        {
                            Response.AppendHeader("Content-Length", int.MaxValue + "");
                        }
                    }

                    //makes MediaMonkey play the file, which it wouldn't otherwise, since our URLs have no extension.
                    Response.AppendHeader("icy-name", Path.GetFileName(file));

                    // Last-Modified from the file's write time plus a one-day Expires let clients
                    // cache the response.
                    Response.Cache.SetLastModified(File.GetLastWriteTime(file));
                    Response.Cache.SetExpires(DateTime.Now.AddDays(1));

                    // Seeks to the range start; WriteLargeFileSlowly then copies exactly length
                    // bytes from there.
                    fs.Position = from;

                    // The rid is the tag on any log lines the copy writes.
                    WriteLargeFileSlowly(Response, fs, Response.OutputStream, rid.ToString(), length);
                    Response.End();
                }
            }
        }

        /// <summary>
        /// Copies count bytes from infile to outfile in buffersize chunks with a bufferdelay pause
        /// after each, stopping early when a write throws or the client disconnects, and logging
        /// each stop under logID. Each read is capped at the bytes remaining, so once count reaches
        /// 0 the next read returns 0 and the loop ends normally. infile is closed before returning,
        /// so callers must not read from it afterwards.
        /// </summary>
        private static void WriteLargeFileSlowly(HttpResponse Response, Stream infile, Stream outfile, string logID, long count)
        {
            byte[] buffer = new byte[buffersize];
            // The cast stays within int range because Math.Min keeps the value at or below
            // buffersize.
            int bytesCopied = infile.Read(buffer, 0, (int)Math.Min(buffersize, count));
            while (bytesCopied > 0)
            {
                try
                {
                    outfile.Write(buffer, 0, bytesCopied);
                }
                catch (Exception ex)
                {
                    Logger.Error("[" + logID + "]: outfile.Write Exception: " + ex.ToString());
                    break;
                }
                count -= bytesCopied;
                Thread.Sleep(bufferdelay);
                bytesCopied = infile.Read(buffer, 0, (int)Math.Min(buffersize, count));
                // The connection is checked after the next chunk has already been read, so a
                // disconnect leaves a non-zero count and also sets off the log line below.
                if (!Response.IsClientConnected)
                {
                    Logger.Error("[" + logID + "]: Client Not Connected");
                    break;
                }
            }
            // A non-zero last read means the loop was left before count was used up.
            if (bytesCopied != 0)
                Logger.Error("[" + logID + "]: Read Count Non-Zero");
            infile.Close();
        }

        /// <summary>
        /// The first segment of vpath names a library whose regex filters the folder's files; the
        /// files are sorted by full path so playlist and zip follow name order, and the response is
        /// always ended here.
        /// </summary>
        private static void handleLibraryFolder(HttpRequest Request, HttpResponse Response, bool direct, string vpath)
        {
            // Split into at most three parts; only the first, the library name, is used.
            string[] vparts = vpath.Split(new char[] { '/' }, 3);
            Regex regex = Library.GetRegex(vparts[0]);
            string realFolder = Library.GetRealPath(vpath);
            string[] files = Directory.GetFiles(realFolder);
            Array.Sort(files);
            if (!direct)
            {
                Response.AppendHeader("Content-Type", "audio/mpegurl");
                // The name comes from Path.GetDirectoryName(realFolder), so a realFolder of
                // C:\Music\Album\ yields Album plus the configured playlist extension.
                Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(Path.GetDirectoryName(realFolder)) + "." + Global.Settings.playlistExtension + "\"");
                Response.Write("#EXTM3U\r\n");
                string url = Request.Url.ToString().Replace(Request.Url.Scheme + Uri.SchemeDelimiter + Request.Url.Authority, Request.Url.Scheme + Uri.SchemeDelimiter + Request.Headers["Host"]);
                url = url.Substring(0, url.IndexOf("download.ashx"));
                foreach (string file in files)
                {
                    // Only files whose listed path equals its full form and that match the library
                    // regex are kept; each gets EXTINF length 0 and an anonymous direct
                    // LibraryFile URL whose path is vpath followed directly by the file name.
                    if (file == Path.GetFullPath(file) && regex.IsMatch(file))
                    {
                        Response.Write("#EXTINF:0," + Path.GetFileNameWithoutExtension(file) + "\r\n");
                        string dlurl = url + GetDownloadUrl(true, true, Download.InternalFiles.LibraryFile, vpath + Path.GetFileName(file));
                        Response.Write(dlurl + "\r\n");
                    }
                }
            }
            else
            {
                Response.AppendHeader("Content-Type", "application/zip");
                Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(Path.GetDirectoryName(realFolder)) + ".zip\"");
                // SetLevel(0) stores entries without compression, so the zip is about the size of
                // the files themselves.
                ZipOutputStream s = new ZipOutputStream(Response.OutputStream);
                s.SetLevel(0);
                foreach (string file in files)
                {
                    if (file == Path.GetFullPath(file) && regex.IsMatch(file))
                    {
                        FileStream fileStream = File.OpenRead(file);
                        // Entries are named parent-folder/file-name so the archive unpacks into
                        // one folder.
                        ZipEntry entry = new ZipEntry(Path.Combine(Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file)));
                        s.PutNextEntry(entry);

                        // Each file goes through the same throttled copy, logged under its own
                        // path; that call closes fileStream, so the Close below repeats it.
                        WriteLargeFileSlowly(Response, fileStream, s, file, fileStream.Length);

                        fileStream.Close();
                    }
                }
                // Finish writes the zip central directory after the last entry; without it the
                // archive cannot be read.
                s.Finish();
                s.Close();
            }
            Response.End();
        }
    }
}
