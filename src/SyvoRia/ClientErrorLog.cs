/*
 * Keeps an in-memory list of client errors and stores it as XML at the configured errors path.
 * Save builds a DataSet with a one-row metadata table followed by one row per error. It writes
 * that DataSet to a temporary file and then moves the file over the real one. Load walks that XML
 * with a forward-only reader and appends the records it finds to the current list. The public
 * AddError drops the oldest entry once the list holds 100 items, stamps the current time and also
 * passes the error to the logger.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections.Generic;
using System.IO;

namespace SyvoRia
{
    /// <summary>
    /// Holds a single client error
    /// </summary>
    public class ClientError
    {
        /// <summary>
        /// Plain value holder; the four values are stored exactly as given, and the date is kept as
        /// a preformatted string rather than a DateTime.
        /// </summary>
        ClientErrorType type = ClientErrorType.FeedUpdateError;
        string title = "";
        string text = "";
        string date = "";

        public ClientError(ClientErrorType type, string title, string text, string date)
        {
            this.type = type;
            this.title = title;
            this.text = text;
            this.date = date;
        }

        public ClientErrorType Type { get { return type; } set { type = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string Text { get { return text; } set { text = value; } }
        public string Date { get { return date; } set { date = value; } }

    }


    /// <summary>
    /// Ordered oldest first: new errors are appended at the end, and trimming removes index 0.
    /// </summary>
    public class ClientErrorCollection : List<ClientError>
    {
        const string dataVersion = "1.0";
        public string DataVersion { get { return dataVersion; } }

        public ClientErrorCollection()
        {
        }
        /// <summary>
        /// The cap is applied only by the public AddError; records read by Load go through the
        /// private overload and are not trimmed.
        /// </summary>
        static readonly int maxLogSize = 100;

        /// <summary>
        /// Appends to the existing contents rather than replacing them, and a missing file leaves
        /// the list unchanged. Any read or parse failure clears the whole list, so a partly read
        /// file leaves none of its records behind.
        /// </summary>
        public void Load()
        {
            System.Xml.XmlTextReader reader = null;
            try
            {
                // If file does not exist - start from scratch...
                if (!System.IO.File.Exists(MC_Cache.ConfigObj.ErrorsDBPath))
                {
                    return;
                }
                reader = new System.Xml.XmlTextReader(MC_Cache.ConfigObj.ErrorsDBPath);

                string title = "";
                string text = "";
                string date = "";
                ClientErrorType eType = ClientErrorType.FeedUpdateError;

                // Each ErrorsTable element starts a record. The values gathered so far belong to
                // the previous record and are committed when the next one begins; this flag stops
                // an empty record being added at the first one.
                bool firstTable = true;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (String.Compare(reader.Name, "DataVersion", true) == 0)
                        {
                            // The version value is read past and not checked.
                            reader.ReadElementString();
                        }
                        else if (String.Compare(reader.Name, "ErrorsTable", true) == 0)
                        {
                            // a new feed read - create and nit values
                            if (!firstTable)
                            {
                                // if no error, add to collection
                                AddError(eType, title, text, date);
                                title = "";
                                text = "";
                                date = "";
                            }
                            else
                            {
                                firstTable = false;
                            }
                        }
                        else if (String.Compare(reader.Name, "Type", true) == 0)
                        {
                            // The element holds the enum's integer value, as written by
                            // CreateErrorsTable.
                            eType = (ClientErrorType)reader.ReadElementContentAsInt();
                        }
                        else if (String.Compare(reader.Name, "Title", true) == 0)
                        {
                            title = reader.ReadElementContentAsString();
                        }
                        else if (String.Compare(reader.Name, "Text", true) == 0)
                        {
                            text = reader.ReadElementContentAsString();
                        }
                        else if (String.Compare(reader.Name, "date", true) == 0)
                        {
                            date = reader.ReadElementContentAsString();
                        }
                    }
                }
                // Commits the last record, which no following ErrorsTable element would flush; a
                // file with no ErrorsTable elements adds nothing.
                if (!firstTable)
                {
                    AddError(eType, title, text, date);
                }
            }
            catch (System.Exception)
            {
                if (reader != null)
                {
                    reader.Close();
                }
                Clear();
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// With 100 entries already held, the first one is removed before adding, so the count
        /// stays at 100. The time stamp is DateTime.Now in the current culture's default format.
        /// </summary>
        public void AddError(ClientErrorType type, string text, string exceptionInfo)
        {
            if (this.Count >= maxLogSize)
            {
                RemoveAt(0);
            }
            AddError(type, text, exceptionInfo, DateTime.Now.ToString());
            MC_Logger.logException(exceptionInfo, text);
        }

        private void AddError(ClientErrorType type, string title, string exceptionInfo, string date)
        {
            Add(new ClientError(type, title, exceptionInfo, date));
        }

        /// <summary>
        /// Writing to a temporary path and then moving it into place keeps the previous file intact
        /// if writing fails. Any failure is rethrown as a DataException wrapping the cause.
        /// </summary>
        public void Save()
        {
            try
            {
                string saveFile = MC_Cache.ConfigObj.ErrorsDBPath;
                string workFile = DataTools.CreateTmpFilePath(saveFile);

                DataSet dataSet = CreateErrorsDataSet();
                DataTable errorsTable = CreateErrorsTable();
                DataTable metaTable = CreateMetaTable();

                // The meta table is added before the errors table, so DataVersion is written ahead
                // of the error records in the XML.
                dataSet.Tables.Add(metaTable);
                dataSet.Tables.Add(errorsTable);

                using (System.IO.FileStream fs = new System.IO.FileStream(workFile,System.IO.FileMode.Create))
                {
                    dataSet.WriteXml(fs);
                }

                MC_StorageManager.SafeMove(workFile, saveFile);
            }
            catch (Exception save_ex)
            {
                throw new DataException("Couldn't save client error log", save_ex);
            }
        }

        private DataTable CreateMetaTable()
        {
            DataColumn dataVersionColumn = new DataColumn("DataVersion");

            DataTable mtTable = new DataTable("MetaTable");
            mtTable.Columns.AddRange(new DataColumn[] { dataVersionColumn });
            mtTable.Rows.Add(new object[] { this.DataVersion });

            return mtTable;
        }

        private DataTable CreateErrorsTable()
        {
            // Type is typed as Int32, so the enum is written as a number that Load reads back with
            // ReadElementContentAsInt.
            DataColumn typeColumn = new DataColumn("Type", System.Type.GetType("System.Int32"));
            DataColumn titleColumn = new DataColumn("Title");
            DataColumn textColumn = new DataColumn("Text");
            DataColumn dateColumn = new DataColumn("Date");

            DataTable crTable = new DataTable("ErrorsTable");
            crTable.Columns.AddRange(new DataColumn[] { typeColumn, titleColumn, textColumn, dateColumn });
            // One array is refilled for each error; Rows.Add takes its values into a new row on
            // each call.
            object[] values = new object[4];
            foreach (ClientError ce in this)
            {
                values[0] = (int)ce.Type;
                values[1] = ce.Title;
                values[2] = ce.Text;
                values[3] = ce.Date;
                crTable.Rows.Add(values);
            }
            return crTable;
        }


        private DataSet CreateErrorsDataSet()
        {
            // The DataSet name becomes the XML root element; Load does not check it.
            DataSet dsSubXml = new DataSet("DratarelClientErrors");
            return dsSubXml;
        }

    }
}
