/*
 * Keeps a queue of pending server actions as one XML document, kept in memory and saved to a file
 * path taken from the cached configuration. A single shared instance opens or creates that file
 * when first used. Each Add method fills a string template for one action element and appends it
 * under the root actions element. Callers then send the document text from
 * GetServerActionsXmlCommand, may stamp send-to-friend tokens or look up actions by id, and call
 * SaveToDisk to persist or ClearAllItems to reset. Action ids come from the count of action
 * elements already present, so they depend on the order of inserts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace SyvoRia
{
    class MC_ServerActionQueue
    {
        private static MC_ServerActionQueue instance;
        /// <summary>
        /// Lazily creates the single instance on first access. If the constructor throws because
        /// the configuration is missing, the field stays null and the next access tries again.
        /// </summary>
        public static MC_ServerActionQueue Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MC_ServerActionQueue();
                }
                return instance;
            }
        }

        /// <summary>
        /// Counts every action element at any depth through the XPath "//action", including result
        /// entries added by AddActionItemProcessResult.
        /// </summary>
        public int ActionItemsCount 
        {
            get 
            {
                XmlNodeList colNodes = queueDocument.SelectNodes("//action");
                return colNodes.Count;
            }
        }

        /// <summary>
        /// Counts only action elements whose type attribute is "s2f", which are the ones
        /// AddSendToFriend creates and InsertS2FTokens later fills.
        /// </summary>
        public int S2FArticlesCount
        {
            get
            {
                XmlNodeList colNodes = queueDocument.SelectNodes("//action[@type='s2f']");
                return colNodes.Count;
            }
        }

        #region Private members

        /// <summary>
        /// File the queue is loaded from and saved to, set once in the constructor from the
        /// configuration.
        /// </summary>
        private string serverActionQueuePath = "";
        /// <summary>
        /// The whole queue. It is created in OpenQueueDocument and changed in place by every Add
        /// method, ClearAllItems and InsertS2FTokens.
        /// </summary>
        private XmlDocument queueDocument;

        /// <summary>
        /// These match the type attribute values written by the add-now-playing and send-to-Twitter
        /// templates.
        /// </summary>
        public const string TYPE_ADD_NOWPLAYINGITEM = "addNowPlayingItem";
        public const string TYPE_SEND_TO_TWITTER = "sendToTwitter";

        //format parameters should be: deviceId, phone, imei
        private const string emptyQueueXmlDocumentFormat = "<?xml version='1.0' encoding='utf-8' ?><actions device_id='{0}' phone='{1}' imei='{2}'>{3}</actions>";
        //format parameters should be: action id, feed id, in feed id, timestamp
        private const string emptySaveActionXmlNodeFormat = "<action id='{0}' type='save' feed_id='{1}' in_feed_id='{2}' timestamp='{3}' />";
        //format parameters should be: action id, package id, feed id, timestamp
        private const string emptySubscribeActionXmlNodeFormat = "<action id='{0}' type='subscribe' bundle_id='{1}' feed_id='{2}' timestamp='{3}' />";
        //format parameters should be: action id, package id, feed url, timestamp
        private const string emptySubscribeURLActionXmlNodeFormat = "<action id='{0}' type='subscribe' bundle_id='{1}' feed_url='{2}' timestamp='{3}' />";
        //format parameters should be: action id, feed id, timestamp
        private const string emptyDeleteFeedActionXmlNodeFormat = "<action id='{0}' type='deleteFeed' feed_id='{1}' timestamp='{2}' />";
        //format parameters should be: action id, feed id, timestamp
        private const string emptyUnsubscribeActionXmlNodeFormat = "<action id='{0}' type='unsubscribe' feed_id='{1}' timestamp='{2}' />";
        //format parameters should be: action id, bundle, bundle id, feed id, item hash, timestamp
        private const string emptyReadArticleActionXmlNodeFormat = "<action id='{0}' bundle='{1}' bundle_id='{2}' feed_id='{3}' item_hash='{4}' timestamp='{5}' />";
        //format parameters should be: action id, timestamp
        private const string emptySaltActionXmlNodeFormat = "<action id='{0}' type='salt' timestamp='{1}' />";
        //format parameters should be: action id, id_feed, dl_images, dl_media, dl_frequency, dl_keep_recent, dl_update_time, dl quota, timestamp
        private const string emptyPolicyChangeXmlNodeFormat = "<action id='{0}' type='policy' feed_id='{1}' dl_images='{2}' dl_media='{3}' dl_frequency='{4}' dl_keep_recent='{5}' dl_update_time='{6}' dl_quota='{7}' timestamp='{8}'/>";
        //format parameters should be: action id, id_feed, timestamp
        private const string emptyPolicyRemoveXmlNodeFormat = "<action id='{0}' type='removePolicy' feed_id='{1}' timestamp='{2}'/>";
        
        //format parameters should be: action id, type (success, failure, error), success (1/0), message, response
        private const string emptyActionsResponseXmlNodeFormat = "<action id='{0}' type='{1}' success='{2}' message='{3}' response='{4}' />";
        //format parameters should be: action id, timestamp
        private const string emptyResetNowPlayingListXmlNodeFormat = "<action id='{0}' type='resetNowPlayingList' timestamp='{1}' />";
        //format parameters should be: action id, item id, item_hash, timestamp
        private const string emptyRemoveNowPlayingItemXmlNodeFormat = "<action id='{0}' type='removeNowPlayingItem' item_id='{1}' item_hash='{2}' timestamp='{3}' />";
        //format parameters should be: action id, feed_id, timestamp, item title, item pubDate, item link url, item description, item enclosure url, enclosure length, enclosure type
        private const string emptyAddNowPlayingItemXmlNodeFormat = "<action id='{0}' type='addNowPlayingItem' feed_id='{1}' item_id='0' timestamp='{2}'><title><![CDATA[{3}]]></title><pubDate>{4}</pubDate><link><![CDATA[{5}]]></link><description><![CDATA[{6}]]></description><enclosure url='{7}' length='{8}' type='{9}' /></action>";
        //format parameters should be: title, pubDate, link, description, enclosure url, enclosure length, enclosure type
        private const string actionSaveItemInnerTextFormat = "<title><![CDATA[{0}]]></title><pubDate>{1}</pubDate><link><![CDATA[{2}]]></link><description><![CDATA[{3}]]></description><enclosure url='{4}' length='{5}' type='{6}' />";
        //format parameters should be: action id, timestamp, to, comment, title, link, feedTitle, feedUrl
        private const string emptyS2FXmlNodeFormat = "<action id='{0}' type='s2f' token='' timestamp='{1}'><to><![CDATA[{2}]]></to><comment><![CDATA[{3}]]></comment><title><![CDATA[{4}]]></title><link><![CDATA[{5}]]></link><feedTitle><![CDATA[{6}]]></feedTitle><feedUrl><![CDATA[{7}]]></feedUrl></action>";
        //format parameters should be: action id, timestamp, link url, message, username, password
        private const string emptyS2TwiiterXmlNodeFormat = "<action id='{0}' type='sendToTwitter' timestamp='{1}'><link><![CDATA[{2}]]></link><message><![CDATA[{3}]]></message><username><![CDATA[{4}]]></username><password><![CDATA[{5}]]></password></action>";
        //format parameters should be: action id, timestamp, link url, message
        private const string emptyS2TwiiterOAuthXmlNodeFormat = "<action id='{0}' type='sendToTwitter' timestamp='{1}'><link><![CDATA[{2}]]></link><message><![CDATA[{3}]]></message></action>";
        #endregion
        /// <summary>
        /// The configuration must be loaded before the first access to Instance. Both the file path
        /// and the device attributes written into a new document come from it.
        /// </summary>
        private MC_ServerActionQueue() 
        {
            if (MC_Cache.ConfigObj == null)
            {
                throw new ArgumentException("MC_Cache.ConfigObj cannot be null");
            }

            serverActionQueuePath = MC_Cache.ConfigObj.ServerActionQueueXmlFilePath;
            OpenQueueDocument();
        }

        #region Private methods

        /// <summary>
        /// Loads the existing queue file. If the file is missing or fails to parse, it builds an
        /// empty document with the device attributes and an empty actions body and writes it to
        /// disk straight away. A parse failure therefore replaces the old file, and any actions it
        /// held are gone.
        /// </summary>
        private void OpenQueueDocument()
        {
            queueDocument = new XmlDocument();
            bool newFile = false;

            if (File.Exists(serverActionQueuePath))
            {
                try
                {
                    queueDocument.Load(serverActionQueuePath);
                }
                catch (Exception ex)
                {
                    MC_Logger.logException(ex.ToString(), "Error loading server action queue document");
                    newFile = true;
                }
            }
            else
            {
                newFile = true;
            }

            if (newFile)
            {
                MC_Config config = MC_Cache.ConfigObj;
                string queueDocString = string.Format(emptyQueueXmlDocumentFormat,
                    config.DratarelDeviceId, config.PhoneNumber, config.SerialNumber, "");

                queueDocument.LoadXml(queueDocString);
                queueDocument.Save(serverActionQueuePath);
            }
            else
            {
                // An existing file may carry outdated device values, so they are refreshed from
                // the configuration. The change stays in memory until SaveToDisk.
                FillPhoneInformation();
            }

            // Final guard: an empty serialization means neither the load nor the rebuild produced
            // a document, and construction fails.
            if (queueDocument.OuterXml.Length == 0)
            {
                throw new Exception("Error Initializing SaveArticles Queue document");
            }
        }

        /// <summary>
        /// Overwrites the device_id, phone and imei attributes on the root element. If one of them
        /// is absent, the indexer returns null and the NullReferenceException is logged. Attributes
        /// set before that point keep their new values.
        /// </summary>
        private void FillPhoneInformation()
        {
            try
            {
                XmlNode actionsNode = queueDocument.SelectSingleNode("//actions");
                if (actionsNode != null)
                {
                    MC_Config config = MC_Cache.ConfigObj;
                    actionsNode.Attributes["device_id"].Value = config.DratarelDeviceId;
                    actionsNode.Attributes["phone"].Value = config.PhoneNumber;
                    actionsNode.Attributes["imei"].Value = config.SerialNumber;
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get device information");
            }
        }

        /// <summary>
        /// The next id equals the number of action elements. For example, with ids 0, 1 and 2
        /// queued, the next action gets 3. After ClearAllItems the numbering starts again at 0.
        /// </summary>
        private int GetNextActionId()
        {
            int id = 0;
            XmlNodeList colNodes = queueDocument.SelectNodes("//action");
            if (colNodes != null)
            {
                id = colNodes.Count;
            }
            return id;
        }

        /// <summary>
        /// Prepares text for use inside a CDATA section. Each "]]&gt;" is split across two sections
        /// so it cannot end the section early. For example, "a]]&gt;b" becomes
        /// "a]]]]&gt;&lt;![CDATA[&gt;b", which the parser reads back as "a]]&gt;b". Null becomes an
        /// empty string.
        /// </summary>
        private static string CData(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("]]>", "]]]]><![CDATA[>");
        }

        /// <summary>
        /// Escapes the five XML special characters so the value can sit in an attribute or element
        /// text. The ampersand is replaced first. Otherwise the ampersands of the entities added
        /// afterward would be escaped again, and "&lt;" would end up as "&amp;amp;lt;".
        /// </summary>
        private static string XmlText(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("'", "&apos;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Appends by rebuilding the root element's InnerXml from its current markup plus the new
        /// fragment, so the whole body is reparsed on each insert. A malformed fragment, or a
        /// missing actions element, causes an exception that is logged with only its type name and
        /// the fragment text, and is not rethrown.
        /// </summary>
        private void InsertNewActionNode(string newItemXmlText)
        {
            try
            {
                XmlNode actionsNode = queueDocument.SelectSingleNode("//actions");
                actionsNode.InnerXml += newItemXmlText;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.GetType().ToString(), "Error adding node to action querry: " + newItemXmlText);
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Works in two steps: it inserts an empty save action, then fetches the last action
        /// element in document order and sets its child elements. The second step relies on the
        /// insert having just appended that element at the end.
        /// </summary>
        public void AddSaveArticle(string original_feed_id, string custom_feed_id, 
            string title, string publishDate, string link, string description, string enclosureUrl, string enclosureLenght, string enclosureType)
        {
            string actionXmlNode = string.Format(emptySaveActionXmlNodeFormat,
                GetNextActionId(), original_feed_id, custom_feed_id, DataTools.GetUTCNowTimestamp());

            InsertNewActionNode(actionXmlNode);

            // The link is converted from HTML character references to text before the CDATA
            // escaping. The enclosure URL goes through the URL helper because it lands in an
            // attribute.
            string linkTemp = CData(DataTools.ConvertHTMLCharsToText(link));
            string enclosureTemp = DataTools.CreateXMLSafeURL(enclosureUrl);

            XmlNodeList colNodes = queueDocument.SelectNodes("//action");
            XmlNode lastActionNode = colNodes[colNodes.Count - 1];

            // An empty or null description becomes a single space inside the CDATA section rather
            // than empty content.
            string innerText = string.Format(actionSaveItemInnerTextFormat,
                CData(title), XmlText(publishDate), linkTemp, string.IsNullOrEmpty(description) ? " " : CData(description), 
                enclosureTemp, XmlText(enclosureLenght), XmlText(enclosureType));
            
            lastActionNode.InnerXml = innerText;
        }

        /// <summary>
        /// The bundle and feed ids go into attributes exactly as given.
        /// </summary>
        public void AddSubscribe(string bundle_id, string feed_id)
        {
            string actionXmlNode = string.Format(emptySubscribeActionXmlNodeFormat, 
                GetNextActionId(), bundle_id, feed_id, DataTools.GetUTCNowTimestamp());
            InsertNewActionNode(actionXmlNode);
        }

        /// <summary>
        /// The URL is normalized by DataTools.FixURL before it is placed in the feed_url attribute.
        /// The other subscribe variant sends a feed_id instead.
        /// </summary>
        public void AddSubscribeURL(string bundle_id, string feed_URL)
        {
            string feed_url_clone = DataTools.FixURL(feed_URL);
            string actionXmlNode = string.Format(emptySubscribeURLActionXmlNodeFormat,
                GetNextActionId(), bundle_id, feed_url_clone, DataTools.GetUTCNowTimestamp());
            InsertNewActionNode(actionXmlNode);
        }

        public void AddDeleteFeed(string feed_id)
        {
            string actionXmlNode = string.Format(emptyDeleteFeedActionXmlNodeFormat,
                GetNextActionId(), feed_id, DataTools.GetUTCNowTimestamp());
            InsertNewActionNode(actionXmlNode);
        }


        public void AddUnsubscribe(string feed_id)
        {
            string actionXmlNode = string.Format(emptyUnsubscribeActionXmlNodeFormat,
                GetNextActionId(), feed_id, DataTools.GetUTCNowTimestamp());

            InsertNewActionNode(actionXmlNode);
        }

        /// <summary>
        /// The bundle id is mapped through GetReservedBundleServerId, and the bundle name goes
        /// through the URL helper before both are written as attributes. The escaped item title
        /// fills the item_hash attribute. Any failure is logged and nothing is queued.
        /// </summary>
        public void AddReadArticle(string bundle, string bundle_id, string feed_id, string item_title)
        {
            try
            {
                bundle_id = DataTools.GetReservedBundleServerId(bundle_id);
                bundle = DataTools.CreateXMLSafeURL(bundle);

                string actionXmlNode = string.Format(emptyReadArticleActionXmlNodeFormat,
                    GetNextActionId(), bundle, bundle_id, feed_id, XmlText(item_title), DataTools.GetUTCNowTimestamp());

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add read article information");
            }
           
        }

        /// <summary>
        /// Each empty or null field becomes a single space. Every other value is CDATA-escaped for
        /// its child element. The token attribute starts empty and is filled later by
        /// InsertS2FTokens.
        /// </summary>
        public void AddSendToFriend(string to, string comment, string title, string link, string feedTitle, string feedUrl)
        {
            try
            {
                string actionXmlNode = string.Format(emptyS2FXmlNodeFormat,
                    GetNextActionId(), DataTools.GetUTCNowTimestamp(),
                    string.IsNullOrEmpty(to)? " " : CData(to), 
                    string.IsNullOrEmpty(comment) ? " " : CData(comment), 
                    string.IsNullOrEmpty(title) ? " " : CData(title), 
                    string.IsNullOrEmpty(link) ? " " : CData(link), 
                    string.IsNullOrEmpty(feedTitle) ? " " : CData(feedTitle), 
                    string.IsNullOrEmpty(feedUrl) ? " " : CData(feedUrl));

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add sendToFriend item");
            }
        }

        /// <summary>
        /// With no user name, the OAuth template is used. It has only four placeholders, so
        /// string.Format ignores the user name and password arguments and no credential elements
        /// are written. Otherwise both are written as CDATA children.
        /// </summary>
        public void AddSendToTwitter(string userName, string password, string message, string link)
        {
            try
            {
                string baseString = emptyS2TwiiterXmlNodeFormat;
                if (string.IsNullOrEmpty(userName))
                {
                    baseString = emptyS2TwiiterOAuthXmlNodeFormat;
                }

                string actionXmlNode = string.Format(baseString,
                    GetNextActionId(), DataTools.GetUTCNowTimestamp(), CData(link), CData(message), 
                    CData(userName), 
                    CData(password));

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add sendToFriend item");
            }
        }

        /// <summary>
        /// Encodes the policy as attributes. The feed id comes from the Policy object,
        /// DownloadImages becomes "1" or "0", the download policy enum becomes its integer value,
        /// and the base time uses a 24-hour clock, so 2:05 PM is written as "14:05:00".
        /// </summary>
        public void AddUpdateServerPolicy(string feedId, Policy policy)
        {
            try
            {
                string polichyStr = "3";
                int policyInt = (int)policy.DownloadPolicy;
                polichyStr = policyInt.ToString();

                string actionXmlNode = string.Format(emptyPolicyChangeXmlNodeFormat,
                    GetNextActionId(), policy.FeedId,
                    (policy.DownloadImages ? "1" : "0"),
                    polichyStr,
                    policy.UpdateFrequency.ToString(),
                    policy.KeepRecentPodcastsCount.ToString(),
                    policy.UpdateBaseTime.ToString("HH:mm:ss"),
                    policy.MemoryQuota.ToString(),
                    DataTools.GetUTCNowTimestamp());

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }
        }

        public void AddRemoveServerPolicy(string feedId)
        {
            try
            {
                string actionXmlNode = string.Format(emptyPolicyRemoveXmlNodeFormat,
                    GetNextActionId(), feedId,
                    DataTools.GetUTCNowTimestamp());

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }  
        }

        /// <summary>
        /// Records the outcome of an action the server processed. Unlike the other Add methods, it
        /// takes its id from the caller instead of GetNextActionId. Every text value is escaped
        /// because they all go into attributes, and success is written as "1" or "0".
        /// </summary>
        public void AddActionItemProcessResult(string id, string type, bool success, string message, string response)
        {
            try
            {
                string actionXmlNode = string.Format(emptyActionsResponseXmlNodeFormat,
                    XmlText(id), XmlText(type), success ? "1" : "0", XmlText(message), XmlText(response));

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }
        }

        /// <summary>
        /// Adds a parameterless action that carries only the next id and the current UTC timestamp.
        /// </summary>
        public void AddResetNowPlayingList()
        {
            try
            {
                string actionXmlNode = string.Format(emptyResetNowPlayingListXmlNodeFormat,
                    GetNextActionId(), DataTools.GetUTCNowTimestamp());

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }   
        }

        /// <summary>
        /// Builds the add-now-playing action from an Article. Here the timestamp attribute is the
        /// article's publish date, not the time of queuing. The pubDate element holds the article's
        /// PubDate converted to a string.
        /// </summary>
        public void AddInsertNowPlayingItem(Article article)
        {
            try
            {
                string actionXmlNode = emptyAddNowPlayingItemXmlNodeFormat;

                string linkTemp = CData(DataTools.ConvertHTMLCharsToText(article.Link));
                string enclosureTemp = DataTools.CreateXMLSafeURL(article.MediaLink);

                DateTime publishDate = DataTools.GetArticlePublishDate(article);
                // DateTime.MinValue is the no-date result of GetArticlePublishDate. The current
                // UTC time is used instead, so the timestamp is never derived from MinValue.
                if (publishDate == DateTime.MinValue)
                {
                    publishDate = DateTime.UtcNow;
                }

                actionXmlNode = string.Format(actionXmlNode,
                    GetNextActionId(), article.OwnerFeedId, DataTools.GetUTCTimestamp(publishDate),
                    CData(article.Title),

                    XmlText(Convert.ToString(article.PubDate)),
                    linkTemp,
                    string.IsNullOrEmpty(article.Description) ? " " : CData(article.Description),
                    enclosureTemp,
                    XmlText(Convert.ToString(article.MediaLength)),
                    XmlText(Convert.ToString(article.Type))

                 );

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }
        }


        /// <summary>
        /// Both the server item id and the hash are escaped because they go into attributes.
        /// </summary>
        public void AddRemoveNowPlayingItem(string server_id, string item_hash)
        {
            try
            {
                string actionXmlNode = string.Format(emptyRemoveNowPlayingItemXmlNodeFormat,
                     GetNextActionId(), XmlText(server_id), XmlText(item_hash), DataTools.GetUTCNowTimestamp());

                InsertNewActionNode(actionXmlNode);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't add updateServerPolicy item");
            }
        }
        /// <summary>
        /// Removes every queued action but keeps the root element and its device attributes. The
        /// file is only updated when SaveToDisk is called, and new ids start again at 0.
        /// </summary>
        public void ClearAllItems()
        {
            XmlNode actionsNode = queueDocument.SelectSingleNode("//actions");
            if (actionsNode != null)
            {
                actionsNode.InnerXml = "";
            }
        }

        /// <summary>
        /// Returns the whole document as a string, including its XML declaration. This is the
        /// request body built from the queued actions.
        /// </summary>
        public string GetServerActionsXmlCommand()
        {
            return queueDocument.OuterXml;
        }

        /// <summary>
        /// Write failures are logged and not rethrown, so the caller gets no signal that the file
        /// may be out of date.
        /// </summary>
        public void SaveToDisk()
        {
            try
            {
                queueDocument.Save(serverActionQueuePath);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't save server action queue to disk");
            }
        }

        /// <summary>
        /// Builds a separate request document and does not touch the queue. It creates nCount salt
        /// actions with ids 0 to nCount-1, so nCount 2 yields ids 0 and 1, and zero or a negative
        /// count yields an empty actions body. The device_id attribute is left empty and the phone
        /// and imei values come from the configuration.
        /// </summary>
        public string GetSALTRequest(int nCount)
        {
            MC_Config config = MC_Cache.ConfigObj;
            StringBuilder actionsInnerXmlNodes = new StringBuilder();
            for (int i = 0; i < nCount; ++i)
            {
                string xmlNode = string.Format(emptySaltActionXmlNodeFormat, i.ToString(), DataTools.GetUTCNowTimestamp());
                actionsInnerXmlNodes.Append(xmlNode);
            }

            return string.Format(emptyQueueXmlDocumentFormat,
                    "", config.PhoneNumber, config.SerialNumber,
                    actionsInnerXmlNodes.ToString());
        }

        /// <summary>
        /// Pairs the tokens with the s2f actions in document order and stops at the shorter list.
        /// With three s2f actions and two tokens, only the first two are stamped, and their ids are
        /// returned in that order.
        /// </summary>
        public List<int> InsertS2FTokens(List<string> tokens)
        {
            List<int> ret = new List<int>();

            try
            {
                XmlNodeList s2fNodes = queueDocument.SelectNodes("//action[@type='s2f']");
                for (int i = 0; i < s2fNodes.Count && i < tokens.Count; ++i)
                {
                    s2fNodes[i].Attributes["token"].Value = tokens[i];
                    // The returned ids let the caller match tokens to actions. If an id is not an
                    // integer, the exception handler returns the ids collected so far, and any
                    // tokens already set stay in the document.
                    ret.Add(Convert.ToInt32(s2fNodes[i].Attributes["id"].Value));
                }

                return ret;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert S2F token");
                return ret;
            }
        }

        /// <summary>
        /// Embeds actionId in a single-quoted XPath literal. Returns null when no action has that
        /// id, or when the expression cannot be evaluated, for example because the id contains a
        /// quote. That case is logged.
        /// </summary>
        public XmlNode GetServerActionsXmlNode(string actionId)
        {
            XmlNode node = null;
            try
            {
                node = queueDocument.SelectSingleNode("//action[@id='" + actionId + "']");
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Error selecting action node");
            }
            return node;
        }
        #endregion
    }
}
