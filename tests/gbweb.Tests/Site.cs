/*
 * Starts the web site once per collection, through start.sh, on a free port in a throwaway
 * directory, and offers tests direct SQL access to its databases. `Browser` is a small HTTP client
 * that keeps its own cookies, follows redirects, and rebuilds ASP.NET postbacks from the last
 * page's HTML. Each request replaces the `Browser`'s fields for status, URL, headers and body, so
 * `PostBack`, `Text` and `Login` always work on the most recent response. `SaveSettings` combines
 * both: it signs in as admin and submits the Admin form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Mono.Data.Sqlite;
using Xunit;

namespace gbweb.Tests
{
	/// <summary>The site started by start.sh on free ports with a fresh install dir, for the whole run.</summary>
	public class Site : IDisposable
	{
		public readonly int Port;
		public readonly string RunDir, InstallDir;
		readonly Process process;

		public Site()
		{
			string top = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until it reaches the directory that holds start.sh.
			while (!File.Exists(Path.Combine(top, "start.sh")))
				top = Path.GetDirectoryName(top.TrimEnd('/'));
			Port = FreePorts();
			// Each run directory is named after its port, so two sites started in the same run get
			// separate directories.
			RunDir = Path.Combine(Path.GetTempPath(), "gbweb-tests-" + Port);
			InstallDir = Path.Combine(RunDir, "gbpvr");
			// So that Settings, made in this process, reads the site's install dir.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunDir, "registry"));

			// `setsid` puts the script in its own process group, so `Dispose` can stop the script
			// and all of its children with one signal.
			ProcessStartInfo start = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(top, "start.sh") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["PORT"] = Port.ToString();
			start.EnvironmentVariables["RUN_DIR"] = RunDir;
			process = Process.Start(start);
			// Reads stdout and discards it, so the child never blocks on a full output pipe.
			process.OutputDataReceived += delegate { };
			process.BeginOutputReadLine();

			Browser probe = new Browser(this);
			// Polls every 500 ms for up to 180 seconds. `Status` starts at 0, so the loop probes
			// at least once.
			for (DateTime until = DateTime.Now.AddSeconds(180); probe.Status != 200; Thread.Sleep(500))
			{
				if (DateTime.Now > until || process.HasExited)
					throw new Exception("The site did not start");
				// A refused connection raises a `WebException` without a response, which `Send`
				// passes on. Here it just means "not up yet".
				try { probe.Get("public/ChangeLog.xml"); } catch (WebException) { }
			}
		}

		/// <summary>
		/// Picks a random base port in [20000, 60000) and returns it only if it and the next two
		/// ports all bind on loopback. Otherwise it tries another base.
		/// </summary>
		static int FreePorts()
		{
			Random random = new Random();
			while (true)
			{
				int port = random.Next(20000, 60000);
				try
				{
					for (int i = 0; i < 3; i++)
					{
						TcpListener listener = new TcpListener(IPAddress.Loopback, port + i);
						listener.Start();
						listener.Stop();
					}
					return port;
				}
				catch (SocketException) { }
			}
		}

		/// <summary>Runs SQL on the backend's gbpvr.mdb, or another database of the install dir; the first column of each row.</summary>
		public List<object> Sql(string sql, string database = "gbpvr.mdb")
		{
			// For statements that return no rows, such as `update`, the list is empty, and the
			// change has still been applied.
			List<object> rows = new List<object>();
			using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(InstallDir, database)))
			{
				db.Open();
				using (SqliteCommand command = new SqliteCommand(sql, db))
				using (SqliteDataReader reader = command.ExecuteReader())
					while (reader.Read())
						rows.Add(reader.GetValue(0));
			}
			return rows;
		}

		/// <summary>Saves Admin fields as a signed-in user does.</summary>
		public Browser SaveSettings(params string[] fields)
		{
			Browser admin = new Browser(this);
			// Signs in first, so that the Admin page and its form are loaded before the postback.
			admin.Login("admin", "pvrweb", "Admin.aspx");
			// `hlSubmit` is the event target that saves. The returned `Browser` holds the response
			// page, so callers can read warnings from it.
			admin.PostBack("hlSubmit", fields);
			return admin;
		}

		public void Dispose()
		{
			// The negative id sends TERM to the whole process group. Then the code waits up to 20
			// seconds for the script to exit before it deletes the directory.
			Process.Start("kill", "-TERM -- -" + process.Id).WaitForExit();
			process.WaitForExit(20000);
			Directory.Delete(RunDir, true);
		}
	}

	/// <summary>
	/// Tests marked with `Collection("site")` share one `Site` instance and run one at a time, in
	/// xUnit's usual way.
	/// </summary>
	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site>
	{
	}

	/// <summary>A user agent with its own cookies that follows redirects and reads forms.</summary>
	public class Browser
	{
		readonly Site site;
		/// <summary>
		/// Cookies by name. Each response's Set-Cookie updates them, and an empty value removes
		/// one.
		/// </summary>
		public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
		public bool FollowRedirects = true;
		public int Status;
		public string Url, Html;
		public byte[] Body;
		public WebHeaderCollection Headers;

		public Browser(Site site)
		{
			this.site = site;
		}

		public string Get(string path, string range = null)
		{
			return Send(path, null, range);
		}

		/// <summary>
		/// Sends the request, and follows redirects unless told not to. Cookies are kept here:
		/// Mono's client splits a cookie whose value holds commas.
		/// </summary>
		public string Send(string path, string form, string range = null)
		{
			// Absolute URLs, such as playlist entries, are used as they are. Relative paths are
			// resolved against the site root on 127.0.0.1.
			Uri uri = path.StartsWith("http") ? new Uri(path) : new Uri(new Uri("http://127.0.0.1:" + site.Port + "/"), path);
			for (int redirects = 0; ; redirects++)
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
				// Redirects are followed by hand, so that cookies set on each intermediate
				// response are kept.
				request.AllowAutoRedirect = false;
				request.Headers["Cookie"] = string.Join("; ", Cookies.Select(cookie => cookie.Key + "=" + cookie.Value));
				if (range != null)
					request.AddRange(long.Parse(range.Split('-')[0]), long.Parse(range.Split('-')[1]));
				if (form != null)
				{
					request.Method = "POST";
					request.ContentType = "application/x-www-form-urlencoded";
					byte[] data = Encoding.ASCII.GetBytes(form);
					using (Stream stream = request.GetRequestStream())
						stream.Write(data, 0, data.Length);
				}
				HttpWebResponse response;
				try { response = (HttpWebResponse)request.GetResponse(); }
				catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
				using (response)
				using (MemoryStream body = new MemoryStream())
				{
					response.GetResponseStream().CopyTo(body);
					Status = (int)response.StatusCode;
					Url = uri.ToString();
					Headers = response.Headers;
					Body = body.ToArray();
					Html = Encoding.UTF8.GetString(Body);
				}
				// Splits combined Set-Cookie values only at a comma followed by `name=`. In
				// "expires=Wed, 21 Oct ..." the text after the comma is "21 Oct", with no "=", so
				// that comma is kept.
				foreach (string cookie in Regex.Split(Headers["Set-Cookie"] ?? "", ",(?=\\s*[^;,=\\s]+=)"))
				{
					Match pair = Regex.Match(cookie, "^\\s*([^=;]+)=([^;]*)");
					if (pair.Success && pair.Groups[2].Value.Length > 0)
						Cookies[pair.Groups[1].Value] = pair.Groups[2].Value;
					else if (pair.Success)
						Cookies.Remove(pair.Groups[1].Value);
				}
				// Stops at a non-3xx status, or after the tenth redirect, even if the response is
				// still a redirect.
				if (!FollowRedirects || Status < 300 || Status > 399 || redirects == 10)
					return Html;
				uri = new Uri(uri, Headers["Location"]);
				// The form is dropped, so each followed redirect is a GET.
				form = null;
			}
		}

		/// <summary>
		/// Posts the page's form back as a browser does: its fields as they are, the given name,
		/// value pairs in their place (a null value leaves a field out), and the event target.
		/// </summary>
		public string PostBack(string eventTarget, params string[] fields)
		{
			Dictionary<string, List<string>> form = new Dictionary<string, List<string>>();
			// Unchecked checkboxes and radios are left out. A checked box with no value sends
			// "on", and a text input with no value sends "".
			foreach (Match input in Regex.Matches(Html, "<input([^>]*)>"))
			{
				string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type") ?? "text";
				bool box = type == "checkbox" || type == "radio";
				if (name != null && (!box || Attribute(input.Value, "checked") != null))
					Add(form, name, Attribute(input.Value, "value") ?? (box ? "on" : ""));
			}
			foreach (Match select in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
			{
				MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>");
				foreach (Match option in options)
					if (Attribute(option.Value, "selected") != null)
						Add(form, select.Groups[1].Value, Attribute(option.Value, "value"));
				// A single select with no option selected sends its first option. A multiple
				// select sends nothing.
				if (!form.ContainsKey(select.Groups[1].Value) && options.Count > 0 && !select.Value.Contains("multiple"))
					Add(form, select.Groups[1].Value, Attribute(options[0].Value, "value"));
			}
			form["__EVENTTARGET"] = new List<string> { eventTarget };
			for (int i = 0; i < fields.Length; i += 2)
			{
				// Each name, value pair replaces every value the page had for that name. A null
				// value leaves only the removal.
				form.Remove(fields[i]);
				if (fields[i + 1] != null)
					Add(form, fields[i], fields[i + 1]);
			}
			StringBuilder body = new StringBuilder();
			foreach (KeyValuePair<string, List<string>> field in form)
				foreach (string value in field.Value)
					body.Append(HttpUtility.UrlEncode(field.Key)).Append('=').Append(HttpUtility.UrlEncode(value)).Append('&');
			// The form's action is HTML-decoded and resolved against the current URL, so the post
			// goes where the page would send it.
			string action = HttpUtility.HtmlDecode(Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
			return Send(new Uri(new Uri(Url), action).ToString(), body.ToString());
		}

		static void Add(Dictionary<string, List<string>> form, string name, string value)
		{
			if (!form.ContainsKey(name))
				form[name] = new List<string>();
			form[name].Add(value);
		}

		public static string Attribute(string tag, string name)
		{
			// Matches only double-quoted attributes preceded by whitespace. A missing attribute
			// gives null, and its value is HTML-decoded.
			Match match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
			return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
		}

		/// <summary>Signs in on Login.aspx as the page's script does: md5(md5(password) + salt).</summary>
		public string Login(string user, string password, string returnUrl)
		{
			Get("Login.aspx?ReturnUrl=" + HttpUtility.UrlEncode("/" + returnUrl));
			// The salt is read from the login page's script, so the hash matches what that page
			// would post.
			string salt = Regex.Match(Html, "md5\\(password.value\\) \\+ '([^']*)'").Groups[1].Value;
			return PostBack("LoginButton", "Username", user, "PasswordHash", Md5(Md5(password) + salt));
		}

		public static string Md5(string text)
		{
			using (MD5 md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
		}

		/// <summary>The page's text without tags, scripts and hidden fields.</summary>
		public string Text
		{
			get
			{
				// Scripts and input tags are dropped first, so hidden field values never show up
				// in the text.
				string text = Regex.Replace(Html, "<script.*?</script>|<input[^>]*>", "", RegexOptions.Singleline);
				// Tags become spaces and all whitespace runs shrink to one space. That is why
				// tests compare adjacent labels separated by single spaces.
				return Regex.Replace(HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " ")), "\\s+", " ");
			}
		}
	}
}
