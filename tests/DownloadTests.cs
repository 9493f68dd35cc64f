using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SyvoRia;
using Xunit;

// Downloads the program's way (MC_WebUtils over MC_DownloadManager over the wininet and cellcore stand-ins)
// from a small HttpListener on a free loopback port.
public class DownloadTests
{
	// Answers requests one at a time on a thread of its own until the listener is closed.
	static HttpListener Serve(string prefix, Action<HttpListenerContext> handle)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		new Thread(() => { try { while (true) handle(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
		return listener;
	}

	static void Reply(HttpListenerResponse res, int status, byte[] body)
	{
		res.StatusCode = status;
		if (body != null)
		{
			res.ContentLength64 = body.Length;
			res.OutputStream.Write(body, 0, body.Length);
		}
		res.Close();
	}

	[Fact]
	public void FileComesWholeThroughOneRedirectThenNotModifiedAndPostBodyArrives()
	{
		MC_Config config = TestStore.Init();
		string prefix = "http://127.0.0.1:" + TestStore.FreePort() + "/";
		StringBuilder text = new StringBuilder();
		for (int i = 0; text.Length < 20000; i++)
			text.Append("<item>" + i + "</item>\n");
		string feed = text.ToString();
		// Three-byte characters after one ASCII one, over several reads: some cross a read's end.
		string words = "x" + new string('\u20AC', 8000);
		string posted = null;
		HttpListener listener = Serve(prefix, c =>
		{
			string path = c.Request.Url.AbsolutePath;
			if (path == "/old" || path == "/older")
			{
				c.Response.AddHeader("Location", path == "/old" ? "/feed.xml" : "/old");
				Reply(c.Response, 302, Encoding.ASCII.GetBytes("moved"));
			}
			else if (c.Request.HttpMethod == "POST")
			{
				posted = c.Request.ContentType + " " + new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
				Reply(c.Response, 200, Encoding.UTF8.GetBytes("<ok>é</ok>"));
			}
			else if (path == "/words.txt")
				Reply(c.Response, 200, Encoding.UTF8.GetBytes(words));
			else if (path == "/feed.xml")
			{
				c.Response.AddHeader("ETag", "\"v1\"");
				Reply(c.Response, c.Request.Headers["If-None-Match"] == "\"v1\"" ? 304 : 200, Encoding.ASCII.GetBytes(feed));
			}
			else
				Reply(c.Response, 404, null);
		});
		try
		{
			MC_WebUtils web = new MC_WebUtils(config);
			string dest = config.StoreDir + "feed.xml";
			Assert.Equal(dest, web.FetchWebItem(prefix + "old", dest));
			Assert.Equal(feed, File.ReadAllText(dest));
			Assert.False(web.HttpPageNotModified);
			Assert.Equal("\"v1\"", web.HttpETag);

			web.FetchWebItem(prefix + "feed.xml", dest);
			Assert.True(web.HttpPageNotModified);

			// Only one redirect is followed: the second one's body is taken as the item.
			web.FetchWebItem(prefix + "older", dest);
			Assert.Equal("moved", File.ReadAllText(dest));

			// Text answers one right after another, as the server's requests go: none may be lost to
			// the end of the request before it (often were).
			for (int i = 0; i < 20; i++)
			{
				Assert.Equal(feed, MC_DownloadManager.Instance.DownloadURL(prefix + "old", null));
				Assert.Equal("<ok>é</ok>", MC_DownloadManager.Instance.DownloadURL(prefix + "request.mobile.php", null, "<a>ü</a>"));
			}
			Assert.Equal("application/xml <a>ü</a>", posted);
			Assert.Equal(words, MC_DownloadManager.Instance.DownloadURL(prefix + "words.txt", null));
		}
		finally
		{
			listener.Close();
		}
	}

	// There is no TLS server here: the first byte an https URL's request sends must be a TLS handshake's.
	[Fact]
	public void HttpsUrlIsAskedForOverTls()
	{
		TestStore.Init();
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int first = -1;
		Thread server = new Thread(() => { try { using (TcpClient client = listener.AcceptTcpClient()) first = client.GetStream().ReadByte(); } catch (Exception) { } }) { IsBackground = true };
		server.Start();
		try
		{
			Assert.ThrowsAny<Exception>(() => MC_DownloadManager.Instance.DownloadURL("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/feed.xml", null));
			server.Join(5000);
			Assert.Equal(0x16, first);
		}
		finally
		{
			listener.Stop();
		}
	}

	// The subscription request carries the configured values as they are, a '+' of an e-mail address too.
	[Fact]
	public void SubscriptionRequestCarriesTheEmailAsGiven()
	{
		MC_Config config = TestStore.Init();
		if (TestServer.Server != null)
			TestServer.Server.Stop();
		TestServer.Server = null;
		string saved = config.EmailAddress;
		string email = null;
		HttpListener listener = Serve("http://127.0.0.1:" + TestStore.ServerPort + "/", c =>
		{
			email = c.Request.QueryString["email"];
			Reply(c.Response, 304, null);   // the saved list stays
		});
		try
		{
			config.EmailAddress = "first+last@example.com";
			new MC_WebUtils(config).FetchSubscriptionsFromServer();
			Assert.Equal("first+last@example.com", email);
		}
		finally
		{
			config.EmailAddress = saved;
			listener.Close();
		}
	}

	[Fact]
	public void CancelledAndRefusedDownloadsEndInDownloadErrors()
	{
		MC_Config config = TestStore.Init();
		string prefix = "http://127.0.0.1:" + TestStore.FreePort() + "/";
		// The user cancels while the request waits for its answer (MC_RunQ.SetDownloadCanceled as the menu calls it).
		HttpListener listener = Serve(prefix, c =>
		{
			MC_RunQ.SetDownloadCanceled(c.Request.Url.ToString());
			Thread.Sleep(500);
			c.Response.Abort();
		});
		MC_WebUtils web = new MC_WebUtils(config);
		string dest = config.StoreDir + "item.mp3";
		try
		{
			CancelDownloadException cancel = Assert.Throws<CancelDownloadException>(() => web.FetchWebItem(prefix + "item.mp3", dest));
			Assert.False(cancel.HttpNotModified);
		}
		finally
		{
			listener.Close();
		}

		DownloadException refused = Assert.Throws<DownloadException>(() => web.FetchWebItem(prefix + "item.mp3", dest));
		// NoDataConnection when DNS fails too (MC_WebUtils asks it for a known host), as on a machine offline.
		Assert.Contains(refused.Type, new[] { DownloadException.ExceptionType.NoConnection, DownloadException.ExceptionType.NoDataConnection });
		Assert.False(File.Exists(dest));
	}

	// A download's proxy (MC_DownloadManager asks NativeHelper, which asks the connection manager): http_proxy with
	// its user and password, else none.
	[Fact]
	public void ConnectionProxyIsTheMachinesHttpProxyElseNone()
	{
		string saved = Environment.GetEnvironmentVariable("http_proxy");
		StringBuilder name = new StringBuilder(256), user = new StringBuilder(32), password = new StringBuilder(32);
		Func<string[]> proxy = () =>
		{
			WinApi.DratarelGetConnectionProxyString((IntPtr)1, name, name.Capacity, user, user.Capacity, password, password.Capacity);
			return new[] { name.ToString(), user.ToString(), password.ToString() };
		};
		try
		{
			Environment.SetEnvironmentVariable("http_proxy", "http://me:secret@proxy.test:3128/");
			Assert.Equal(new[] { "proxy.test:3128", "me", "secret" }, proxy());
			Environment.SetEnvironmentVariable("http_proxy", null);
			Assert.Equal(new[] { "", "", "" }, proxy());
		}
		finally
		{
			Environment.SetEnvironmentVariable("http_proxy", saved);
		}
	}
}
