/*
 * Tests the sign-in paths of the shared site: automatic sign-in for a loopback request, the form
 * login and logout once automatic sign-in is turned off, a session started on a fresh site, and
 * the IP list and autologin parsing that decide who is let in. Tests that change the autologin
 * setting or the registry environment variable restore it in `finally`, because other tests in the
 * same collection rely on it.
 */
using System;
using IPNumbers;
using Xunit;

namespace gbweb.Tests
{
	[Collection("site")]
	public class SignInTests
	{
		/// <summary>
		/// The autologin list that the shared site is restored to, after a test changes it.
		/// </summary>
		public const string InternalNetworks = "127.0.0.0/8,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";
		readonly Site site;

		public SignInTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void RequestFromAnAutologinNetworkIsSignedInWithoutForm()
		{
			Browser browser = new Browser(site);
			browser.Get("Manage.aspx");
			Assert.EndsWith("/Manage.aspx", browser.Url);
			Assert.Contains("id=\"schedView\"", browser.Html);
		}

		[Fact]
		public void WithoutAutologinTheFormSignsInAndLogoutSignsOut()
		{
			// "none" turns automatic sign-in off for every address until the `finally` block
			// restores it.
			site.SaveSettings("txtAutologinList", "none");
			try
			{
				Browser browser = new Browser(site);
				browser.Get("Manage.aspx");
				Assert.Contains("/Login.aspx?ReturnUrl=", browser.Url);
				// The form has no field named "Password". `Login` posts only a salted hash, in
				// "PasswordHash".
				Assert.DoesNotContain("name=\"Password\"", browser.Html);

				browser.Login("admin", "not the password", "Manage.aspx");
				Assert.Contains("Invalid user name or password.", browser.Text);
				browser.Login("admin", "pvrweb", "Manage.aspx");
				Assert.EndsWith("/Manage.aspx", browser.Url);

				browser.Get("Logout.aspx");
				Assert.Contains("You are signed out.", browser.Text);
				browser.Get("Manage.aspx");
				Assert.Contains("/Login.aspx?ReturnUrl=", browser.Url);
			}
			finally
			{
				site.SaveSettings("txtAutologinList", InternalNetworks);
			}
		}

		[Fact]
		public void SignInOnAFreshStartOutlivesTheFirstPublicDownloadLink()
		{
			// The `Site` constructor overwrites this variable with the fresh site's registry path.
			// Restoring it keeps `Settings` in this process pointing at the shared site.
			string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			try
			{
				using (Site fresh = new Site())
				{
					Browser browser = new Browser(fresh);
					browser.Get("Manage.aspx");
					// Loading Manage on a fresh install makes its first public download link.
					Assert.Contains("public/download.aspx?rid=", browser.Html);
					browser.FollowRedirects = false;
					browser.Get("Info.aspx");
					// With redirects off, a 200 means the session is still signed in, not sent to
					// the login page.
					Assert.Equal(200, browser.Status);
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			}
		}

		[Fact]
		public void IPListMatchesByPrefixDottedMaskAndSingleAddress()
		{
			IPList list = new IPList();
			list.Add("10.1.0.0", 16);
			list.Add("192.168.5.0", "255.255.255.0");
			list.Add("172.16.0.9");
			Assert.True(list.CheckNumber("10.1.200.3"));
			Assert.False(list.CheckNumber("10.2.0.1"));
			Assert.True(list.CheckNumber("192.168.5.77"));
			Assert.False(list.CheckNumber("192.168.6.1"));
			Assert.True(list.CheckNumber("172.16.0.9"));
			Assert.False(list.CheckNumber("172.16.0.10"));
			// An IPv6 loopback address matches none of the IPv4 entries.
			Assert.False(list.CheckNumber("::1"));
		}

		[Fact]
		public void MalformedAutologinNetworksAreReported()
		{
			Settings settings = new Settings();
			settings.autologinNetworks = "10.0.0.0/255.0.0.0,192.168.1.1,10.0.0.0/33,1.2.3/8,10.0.0.0/255.0.255.0,a.b.c.d,none";
			// Only the invalid entries come back, in their input order: a prefix over 32, an
			// address with three parts, a mask whose bits do not run contiguously, and a name that
			// is not numeric. "none" is not reported.
			Assert.Equal(new[] { "10.0.0.0/33", "1.2.3/8", "10.0.0.0/255.0.255.0", "a.b.c.d" }, settings.ParseAutologinNetworks());
			Assert.True(settings.autologinNets.CheckNumber("10.9.8.7"));
			Assert.True(settings.autologinNets.CheckNumber("192.168.1.1"));
		}
	}
}
