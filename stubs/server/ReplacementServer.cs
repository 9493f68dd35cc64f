// A stand-in for the maker's server (request.mobile.php, SERVER.md E1-E5) on 127.0.0.1, for tries and tests. It
// also serves the files under --root with ETag, Last-Modified and 304; in text files "%BASE%" becomes its address.
// Run: mono SyvoServer.exe --port 8080 --root stubs/server/sample
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SyvoServer
{
    public class ReplacementServer
    {
        HttpListener listener;
        Thread thread;

        public int Port { get; private set; }
        public string Root { get; private set; }
        public ServerState State { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        public static void Main(string[] args)
        {
            int port = 8080;
            string root = ".";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--root") root = args[i + 1];
            }
            ReplacementServer server = new ReplacementServer();
            server.Start(port, root);
            Console.WriteLine("Replacement server on " + server.BaseUrl + "/ serving " + server.Root);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port, string root)
        {
            Port = port;
            Root = Path.GetFullPath(root);
            State = new ServerState();
            string bundles = Path.Combine(Root, "bundles.xml");
            if (File.Exists(bundles))
                State.Load(bundles, BaseUrl);

            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join(2000);
        }

        // One request at a time, so the state needs no further locking; tests read it under
        // lock (server.State).
        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    lock (State) Handle(ctx);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    try { Reply(ctx, 500, "text/plain", Encoding.ASCII.GetBytes(e.Message)); }
                    catch (Exception) { }
                }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            if (path != "/request.mobile.php")
                ServePath(ctx, path);
            else if (req.HttpMethod == "POST")
                Post(ctx);
            else if (req.QueryString["r"] == "subscriptions")
                Subscriptions(ctx);
            else if (req.QueryString["r"] == "feed")
                ProtectedFeed(ctx);
            else
                Reply(ctx, 404, "text/plain", Ascii("Unknown request"));
        }

        // E1. With a password set, the list comes only once the right hash has come.
        void Subscriptions(HttpListenerContext ctx)
        {
            if (State.PasswordRequired)
            {
                string hash = ctx.Request.QueryString["password"];
                if (hash != ServerState.Md5(State.Password))
                {
                    Reply(ctx, 200, "text/xml", Ascii(ServerState.PromptPassword(hash == null ? "Please enter your password" : "Wrong password")));
                    return;
                }
                State.Authorized = true;
            }
            // A first update (fu=1) has no list saved, so it always gets the whole list.
            Conditional(ctx, "text/xml", Ascii(State.SubscriptionList()), State.ListChanged, ctx.Request.QueryString["fu"] != "1");
        }

        // E5: the feed behind sub_id, for a token made from an issued salt.
        void ProtectedFeed(HttpListenerContext ctx)
        {
            if (!State.CheckToken(ctx.Request.QueryString["token"] ?? ""))
            {
                Reply(ctx, 403, "text/plain", Ascii("Invalid token"));
                return;
            }
            Feed feed = State.FeedBySubscriptionId(ctx.Request.QueryString["sub_id"] ?? "");
            if (feed == null || !feed.Url.StartsWith(BaseUrl + "/"))
                Reply(ctx, 404, "text/plain", Ascii("No such subscription"));
            else
                ServePath(ctx, new Uri(feed.Url).AbsolutePath);
        }

        // E2, E3 and E4 share the URL; the body's root tells them apart.
        void Post(HttpListenerContext ctx)
        {
            XmlDocument doc = new XmlDocument();
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                doc.LoadXml(reader.ReadToEnd());
            if (doc.DocumentElement.Name == "statistics")
            {
                State.StatisticsReceived++;
                Reply(ctx, 200, "text/xml", new byte[0]);
            }
            else
                Reply(ctx, 200, "text/xml", Ascii(State.ApplyActions(doc.DocumentElement)));
        }

        // A custom folder's RSS, or a file under the root.
        void ServePath(HttpListenerContext ctx, string path)
        {
            foreach (Feed feed in State.Feeds.Values)
                if (feed.Custom && feed.Url == BaseUrl + path)
                {
                    Conditional(ctx, "text/xml", Ascii(State.FolderRss(feed, BaseUrl)), feed.Changed, true);
                    return;
                }
            string file = Path.Combine(Root, path.TrimStart('/'));
            if (!File.Exists(file))
            {
                Reply(ctx, 404, "text/plain", Ascii("Not found"));
                return;
            }
            string type;
            if (!Types.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out type))
                type = "application/octet-stream";
            byte[] data = File.ReadAllBytes(file);
            if (type.StartsWith("text/"))
                data = Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("%BASE%", BaseUrl));
            Conditional(ctx, type, data, File.GetLastWriteTimeUtc(file), true);
        }

        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { ".xml", "text/xml" }, { ".rss", "text/xml" }, { ".htm", "text/html" }, { ".html", "text/html" },
            { ".txt", "text/plain" }, { ".ico", "image/x-icon" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".jpg", "image/jpeg" }, { ".mp3", "audio/mpeg" }, { ".mp4", "video/mp4" },
        };

        // ETag is the MD5 of the body (quoted or not in If-None-Match); If-None-Match is checked
        // first, else If-Modified-Since.
        void Conditional(HttpListenerContext ctx, string type, byte[] data, DateTime modified, bool allow304)
        {
            string tag = ServerState.Md5(data);
            modified = new DateTime(modified.Ticks - modified.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            string match = ctx.Request.Headers["If-None-Match"];
            string since = ctx.Request.Headers["If-Modified-Since"];
            DateTime sinceDate;
            bool unchanged = match != null ? match.Trim().Trim('"') == tag
                : since != null && DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out sinceDate) && modified <= sinceDate;
            ctx.Response.AddHeader("ETag", "\"" + tag + "\"");
            ctx.Response.AddHeader("Last-Modified", modified.ToString("r"));
            if (allow304 && unchanged)
            {
                State.NotModified++;
                Reply(ctx, 304, null, null);
            }
            else
                Reply(ctx, 200, type, data);
        }

        static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static void Reply(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            HttpListenerResponse res = ctx.Response;
            res.StatusCode = status;
            if (type != null)
                res.ContentType = type;
            if (data != null)
            {
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
            }
            res.Close();
            Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, status);
        }
    }
}
