// State of the replacement server, in memory only: loaded from <root>/bundles.xml, changed by posted actions.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SyvoServer
{
    public class Feed
    {
        public string Id, Title, Url, Description = "";
        public bool Protected, Custom;
        public List<XmlElement> SavedItems = new List<XmlElement>();   // save actions, newest last
        public DateTime Changed = DateTime.UtcNow;
    }

    public class Bundle
    {
        public string Id, Name, OwnerId;
        public List<string> FeedIds = new List<string>();
    }

    public class NowPlayingItem
    {
        public string ItemId, EnclosureUrl;
    }

    public class ServerState
    {
        public string UserId = "1", DeviceId = "1", LatestVersion = "", AutoUpdateOffset = "", DisplayMessage = "";
        public bool TwitterEnabled;
        public string Password = "";          // empty: no password required
        public bool Authorized;               // the right password hash has come once
        public List<Bundle> Bundles = new List<Bundle>();
        public Dictionary<string, Feed> Feeds = new Dictionary<string, Feed>();
        public HashSet<string> Subscribed = new HashSet<string>();   // "bundleId/feedId"
        public Dictionary<string, Dictionary<string, string>> Policies = new Dictionary<string, Dictionary<string, string>>();
        public List<NowPlayingItem> NowPlaying = new List<NowPlayingItem>();
        public HashSet<string> OpenSalts = new HashSet<string>();
        public int TokensRejected, SentToFriend, StatisticsReceived, NotModified;
        public DateTime ListChanged = DateTime.UtcNow;

        Dictionary<string, string> done = new Dictionary<string, string>();   // action -> answer attributes
        int nextFeedId = 1000, nextItemId = 1;

        public bool PasswordRequired { get { return Password.Length > 0 && !Authorized; } }

        // bundles.xml: <bundles user_id device_id latest_version auto_update_offset twitter_enabled
        // password message><bundle id name owner><feed id title url description subscribed protected
        // custom/>...</bundle>...</bundles>. A feed id seen before only adds that feed to the bundle.
        public void Load(string file, string baseUrl)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement root = doc.DocumentElement;
            UserId = Attr(root, "user_id", UserId);
            DeviceId = Attr(root, "device_id", DeviceId);
            LatestVersion = root.GetAttribute("latest_version");
            AutoUpdateOffset = root.GetAttribute("auto_update_offset");
            TwitterEnabled = root.GetAttribute("twitter_enabled") == "1";
            Password = root.GetAttribute("password");
            DisplayMessage = root.GetAttribute("message");
            foreach (XmlElement b in root.SelectNodes("bundle"))
            {
                Bundle bundle = new Bundle { Id = b.GetAttribute("id"), Name = b.GetAttribute("name"), OwnerId = Attr(b, "owner", "0") };
                Bundles.Add(bundle);
                foreach (XmlElement f in b.SelectNodes("feed"))
                {
                    string id = f.GetAttribute("id");
                    if (!Feeds.ContainsKey(id))
                    {
                        Feed feed = new Feed { Id = id, Title = f.GetAttribute("title"), Description = f.GetAttribute("description"),
                            Protected = f.GetAttribute("protected") == "1", Custom = f.GetAttribute("custom") == "1" };
                        string url = Attr(f, "url", feed.Custom ? "folders/" + id + ".xml" : "");
                        feed.Url = url.StartsWith("http") ? url : baseUrl + "/" + url.TrimStart('/');
                        Feeds[id] = feed;
                    }
                    bundle.FeedIds.Add(id);
                    if (f.GetAttribute("subscribed") != "0")
                        Subscribed.Add(bundle.Id + "/" + id);
                }
            }
        }

        static string Attr(XmlElement e, string name, string fallback)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : fallback;
        }

        // Lowercase hex MD5 of the UTF-8 text, as the client's GetPasswordHash / GetServerToken.
        public static string Md5(string text)
        {
            return Md5(Encoding.UTF8.GetBytes(text));
        }

        public static string Md5(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
                foreach (byte b in md5.ComputeHash(data))
                    sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // XML-escapes text; non-ASCII becomes a character reference so bodies stay ASCII.
        public static string X(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '&') sb.Append("&amp;");
                else if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '"') sb.Append("&quot;");
                else if (c > 126) sb.Append("&#" + (int)c + ";");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        const string Head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        // E1: every feed of every bundle, with the device's subscribed flag.
        public string SubscriptionList()
        {
            StringBuilder sb = new StringBuilder(Head);
            sb.AppendFormat("<subscriptions success=\"1\" message=\"{0}\" command=\"{1}\" user_id=\"{2}\" device_id=\"{3}\" latest_version=\"{4}\" twitter_enabled=\"{5}\"",
                X(DisplayMessage), DisplayMessage.Length > 0 ? "prompt_display" : "", X(UserId), X(DeviceId), X(LatestVersion), TwitterEnabled ? "1" : "0");
            if (AutoUpdateOffset.Length > 0)
                sb.AppendFormat(" auto_update_offset=\"{0}\"", X(AutoUpdateOffset));
            sb.Append(">");
            int n = 0;
            foreach (Bundle b in Bundles)
                foreach (string id in b.FeedIds)
                {
                    Feed f = Feeds[id];
                    sb.AppendFormat("<subscription id=\"{0}\" title=\"{1}\" rss_url=\"{2}\" rss_path=\"\" description=\"{3}\" bundle_name=\"{4}\" bundle_id=\"{5}\" bundle_owner_id=\"{6}\" feed_id=\"{7}\" subscription_id=\"{8}\" subscribed=\"{9}\" custom=\"{10}\" protected=\"{11}\" />",
                        ++n, X(f.Title), X(f.Url), X(f.Description), X(b.Name), X(b.Id), X(b.OwnerId), X(f.Id), X(b.Id + "-" + f.Id),
                        Subscribed.Contains(b.Id + "/" + f.Id) ? "1" : "0", f.Custom ? "1" : "0", f.Protected ? "1" : "0");
                }
            return sb.Append("</subscriptions>").ToString();
        }

        public static string PromptPassword(string message)
        {
            return Head + "<subscriptions success=\"0\" message=\"" + X(message) + "\" command=\"prompt_password\" />";
        }

        // sub_id is "bundleId-feedId" as SubscriptionList writes it.
        public Feed FeedBySubscriptionId(string subId)
        {
            foreach (Bundle b in Bundles)
                foreach (string id in b.FeedIds)
                    if (b.Id + "-" + id == subId)
                        return Feeds[id];
            return null;
        }

        public string IssueSalt()
        {
            string salt = Guid.NewGuid().ToString("N");
            OpenSalts.Add(salt);
            return salt;
        }

        // A token is the MD5 of an issued salt; each salt serves once.
        public bool CheckToken(string token)
        {
            foreach (string salt in OpenSalts)
                if (Md5(salt) == token)
                {
                    OpenSalts.Remove(salt);
                    return true;
                }
            TokensRejected++;
            return false;
        }

        // E2/E3 body -> answer. Salts are issued afresh; other actions are keyed by their text
        // without the token, so one that arrives again gets its first answer and is not re-applied.
        public string ApplyActions(XmlElement actions)
        {
            StringBuilder sb = new StringBuilder(Head + "<actions>");
            foreach (XmlElement a in actions.SelectNodes("action"))
            {
                string type = Attr(a, "type", "read");
                string answer;
                if (type == "salt")
                {
                    answer = " success=\"1\" response=\"" + IssueSalt() + "\"";
                }
                else
                {
                    XmlElement key = (XmlElement)a.CloneNode(true);
                    key.RemoveAttribute("token");
                    if (!done.TryGetValue(key.OuterXml, out answer))
                    {
                        answer = Apply(type, a);
                        if (answer.StartsWith(" success=\"1\""))
                            done[key.OuterXml] = answer;
                    }
                }
                sb.AppendFormat("<action id=\"{0}\" type=\"{1}\"{2} />", X(a.GetAttribute("id")), X(type), answer);
            }
            return sb.Append("</actions>").ToString();
        }

        const string Ok = " success=\"1\"";

        static string Fail(string message)
        {
            return " success=\"0\" message=\"" + X(message) + "\"";
        }

        string Apply(string type, XmlElement a)
        {
            string feedId = a.GetAttribute("feed_id");
            switch (type)
            {
                case "subscribe":
                    return Subscribe(a.GetAttribute("bundle_id"), feedId, a.GetAttribute("feed_url"));
                case "unsubscribe":
                    Subscribed.RemoveWhere(s => s.EndsWith("/" + feedId));
                    ListChanged = DateTime.UtcNow;
                    return Ok;
                case "deleteFeed":
                    return DeleteFeed(feedId);
                case "read":
                    return Ok;
                case "policy":
                    Dictionary<string, string> policy = new Dictionary<string, string>();
                    foreach (XmlAttribute attr in a.Attributes)
                        if (attr.Name.StartsWith("dl_"))
                            policy[attr.Name] = attr.Value;
                    Policies[feedId] = policy;
                    return Ok;
                case "removePolicy":
                    Policies.Remove(feedId);
                    return Ok;
                case "save":
                    Feed folder;
                    if (!Feeds.TryGetValue(a.GetAttribute("in_feed_id"), out folder) || !folder.Custom)
                        return Fail("No such folder");
                    folder.SavedItems.Add(a);
                    folder.Changed = DateTime.UtcNow;
                    return Ok;
                case "addNowPlayingItem":
                    return AddNowPlaying(a);
                case "s2f":
                    if (!CheckToken(a.GetAttribute("token")))
                        return Fail("Invalid token");
                    SentToFriend++;
                    return Ok;
                case "sendToTwitter":
                    if (!TwitterEnabled)
                        return Fail("Twitter is not enabled for this account");
                    return Ok;
            }
            return Fail("Unknown action " + type);
        }

        string Subscribe(string bundleId, string feedId, string url)
        {
            Bundle bundle = Bundles.Find(b => b.Id == bundleId);
            if (bundle == null)
                return Fail("No such bundle");
            if (url.Length > 0)
            {
                Feed known = null;
                foreach (Feed f in Feeds.Values)
                    if (string.Compare(f.Url, url, true) == 0)
                        known = f;
                if (known == null)
                {
                    known = new Feed { Id = (nextFeedId++).ToString(), Title = url, Url = url };
                    Feeds[known.Id] = known;
                }
                feedId = known.Id;
            }
            if (!Feeds.ContainsKey(feedId))
                return Fail("No such feed");
            if (!bundle.FeedIds.Contains(feedId))
                bundle.FeedIds.Add(feedId);
            Subscribed.Add(bundleId + "/" + feedId);
            ListChanged = DateTime.UtcNow;
            return Ok;
        }

        // Removes a feed (by id, or by URL for one the client has not synced yet) from the user's
        // own bundles.
        string DeleteFeed(string feedId)
        {
            bool found = false;
            foreach (Feed f in Feeds.Values)
                if (f.Id == feedId || string.Compare(f.Url, feedId, true) == 0)
                    foreach (Bundle b in Bundles)
                        if (b.OwnerId == UserId && b.FeedIds.Remove(f.Id))
                        {
                            Subscribed.Remove(b.Id + "/" + f.Id);
                            found = true;
                        }
            if (!found)
                return Fail("No such feed in your bundles");
            ListChanged = DateTime.UtcNow;
            return Ok;
        }

        string AddNowPlaying(XmlElement a)
        {
            XmlElement enclosure = (XmlElement)a.SelectSingleNode("enclosure");
            string url = enclosure == null ? "" : enclosure.GetAttribute("url");
            NowPlayingItem item = NowPlaying.Find(i => i.EnclosureUrl == url);
            if (item == null)
            {
                item = new NowPlayingItem { ItemId = (nextItemId++).ToString(), EnclosureUrl = url };
                NowPlaying.Add(item);
            }
            return Ok + " item_id=\"" + item.ItemId + "\"";
        }

        static string Text(XmlElement a, string name)
        {
            XmlNode n = a.SelectSingleNode(name);
            return n == null ? "" : n.InnerText.Trim();
        }

        // A custom folder's saved articles as RSS 2.0, newest first.
        public string FolderRss(Feed folder, string baseUrl)
        {
            StringBuilder sb = new StringBuilder(Head);
            sb.AppendFormat("<rss version=\"2.0\"><channel><title>{0}</title><link>{1}/</link><description>{2}</description>",
                X(folder.Title), baseUrl, X(folder.Description));
            for (int i = folder.SavedItems.Count - 1; i >= 0; i--)
            {
                XmlElement a = folder.SavedItems[i];
                sb.AppendFormat("<item><title>{0}</title><link>{1}</link><guid>{2}</guid><pubDate>{3}</pubDate><description>{4}</description>",
                    X(Text(a, "title")), X(Text(a, "link")), X(Text(a, "link")), X(Text(a, "pubDate")), X(Text(a, "description")));
                XmlElement enclosure = (XmlElement)a.SelectSingleNode("enclosure");
                if (enclosure != null && enclosure.GetAttribute("url").Length > 0)
                    sb.AppendFormat("<enclosure url=\"{0}\" length=\"{1}\" type=\"{2}\" />", X(enclosure.GetAttribute("url")),
                        enclosure.GetAttribute("length").Length > 0 ? X(enclosure.GetAttribute("length")) : "0", X(enclosure.GetAttribute("type")));
                sb.Append("</item>");
            }
            return sb.Append("</channel></rss>").ToString();
        }
    }
}
