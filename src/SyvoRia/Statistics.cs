/*
 * Keeps an in-memory XML log of app usage, grouped into one clientRun element per session, and
 * persists it encrypted to the configured statistics file. Load must run before anything else,
 * because every other method reads the document it builds. Load reads the file, or creates it from
 * an empty template stamped with device details, and closes any session that has a start but no
 * end. ClientStart, ClientEnd and the Activity methods then append activity elements to the active
 * session. The shared activeClientRunNode field decides which session receives them.
 * GetStatisticsXMLText and Clear produce the report text and prune sent sessions, and Save writes
 * the whole document back.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;

namespace SyvoRia
{
    /// <summary>
    /// Single shared instance that owns the statistics document, the active session node and the
    /// time of the last session end. Each public method catches its own exceptions and logs them,
    /// so callers never see a failure.
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// Appended to the statistics element to open a new, empty session.
        /// </summary>
        private static readonly string emptyClientRunNode = "<clientRun></clientRun>";

        /// <summary>
        /// Session markers; the only placeholder is the UTC timestamp from
        /// DataTools.GetUTCNowTimestamp.
        /// </summary>
        private static readonly string startFormat = "<activity type='start' timestamp='{0}' />"; 
        private static readonly string endFormat = "<activity type='end' timestamp='{0}' />"; 
        
        /// <summary>
        /// Activity templates: placeholders are filled in order as bundle, feed and item hash where
        /// present, with the timestamp always last.
        /// </summary>
        private static readonly string updateSubscriptionFormat = "<activity type='update-subscription' timestamp='{0}' />";
        private static readonly string updateBundleFormat = "<activity type='update-bundle' bundle_id='{0}' timestamp='{1}' />";
        private static readonly string updateFeedFormat = "<activity type='update-feed' bundle_id='{0}'  feed_id='{1}' timestamp='{2}' />";

        /// <summary>
        /// Values are inserted into the markup as they are, so an id containing an apostrophe or an
        /// angle bracket makes the fragment unparseable; the caller's catch then logs it and the
        /// activity is not recorded.
        /// </summary>
        private static readonly string readArticleSummaryFormat = "<activity type='read-summary' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";
        private static readonly string readArticleDescriptionFormat = "<activity type='read-article' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";
        private static readonly string readArticleMoreFormat = "<activity type='read-more' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";
        private static readonly string downloadMediaFormat = "<activity type='download-media' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";
        private static readonly string playMediaFormat = "<activity type='play-media' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";
        private static readonly string deleteMediaFormat = "<activity type='delete-media' bundle_id='{0}' feed_id='{1}' item_hash='{2}' timestamp='{3}' />";

        /// <summary>
        /// Template used when no valid file exists; the empty attributes are filled afterwards by
        /// FillPhoneInformation.
        /// </summary>
        private const string emptyStatisticsDocumentFormat = "<?xml version='1.0' encoding='utf-8' ?>" +
                                                           "<statistics " +
                                                           "v='' " +
                                                           "user_id='' " +
                                                           "device_id='' " +
                                                           "phone='' " +
                                                           "imei='' " +
                                                           "carrier='' " +
                                                           "oem_info='' " +
                                                           "platform_info='' " +
                                                           "os_version=''>" +
                                                           "</statistics>";

        /// <summary>
        /// Created on first use of Instance.
        /// </summary>
        private static Statistics instance = null;

        /// <summary>
        /// MinValue makes the first ClientStart see a huge gap, so it never reverts an earlier end.
        /// </summary>
        private DateTime lastClientEnd = DateTime.MinValue;

        private XmlNode activeClientRunNode = null;
        /// <summary>
        /// Reading this property creates a fresh session when none is active, so activities logged
        /// before ClientStart still land in a clientRun element.
        /// </summary>
        private XmlNode ActiveClientRunNode 
        {
            get
            {
                if (activeClientRunNode == null)
                {
                    InsertNewClientRunNode();
                }
                return activeClientRunNode;
            }
            set
            {
                activeClientRunNode = value;
            }
        }

        /// <summary>
        /// Null until Load runs.
        /// </summary>
        private XmlDocument usageStatisticsDocument = null;
        private XmlDocument UsageStatisticsDocument
        {
            get
            {
                return usageStatisticsDocument;
            }
        }

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private Statistics()
        {
        }

        /// <summary>
        /// Lazily creates the single instance; the document stays empty until Load is called.
        /// </summary>
        public static Statistics Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Statistics();
                }
                return instance;
            }
        }

        /// <summary>
        /// Adds an empty clientRun to the statistics element and makes it the active session.
        /// </summary>
        private void InsertNewClientRunNode()
        {
            try
            {
                if (UsageStatisticsDocument == null)
                {
                    MC_Logger.logit("InsertNewClientRunNode Warning: UsageStatisticsDocument is null");
                    Load();
                }

                XmlNode xmlNode = UsageStatisticsDocument.SelectSingleNode("//statistics");
                if (xmlNode == null)
                {
                    MC_Logger.logit("InsertNewClientRunNode Warning: statistics node is null");
                    Load();
                    xmlNode = UsageStatisticsDocument.SelectSingleNode("//statistics");
                }

                // Assigning InnerXml re-parses the statistics element's content and replaces every
                // child. The session nodes held before this line no longer belong to the document.
                xmlNode.InnerXml += emptyClientRunNode;

                // The nodes are re-selected after the rebuild, and the new session is the last one
                // in document order.
                XmlNodeList clientRunList = xmlNode.SelectNodes("//clientRun");
                activeClientRunNode = clientRunList[clientRunList.Count - 1];
                
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert new actions node");
            }
        }

        /// <summary>
        /// Undoes the most recent ClientEnd so that a quick restart continues the earlier session.
        /// For example, with runs [A(start…end), B(empty)], B is removed and A becomes active again
        /// without its end activity.
        /// </summary>
        private void RevertLastClientEnd()
        {
            try
            {
                XmlNode xmlNode = UsageStatisticsDocument.SelectSingleNode("//statistics");

                XmlNodeList clientRunList = xmlNode.SelectNodes("//clientRun");
                XmlNode lastClientRun = clientRunList[clientRunList.Count - 1];

                // remove last if it was empty
                if (lastClientRun.InnerXml.Length == 0)
                {
                    xmlNode.RemoveChild(lastClientRun);
                    clientRunList = xmlNode.SelectNodes("//clientRun");
                }

                // After any removal, the last remaining run becomes the active session; only its
                // first end activity is removed.
                activeClientRunNode = clientRunList[clientRunList.Count - 1];
                XmlNode endNode = activeClientRunNode.SelectSingleNode("activity[@type='end']");
                if (endNode != null)
                {
                    activeClientRunNode.RemoveChild(endNode);
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't revert end actions");
            }
        }

        /// <summary>
        /// Copies version, user, device and phone details from the cached config into the
        /// statistics element's attributes.
        /// </summary>
        private void FillPhoneInformation()
        {
            try
            {
                XmlNode xmlNode = usageStatisticsDocument.SelectSingleNode("//statistics");
                if (xmlNode != null)
                {
                    MC_Config cfg = MC_Cache.ConfigObj;

                    // The attributes are expected to exist; a loaded file missing one throws a
                    // NullReferenceException here, which is caught and logged.
                    xmlNode.Attributes["v"].Value = cfg.Version;
                    xmlNode.Attributes["user_id"].Value = cfg.DratarelUserId;
                    xmlNode.Attributes["device_id"].Value = cfg.DratarelDeviceId;
                    // Hardware and carrier strings go through DataTools.GetValidXMLText; version,
                    // ids and phone number are copied as they are.
                    xmlNode.Attributes["imei"].Value = DataTools.GetValidXMLText(cfg.SerialNumber);
                    xmlNode.Attributes["carrier"].Value = DataTools.GetValidXMLText(cfg.PhoneOperatorName);
                    xmlNode.Attributes["oem_info"].Value = DataTools.GetValidXMLText(cfg.PhoneOEMInfo);
                    xmlNode.Attributes["platform_info"].Value = DataTools.GetValidXMLText(cfg.PhonePlatformInfo);
                    xmlNode.Attributes["os_version"].Value = DataTools.GetValidXMLText(cfg.OSVersion);
                    xmlNode.Attributes["phone"].Value = cfg.PhoneNumber;
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get device information");
            }
        }

        /// <summary>
        /// Serializes the whole document, including the active session, and writes it encrypted to
        /// the statistics file path; failures go to the data error log.
        /// </summary>
        public void Save()
        {
            try
            {
                string decryptedStatistics = usageStatisticsDocument.OuterXml;
                DataTools.EncryptTextToFile(decryptedStatistics, MC_Cache.ConfigObj.StatisticsFilePath);
            }
            catch (Exception ex)
            {
                DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DataError, "Error saving actions file", ex.ToString());
            }
        }

        /// <summary>
        /// Builds the in-memory document from the encrypted file, repairing unfinished sessions, or
        /// creates a new file when none exists or it has no statistics element.
        /// </summary>
        public void Load()
        {
            try
            {
                // An existing document object is reused; LoadXml below replaces its content.
                if (usageStatisticsDocument == null)
                {
                    // Load the statistics file or create it if it doesn't exist                    
                    usageStatisticsDocument = new XmlDocument();
                }

                // Create and fill the statistics file if it doesn't exist
                bool createFile = false;
                // A missing file skips the parse and falls through to creating a new one.
                if (File.Exists(MC_Cache.ConfigObj.StatisticsFilePath))
                {
                    bool validStatisticsStructure = true;

                    // Decrypt the statistics string and loads it
                    string decryptedStatistics = DataTools.DecryptTextFromFile(MC_Cache.ConfigObj.StatisticsFilePath);
                    // The string holds the decrypted XML read from the file.
                    usageStatisticsDocument.LoadXml(decryptedStatistics); 
                    
                    StringBuilder badNodesXML = new StringBuilder();

                    XmlNode xmlNode = usageStatisticsDocument.SelectSingleNode("//statistics");
                    if (xmlNode == null)
                    {
                        validStatisticsStructure = false;
                        createFile = true;
                    }
                    else
                    {                        
                        XmlNodeList clientRunList = usageStatisticsDocument.SelectNodes("//clientRun");
                    
                        // Let's fix the statistics if there are any basic problems with the structure 
                        for (int i = 0; i < clientRunList.Count; i++)
                        {
                            // A run counts as damaged when it has a start activity but no end,
                            // usually after the app stopped without ClientEnd.
                            xmlNode = clientRunList[i].SelectSingleNode("activity[@type='start']");

                            XmlNode endNode = clientRunList[i].SelectSingleNode("activity[@type='end']");

                            // missing end node
                            if (endNode == null && xmlNode != null)
                            {
                                badNodesXML.Append(clientRunList[i].OuterXml);
                                validStatisticsStructure = false;

                                // Repair failures are rethrown, which sends control to the catch
                                // below and deletes the file.
                                RepairClientRunNode(clientRunList[i]);
                            }
                        }

                        // Repaired content is written back at once so the file on disk is
                        // consistent.
                        if (!validStatisticsStructure)
                        {
                            Save();
                        }

                        // An empty last run is reused as the active session instead of adding
                        // another empty one on the next activity.
                        if (clientRunList.Count > 0 && clientRunList[clientRunList.Count - 1].InnerXml.Length == 0)
                        {
                            activeClientRunNode = clientRunList[clientRunList.Count - 1];
                        }
                    }

                    if (!validStatisticsStructure)
                    {
                        MC_Logger.logit("Warning. Actions document Load(): Invalid structure. Invalid Nodes: \r\n" + 
                            badNodesXML.ToString());
                    }
                }
                else
                {
                    createFile = true;
                }

                // Also reached when the decrypted file parsed but had no statistics element; the
                // file is then replaced by the template.
                if (createFile)
                {
                    MC_Config cfg = MC_Cache.ConfigObj;
                    // Write the basic structure with some basic settings of the phone
                    usageStatisticsDocument.LoadXml(emptyStatisticsDocumentFormat);

                    // Device details must be filled before the first Save so the new file already
                    // carries them.
                    FillPhoneInformation();

                    Save();
                }
            }
            catch (Exception ex)
            {
                DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DataError, "Error loading actions file", ex.ToString());
                // Deleting an unreadable file makes the next Load start from the template instead
                // of failing again.
                MC_StorageManager.SafeDelete(MC_Cache.ConfigObj.StatisticsFilePath);
            }
        }

        /// <summary>
        /// Closes a run that has a start but no end by appending an end activity that reuses the
        /// timestamp of the run's last activity. For example, start at T1 followed by read-summary
        /// at T2 gains end at T2.
        /// </summary>
        private void RepairClientRunNode(XmlNode xmlNode)
        {
            try
            {
                if (xmlNode == null)
                {
                    return;
                }

                XmlNode startNode = xmlNode.SelectSingleNode("activity[@type='start']");
                XmlNode endNode = xmlNode.SelectSingleNode("activity[@type='end']");

                // missing end node
                if (startNode != null && endNode == null)
                {
                    // The end timestamp is the last recorded action, since the real stop time is
                    // unknown.
                    XmlNodeList Activities = xmlNode.SelectNodes("activity");

                    XmlNode item = Activities.Item(Activities.Count - 1);
                    // Throws if the last activity has no timestamp attribute; this is logged and
                    // rethrown below.
                    string timestamp = item.Attributes["timestamp"].InnerText;

                    string newClientRunNode = string.Format(endFormat, timestamp);

                    xmlNode.InnerXml += newClientRunNode;
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't repair clientRun node: " + xmlNode.OuterXml);
                // Rethrowing lets Load treat a failed repair as an unreadable file.
                throw ex;
            }
        }

        /// <summary>
        /// Returns the document text with the newest session left out, for reporting. Only sessions
        /// already closed or repaired are included, while the current run keeps collecting.
        /// </summary>
        public string GetStatisticsXMLText()
        {
            StringBuilder strBuilder = new StringBuilder(); 
            try
            {
                // Refreshes the device attributes in memory so the report carries current values;
                // this alone does not save them.
                FillPhoneInformation();

                XmlNode xmlNode = usageStatisticsDocument.SelectSingleNode("//statistics");
                XmlNodeList clientRunList = xmlNode.SelectNodes("//clientRun");

                // The last client-run can be empty if it hadn't any actions
                if (clientRunList.Count > 1)
                {
                    // The last run is detached only while serializing and appended back
                    // afterwards, so the stored document keeps it. With a single run nothing is
                    // appended and the result is the empty string.
                    XmlNode endNode = clientRunList[clientRunList.Count - 1];
                    endNode = xmlNode.RemoveChild(endNode);

                    strBuilder.Append(usageStatisticsDocument.OuterXml);
                    // AppendChild puts the run back at the end of the statistics element, where it
                    // was before.
                    xmlNode.AppendChild(endNode);
                }              

                return strBuilder.ToString();
                                
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get actions text");
            }

            // Also returned when the document is missing or serialization fails.
            return "";
        }

        /// <summary>
        /// Removes every session except the newest, then saves. This is meant to run after
        /// GetStatisticsXMLText, which excludes the same newest run.
        /// </summary>
        public void Clear()
        {
            try
            {
                XmlNode xmlNode = UsageStatisticsDocument.SelectSingleNode("//statistics");
                                
                XmlNodeList clientRunList = usageStatisticsDocument.SelectNodes("//clientRun");
                // The loop stops before the last index, so the active or empty run survives. With
                // three runs, indexes 0 and 1 are removed.
                for (int i = 0; i < clientRunList.Count - 1; i++)
                {
                    xmlNode.RemoveChild(clientRunList[i]);
                }

                Save();

            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get actions text");
            }            
        }

        /// <summary>
        /// Begins a session, or resumes the previous one when the last end was under two minutes
        /// ago.
        /// </summary>
        public void ClientStart()
        {
            try
            {
                // Uses local time on both sides; lastClientEnd is also set from DateTime.Now.
                TimeSpan elapsedTime = DateTime.Now.Subtract(lastClientEnd);

                // For example, an end at 10:00:00 and a start at 10:01:30 give 90 seconds, which
                // is below 120, so the previous run continues and no start activity is written.
                if (elapsedTime.TotalSeconds < 120d)
                {
                    // let's revert to a continuded run
                    RevertLastClientEnd();

                    return;
                }

                // A non-empty active run already holds a session, so a fresh clientRun is added;
                // an empty one is reused as it is.
                if (ActiveClientRunNode.InnerXml.Length != 0)
                {
                    InsertNewClientRunNode();
                }

                string newXmlStart = string.Format(startFormat, DataTools.GetUTCNowTimestamp());

                ActiveClientRunNode.InnerXml += newXmlStart;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert start node");
            }
        }

        /// <summary>
        /// Appends an end activity to the active session and records the local time for
        /// ClientStart's two-minute check.
        /// </summary>
        public void ClientEnd()
        {
            try
            {
                // The type comparison ignores case. Returning early avoids a duplicate end and
                // leaves lastClientEnd unchanged.
                if (ActiveClientRunNode.LastChild != null && 
                    ActiveClientRunNode.LastChild.Attributes["type"] != null && 
                    string.Compare(ActiveClientRunNode.LastChild.Attributes["type"].Value, "end", true) == 0)
                {
                    // we have just inserted a client end statistic
                    return;
                }

                string newXmlEnd = string.Format(endFormat, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newXmlEnd;

                // Set only after an end is written, so a failed append does not start the resume
                // window.
                lastClientEnd = DateTime.Now;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert end node");
            }
        }

        /// <summary>
        /// Logs a subscription update that has only a timestamp; like every Activity method it
        /// reaches ActiveClientRunNode, which may create a session first.
        /// </summary>
        public void ActivityUpdateSubscription()
        {
            try
            {                
                string newActivityNode = string.Format(updateSubscriptionFormat, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml +=  newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Logs a bundle update under the id that DataTools.GetReservedBundleServerId returns for
        /// bundleId.
        /// </summary>
        public void ActivityUpdateBundle(string bundleId)
        {
            try
            {
                // Every bundle-related activity maps the id through this call before formatting.
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(updateBundleFormat, bundleId, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Logs a feed update; only the bundle id is mapped, and the feed id is stored as given.
        /// </summary>
        public void ActivityUpdateFeed(string bundleId, string feedId)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(updateFeedFormat, bundleId, feedId, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

       

        /// <summary>
        /// Logs a summary view of an item; item hash and feed id are stored as given.
        /// </summary>
        public void ActivityReadArticleSummary(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(readArticleSummaryFormat, bundleId, feedId, itemHash, 
                    DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Same record shape as the summary view, typed read-article.
        /// </summary>
        public void ActivityReadArticleDescription(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(readArticleDescriptionFormat, bundleId, feedId, itemHash, 
                    DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Same record shape, typed read-more.
        /// </summary>
        public void ActivityReadArticleMore(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(readArticleMoreFormat, bundleId, feedId, itemHash, 
                    DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }
       
        /// <summary>
        /// Logs a media download for an item, with the same bundle mapping and record shape as the
        /// read activities.
        /// </summary>
        public void ActivityDownloadMedia(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(downloadMediaFormat, bundleId, feedId, itemHash, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Logs a media playback with the same record shape.
        /// </summary>
        public void ActivityPlayMedia(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(playMediaFormat, bundleId, feedId, itemHash, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }

        /// <summary>
        /// Logs a media deletion with the same record shape; as with every activity, nothing is
        /// saved until Save is called.
        /// </summary>
        public void ActivityDeleteMedia(string bundleId, string feedId, string itemHash)
        {
            try
            {
                bundleId = DataTools.GetReservedBundleServerId(bundleId);
                string newActivityNode = string.Format(deleteMediaFormat, bundleId, feedId, itemHash, DataTools.GetUTCNowTimestamp());
                ActiveClientRunNode.InnerXml += newActivityNode;
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't insert activity node");
            }
        }
    }
}
