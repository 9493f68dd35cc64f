/*
 * The user's subscriptions: one entry per feed of every bundle the server lists, subscribed to or
 * not. LoadFromXmlFile reads the list the server sends (the client saves it as MySubscriptions.xml)
 * with the outcome of the request (success, message, command) and, on success, copies the account
 * values the server hands out into the config. Load and Save keep the collection in its own file,
 * SummarySubscriptionsXmlFile, in the same format plus the HTTP validators, the date of the last
 * update and the SendToServer flags:
 *
 * <subscriptions success="1" message="" command="" user_id="" device_id="" latest_version=""
 *                auto_update_offset="" twitter_enabled="0">
 *   <subscription id="1" title="" rss_url="" rss_path="" description="" bundle_name="" bundle_id=""
 *                 bundle_owner_id="" feed_id="" subscription_id="" subscribed="1" custom="0"
 *                 protected="0" />
 * </subscriptions>
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace SyvoRia
{
    public class SubscriptionCollection : List<Subscription>
    {
        private bool succeeded = false;
        private string message = "";
        private string command = "";
        private string httpETag = "";
        private string httpLastModifiedDate = "";
        private string lastUpdateDate = "";

        /// <summary>
        /// True when the server answered success="1"; false otherwise, and on a loaded file.
        /// </summary>
        public bool Succeeded
        {
            get { return succeeded; }
        }

        public string Message
        {
            get { return message; }
        }

        /// <summary>
        /// "prompt_password", "prompt_display" or empty.
        /// </summary>
        public string Command
        {
            get { return command; }
        }

        public string HttpETag
        {
            get { return httpETag; }
            set { httpETag = value; }
        }

        public string HttpLastModifiedDate
        {
            get { return httpLastModifiedDate; }
            set { httpLastModifiedDate = value; }
        }

        public string LastUpdateDate
        {
            get { return lastUpdateDate; }
            set { lastUpdateDate = value; }
        }

        /// <summary>
        /// Reads the server's answer. Malformed XML throws; the caller treats that as an invalid
        /// list.
        /// </summary>
        public void LoadFromXmlFile(string xmlFile)
        {
            XmlElement root = Read(xmlFile);
            succeeded = root.GetAttribute("success") == "1";
            message = root.GetAttribute("message");
            command = root.GetAttribute("command");

            if (succeeded)
            {
                TakeAccountValues(root);
            }
        }

        /// <summary>
        /// Reads the collection saved by Save; without the file the collection stays empty.
        /// </summary>
        public void Load()
        {
            string xmlFile = MC_Cache.ConfigObj.SummarySubscriptionsXmlFile;
            if (!File.Exists(xmlFile))
            {
                return;
            }

            XmlElement root = Read(xmlFile);
            httpETag = root.GetAttribute("http_etag");
            httpLastModifiedDate = root.GetAttribute("http_last_modified");
            lastUpdateDate = root.GetAttribute("last_update");
        }

        private XmlElement Read(string xmlFile)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(xmlFile);

            XmlElement root = document.DocumentElement;
            Clear();
            foreach (XmlElement node in root.SelectNodes("subscription"))
            {
                int id;
                if (!int.TryParse(node.GetAttribute("id"), out id))
                {
                    id = Count + 1;
                }
                string title = node.GetAttribute("title");

                Add(new Subscription(id, title, DataTools.GetHash(title),
                    node.GetAttribute("rss_url"), node.GetAttribute("rss_path"), node.GetAttribute("description"),
                    node.GetAttribute("bundle_name"), node.GetAttribute("subscribed") == "1",
                    node.GetAttribute("custom") == "1", node.GetAttribute("send_to_server") == "1",
                    node.GetAttribute("feed_id"), node.GetAttribute("subscription_id"),
                    node.GetAttribute("protected") == "1", node.GetAttribute("bundle_id"),
                    node.GetAttribute("bundle_owner_id")));
            }
            return root;
        }

        /// <summary>
        /// Only the values the answer carries are set; an offset marks the offset as the server's.
        /// </summary>
        private void TakeAccountValues(XmlElement root)
        {
            MC_Config config = MC_Cache.ConfigObj;

            if (root.HasAttribute("user_id"))
            {
                config.DratarelUserId = root.GetAttribute("user_id");
            }
            if (root.HasAttribute("device_id"))
            {
                config.DratarelDeviceId = root.GetAttribute("device_id");
            }
            if (root.HasAttribute("latest_version"))
            {
                config.LatestMobileVersion = root.GetAttribute("latest_version");
            }
            if (root.HasAttribute("twitter_enabled"))
            {
                config.DratarelTwitterEnabled = root.GetAttribute("twitter_enabled") == "1";
            }

            int offset;
            if (int.TryParse(root.GetAttribute("auto_update_offset"), out offset))
            {
                config.AutoUpdateOffset = offset;
                config.IsAutoUpdateOffsetFromServer = true;
            }
        }

        /// <summary>
        /// Writes a temporary file and moves it over the real one. Any failure is rethrown wrapped
        /// in DataException.
        /// </summary>
        public void Save()
        {
            string xmlFile = MC_Cache.ConfigObj.SummarySubscriptionsXmlFile;
            string tempFile = DataTools.CreateTmpFilePath(xmlFile);
            try
            {
                XmlTextWriter writer = new XmlTextWriter(tempFile, new UTF8Encoding(false));
                writer.WriteStartDocument();
                writer.WriteStartElement("subscriptions");
                writer.WriteAttributeString("success", "1");
                writer.WriteAttributeString("http_etag", httpETag);
                writer.WriteAttributeString("http_last_modified", httpLastModifiedDate);
                writer.WriteAttributeString("last_update", lastUpdateDate);

                foreach (Subscription s in this)
                {
                    writer.WriteStartElement("subscription");
                    writer.WriteAttributeString("id", s.Id.ToString());
                    writer.WriteAttributeString("title", s.Title);
                    writer.WriteAttributeString("rss_url", s.RssUrl);
                    writer.WriteAttributeString("rss_path", s.RssPath);
                    writer.WriteAttributeString("description", s.Description);
                    writer.WriteAttributeString("bundle_name", s.BundleName);
                    writer.WriteAttributeString("bundle_id", s.BundleId);
                    writer.WriteAttributeString("bundle_owner_id", s.BundleOwnerId);
                    writer.WriteAttributeString("feed_id", s.FeedId);
                    writer.WriteAttributeString("subscription_id", s.SubscriptionId);
                    writer.WriteAttributeString("subscribed", s.SubscribedTo ? "1" : "0");
                    writer.WriteAttributeString("custom", s.Custom ? "1" : "0");
                    writer.WriteAttributeString("protected", s.IsProtected ? "1" : "0");
                    writer.WriteAttributeString("send_to_server", s.SendToServer ? "1" : "0");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
                MC_StorageManager.SafeMove(tempFile, xmlFile);
            }
            catch (Exception ex)
            {
                throw new DataException("Couldn't save subscriptions", ex);
            }
        }
    }
}
