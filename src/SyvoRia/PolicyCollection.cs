/*
 * Keeps the per-feed download policies in memory as a list and saves them to an XML file. Load
 * reads that file as a stream, or creates it holding a single global policy "0". Save writes the
 * whole list through a DataSet: one MetaTable row, then one PolicyItems element per policy.
 * GetPolicyById falls back to the global policy, so callers such as SetLastUpdate and
 * AutoDownloadMediaForFeed get a policy for feeds that have none of their own. SetLastUpdate
 * always ends by asking MC_AutoUpdater to reschedule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Data;



namespace SyvoRia
{
    public class PolicyCollection : List<Policy>
    {
        #region Data Version
        /// <summary>
        /// Written into MetaTable on every Save; Load skips this element and never compares it.
        /// </summary>
        private const string dataVersion = "1.0";
        public string DataVersion {
            get { return dataVersion; }
        }
        #endregion
        
        #region Load
        /// <summary>
        /// Appends to whatever the list already holds; errors are logged, not thrown, so a failure
        /// can leave the list partly filled.
        /// </summary>
        public void Load()
        {
            XmlTextReader xmlReader = null;
            StreamReader streamReader = null;
            try {
                if (!File.Exists(MC_Cache.ConfigObj.PolicyDBXmlFile)) {
                    // Seed new file with global policy
                    this.Add(new Policy("0", false, Policy.DownloadMediaPolicy.Manually, 86400, Policy.DefaultUpdateTime, 80, 2, DateTime.Now));
                    // If this Save throws its DataException, the outer catch logs it and the
                    // seeded policy stays in memory.
                    this.Save();
                }
                else {
                    streamReader = new StreamReader(MC_Cache.ConfigObj.PolicyDBXmlFile);
                    xmlReader = new XmlTextReader(streamReader);
                    // A null resolver means no external entities or DTDs are fetched while
                    // reading.
                    xmlReader.XmlResolver = null;
                    // read the file, ignoring the first (root) element
                    bool ignoringFirst = true;
                    // Create a cache and empty all the values in it
                    string feed_id = "";
                    // These hold the record being built; they are not reset between records, so a
                    // field missing from one PolicyItems element keeps the previous record's
                    // value.
                    bool dl_images = false;
                    int dl_frequency = 0;
                    DateTime dl_update_time = Policy.DefaultUpdateTime;
                    Policy.DownloadMediaPolicy dl_media_policy = Policy.DownloadMediaPolicy.Manually;
                    int dl_quota = 0;
                    int dl_keep_recent = 0;
                    DateTime dl_last_update = DateTime.Now;

                    // Read through the stream
                    while (true) {
                        try {
                            // On malformed XML the loop stops, but records gathered so far,
                            // including the unfinished one, are still added below.
                            if (!xmlReader.Read()) {
                                break;
                            }
                        }
                        catch {
                            // The XML is not well formed, so bail.
                            break;
                        }

                        // Checked before the node-type test; ReadElementString moves past the
                        // closing tag, so the end element is not seen again.
                        if (String.Compare(xmlReader.Name, "DataVersion", true) == 0) {
                            // Just ignore/skip this section.
                            xmlReader.ReadElementString();
                        }
                        else if (xmlReader.NodeType == XmlNodeType.Element) {

                            if (String.Compare(xmlReader.Name, "PolicyItems", true) == 0) {
                                // Save writes a PolicyItems element per row, so each new one marks
                                // the end of the previous record. The first has nothing before it
                                // to flush. The "id" column is never read.
                                if (ignoringFirst) {
                                    ignoringFirst = false;
                                }
                                else {
                                    if (feed_id.Length > 0) {
                                        this.Add(new Policy(feed_id, dl_images, dl_media_policy, dl_frequency, dl_update_time, dl_quota, dl_keep_recent, dl_last_update));
                                    }                                    
                                }
                            }
                            else if (String.Compare(xmlReader.Name, "feed_id", true) == 0) {
                                feed_id = xmlReader.ReadElementString();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_images", true) == 0){
                                dl_images = xmlReader.ReadElementContentAsBoolean();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_media_policy", true) == 0){
                                dl_media_policy = (Policy.DownloadMediaPolicy)xmlReader.ReadElementContentAsInt();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_frequency", true) == 0){
                                dl_frequency = xmlReader.ReadElementContentAsInt();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_update_time", true) == 0){
                                dl_update_time = xmlReader.ReadElementContentAsDateTime();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_quota", true) == 0){
                                dl_quota = xmlReader.ReadElementContentAsInt();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_keep_recent", true) == 0){
                                dl_keep_recent = xmlReader.ReadElementContentAsInt();
                            }
                            else if (String.Compare(xmlReader.Name, "dl_last_update", true) == 0){
                                dl_last_update = xmlReader.ReadElementContentAsDateTime();
                            }
                        }
                    } // end while

                    // Flushes the last record, which no following PolicyItems element closes;
                    // ignoringFirst is still true only when no PolicyItems was found.
                    if (!ignoringFirst) {
                        if (feed_id.Length > 0) {
                            this.Add(new Policy(feed_id, dl_images, dl_media_policy, dl_frequency, dl_update_time, dl_quota, dl_keep_recent, dl_last_update));
                        }
                    }
                }
            }
            catch (Exception ex) {
                MC_Logger.logException(ex.ToString(), "Subscriptions: cannot readXML" + MC_Cache.ConfigObj.SubscriptionsXmlFile);
            }
            finally {
                // Clean up
                if (xmlReader != null) {
                    xmlReader.Close();
                }                                
                if (streamReader != null) {
                    streamReader.Close();
                }
            }
        }
        #endregion

        /// <summary>
        /// Stamps the last update time, saves, and then always reschedules the auto updater, even
        /// when this fails.
        /// </summary>
        public void SetLastUpdate(string feed_id)
        {            
            try {
                // id is used only for the global check; GetPolicyById does its own empty-to-"0"
                // mapping.
                string id = feed_id.Length > 0 ? feed_id : "0";
                // For a feed without its own policy this returns the global one, so the global
                // policy's time is stamped instead.
                Policy p = GetPolicyById(feed_id);
                DateTime scheduleFromTime = DateTime.Now;
                p.LastUpdateTime =  DateTime.Now;
                // Only a request for the global id stamps every policy, so all feeds count their
                // next update from the same moment.
                if (Policy.IsGlobalPolicy(id)) {
                    // Update all policies to the global policies time.
                    // This has the implication of rescheduling all default
                    // subscriptions to the same time - big deal.
                    foreach (Policy pol in this) {
                        pol.LastUpdateTime = scheduleFromTime;
                    }
                }
                // A Save failure throws DataException, which the catch below logs.
                Save();
            }
            catch (Exception ex) {
                MC_Logger.logException(ex.ToString(), "MC_PolicyDB SetLastUpdate: modify entry, failed thisTable.Rows.Add " + feed_id);
            }
            finally {
                MC_AutoUpdater.Instance.ScheduleNextUpdate();
            }
        }

        /// <summary>
        /// Reads the policy from DataCache.Instance.Policies, not from this instance.
        /// WhenConnectedToPC needs the device cradled and WhenConnectedToPower needs external
        /// power. Automatically returns true without checking either; any other policy gives
        /// false.
        /// </summary>
        public bool AutoDownloadMediaForFeed(string feedId) {
            bool response = false;
            Policy p = DataCache.Instance.Policies.GetPolicyById(feedId);
            if (p.DownloadPolicy == Policy.DownloadMediaPolicy.WhenConnectedToPC && MC_Cache.ConfigObj.IsCradled()) {
                response = true;
            }
            else if (p.DownloadPolicy == Policy.DownloadMediaPolicy.WhenConnectedToPower && MC_Cache.ConfigObj.IsPowerConnected()) {
                response = true;
            }
            else if (p.DownloadPolicy == Policy.DownloadMediaPolicy.Automatically) {
                response = true;
            }
            else {
                response = false;
            }
            return response;
        }

        /// <summary>
        /// Matches ids case-insensitively. With ids "0" and "A", a request for "a" returns A, and a
        /// request for "b" returns the global "0". The result is null only if no global policy is
        /// present.
        /// </summary>
        public Policy GetPolicyById(string feedId)
        {
            if (feedId == null || feedId.Length == 0) {
                feedId = "0";
            }
            Policy returnValue = null;
            foreach (Policy savedPolicy in this) {
                // The global policy is remembered as the fallback while the loop looks for an
                // exact match.
                if (Policy.IsGlobalPolicy(savedPolicy.FeedId)) {
                    returnValue = savedPolicy;
                }
                if (String.Compare(savedPolicy.FeedId, feedId, true) == 0) {
                    return savedPolicy;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Removes a policy from the collection.
        /// </summary>
        /// <param name="feedId"></param>
        /// <returns>True if it can be removed.</returns>
        public bool RemovePolicyById(string feedId)
        {
            try {
                // The global policy can never be removed.
                if (Policy.IsGlobalPolicy(feedId)) {
                    return false;
                }
                // This comparison is case-sensitive, unlike GetPolicyById, so stored "A" is not
                // removed by "a". True is still returned when nothing was removed, and nothing is
                // saved here.
                Policy policy = GetPolicyById(feedId);                
                // GetPolicyById will never return null since there is a global
                // policy which always represents '0'
                if (String.Compare(policy.FeedId, feedId) == 0) {
                    // Delete the policy only if it exists
                    this.Remove(policy);
                }
                return true;
            }
            catch(Exception ex) {
                MC_Logger.logException(ex.ToString(), "Couldn't remove policy for feedId: " + feedId);
            }
            return false;
        }


        /// <summary>
        /// Removes any individual policies for non-existing subscriptions.
        /// </summary>
        public void RemoveInvalidItems()
        {
            List<Policy> cleanupPolicies = new List<Policy>();
            // Iterates DataCache.Instance.Policies but removes from this instance; global policies
            // are always kept.
            foreach (Policy p in DataCache.Instance.Policies) {
                if (!Policy.IsGlobalPolicy(p.FeedId)) {
                    FeedSummary feed = FeedSummaryCache.Instance.GetFeedSummary(p.FeedId);
                    if (feed == null) {
                        cleanupPolicies.Add(p);
                    }
                }
            }
            // Remove them outside the foreach - otherwise we get an 
            // Invalid Operation Exception stating that we modify
            // the collection
            foreach (Policy p in cleanupPolicies) {
                this.Remove(p);
            }
            // Save only if there are any changes made.
            if (cleanupPolicies.Count > 0) {
                this.Save();
            }
        }

        #region Save

        /// <summary>
        /// Writes to a temporary file first, then moves it over the real file, so readers see
        /// either the old or the new file. Any failure is rethrown wrapped in DataException.
        /// </summary>
        public void Save()
        {
            String xmlFile = MC_Cache.ConfigObj.PolicyDBXmlFile;
            String tempFile = DataTools.CreateTmpFilePath(xmlFile);
            try {
                DataSet set = CreatePolicyDataSet();
                DataTable policyItems = CreatePolicyTable();
                DataTable dataVersion = CreateMetaTable();
                // MetaTable is added before PolicyItems, so the XML root "Policies" holds the
                // DataVersion element ahead of the policy rows that Load parses.
                set.Tables.Add(dataVersion);
                set.Tables.Add(policyItems);
                using (FileStream stream = new FileStream(tempFile, FileMode.Create)) {
                    set.WriteXml(stream);
                }
                MC_StorageManager.SafeMove(tempFile, xmlFile);
            }
            catch (Exception ex) {
                throw new DataException("Couldn't save policies", ex);
            }
        }

        DataSet CreatePolicyDataSet()
        {
            return new DataSet("Policies");
        }
        
        DataTable CreateMetaTable()
        {
            DataColumn column1 = new DataColumn("DataVersion");
            DataTable table = new DataTable("MetaTable");
            table.Columns.AddRange(new DataColumn[] {column1});
            table.Rows.Add(new Object[] { this.DataVersion});
            return table;
        }

        DataTable CreatePolicyTable()
        {
            // Column names become the element names that Load matches.
            DataColumn column0 = new DataColumn("id", Type.GetType("System.Int32"));           
            DataColumn column1 = new DataColumn("feed_id", Type.GetType("System.String"));
            DataColumn column2 = new DataColumn("dl_images", Type.GetType("System.Boolean"));
            DataColumn column3 = new DataColumn("dl_media_policy", Type.GetType("System.Int32"));
            DataColumn column4 = new DataColumn("dl_frequency", Type.GetType("System.Int32"));
            DataColumn column5 = new DataColumn("dl_update_time", Type.GetType("System.DateTime"));
            DataColumn column6 = new DataColumn("dl_quota", Type.GetType("System.Int32"));
            DataColumn column7 = new DataColumn("dl_keep_recent", Type.GetType("System.Int32"));
            DataColumn column8 = new DataColumn("dl_last_update", Type.GetType("System.DateTime"));
                                     
            DataTable table = new DataTable("PolicyItems");
            table.Columns.AddRange(new DataColumn[] {column0, column1, column2, column3, column4, 
                                                     column5, column6, column7, column8});
            // Create a set of values to fill the data table with
            Object[] values = new Object[9];
            int position = 0; 
            foreach(Policy policy in this) {
                // id is just the list position, 0 to Count-1, and Load ignores it.
                values[0] = position;
                values[1] = policy.FeedId;
                values[2] = policy.DownloadImages;
                // The enum is stored as its integer; Load casts it back.
                values[3] = (int)policy.DownloadPolicy;
                values[4] = policy.UpdateFrequency;
                values[5] = policy.UpdateBaseTime;
                values[6] = policy.MemoryQuota;
                values[7] = policy.KeepRecentPodcastsCount;
                values[8] = policy.LastUpdateTime;
                table.Rows.Add(values);
                position++;
            }    
            return table;
        }

        #endregion
 

    }
}
