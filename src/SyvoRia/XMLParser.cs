/*
 * Reads an XML feed from a file or an in-memory stream and hands it out one element at a time. A
 * constructor first samples the start of the input for a declared encoding and opens a
 * StreamReader with it. It then wraps that reader in an XmlReader that skips whitespace and
 * comments. Each GetDataXML call clears the shared dataXML and reads forward until it has an
 * element's name, depth, attributes and text, or hits an end tag or the end of input. If the next
 * element arrives before any text, it is held in the CurrentElement fields and reported at the
 * start of the following call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Collections;

namespace SyvoRia
{
    public class XMLParser
    {
        #region Constructors
        // Constructor for a File
        public XMLParser(String FileName, bool MoveToContent)
        {
            // Each stage logs and returns on failure, so a constructor can finish with streamXML,
            // xtr or dataXML still unset, even though each later stage needs the earlier ones.
            try
            {
                XmlFileName = FileName;
                XmlSourceStream = null;
                LoadStreamWithValidEncoding();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "File <" + FileName + ">");
                return;
            }

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Auto;
                // Whitespace-only text and comments never reach GetDataXML, so its Text case only
                // sees real content.
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                // A DOCTYPE (RSS 0.91) is skipped, not refused.
                settings.DtdProcessing = DtdProcessing.Ignore;

                xtr = XmlReader.Create(streamXML, settings);
                // Positions the reader on the root element, so the first Read in GetDataXML moves
                // to the root's first child and the root itself is never reported.
                if (MoveToContent)
                    xtr.MoveToContent();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Stream <" + FileName + ">");
                return;
            }

            try
            {
                dataXML = new DataXML();
                dataXML.AttrsHT = new System.Collections.Hashtable();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "MC_ParseXML: Allocation error");
                return;
            }

            // Free up any pervious DataXML
            ClearDataXML();
            // ClearDataXML sets the defaults a caller sees before the first GetDataXML (empty
            // strings, depth -1, flags false). An empty CurrentElement, rather than null, means no
            // element is pending.
            this.CurrentElement = "";
        }

        // Constructor for a memory stream
        public XMLParser(System.IO.MemoryStream xmlStream, bool MoveToContent)
        {
            try
            {
                XmlFileName = null;
                // The caller's stream is always read from position 0, whatever its current
                // position.
                XmlSourceStream = xmlStream;
                LoadStreamWithValidEncoding();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "XmlParser(MemoryStream)");
                return;
            }

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Auto;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                settings.DtdProcessing = DtdProcessing.Ignore;

                xtr = XmlReader.Create(streamXML, settings);
                if (MoveToContent)
                    xtr.MoveToContent();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "XmlParser(MemoryStream)");
                return;
            }

            try
            {
                dataXML = new DataXML();
                dataXML.AttrsHT = new System.Collections.Hashtable();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "MC_ParseXML: Allocation error");
                return;
            }

            // Free up any pervious DataXML
            ClearDataXML();
            this.CurrentElement = "";
        }

        public void Close()
        {
            try
            {
                // Closing the StreamReader also closes the file or MemoryStream under it. If a
                // constructor failed early, streamXML is null and the resulting exception is
                // logged here.
                streamXML.Close();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Stream Close <" + XmlFileName + ">");
            }
        }
        #endregion

        #region privateMembers
        private System.Xml.XmlReader xtr;
        /// <summary>
        /// Element read ahead by the previous GetDataXML call and not yet reported; empty when none
        /// is pending.
        /// </summary>
        private string CurrentElement;
        /// <summary>
        /// Name and depth of the most recent element other than content and br. They label text
        /// that arrives at the start of a call before any element.
        /// </summary>
        private string LastCurrentElement;
        /// <summary>
        /// Whether the pending element has attributes; this decides whether its replay returns at
        /// once.
        /// </summary>
        private bool CurrentElementHasArgument;
        /// <summary>
        /// -1 means no depth is pending.
        /// </summary>
        private int CurrentDepth = -1;
        private int LastCurrentDepth = -1;
        /// <summary>
        /// ReadInnerXml has moved the reader onto the node after a content element, so the next
        /// call starts there without reading.
        /// </summary>
        private bool OnNextNode;

        private System.IO.StreamReader streamXML;
        private String XmlFileName;
        private System.IO.MemoryStream XmlSourceStream;
        #endregion

        /// <summary>
        /// Result of one GetDataXML call. As a struct it is copied on return, but AttrsHT is a
        /// reference, so the caller's copy shares the table that the next call clears.
        /// </summary>
        public struct DataXML
        {
            public string InsideNode;
            public string Name;
            public string Value;
            public string DocumentType;
            public Int32 Depth;
            public bool AllDone;
            public bool HadError;
            public System.Collections.Hashtable AttrsHT;
        };

        public DataXML dataXML;

        public string CurrentParentNode
        {
            get
            {
                // Stack.Peek throws on an empty stack, so an empty string is returned instead.
                if (parentNodeStack.Count == 0) return "";
                return this.parentNodeStack.Peek();
            }
        }
        System.Collections.Generic.Stack<string> parentNodeStack = new System.Collections.Generic.Stack<string>();

        private void ClearDataXML()
        {
            dataXML.InsideNode = "";
            dataXML.Name = "";
            dataXML.Value = "";
            dataXML.DocumentType = "";
            dataXML.AllDone = false;
            dataXML.HadError = false;
            dataXML.Depth = -1;

            // Empties the existing table in place, which also empties the table seen through any
            // earlier result.
            if (dataXML.AttrsHT != null)
            {
                dataXML.AttrsHT.Clear();
            }
            else
            {
                dataXML.AttrsHT = new System.Collections.Hashtable();
            }
        }

        private string HtmlDecode(string ins)
        {
            // Only these three entities are replaced, in this order; for example, "&lt;b&gt;"
            // becomes "<b>".
            return ins.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");
        }

        private void LoadStreamWithValidEncoding()
        {
            // Declared outside the try so the handler can log which name failed.
            string encodingName = "";

            try
            {
                string tempContent = "";

                if (this.XmlFileName != null)
                {
                    // The file sample is 64 characters read with StreamReader's default decoding;
                    // it is only searched for the declaration.
                    Char[] TempTxtBuff = new Char[64];
                    streamXML = new System.IO.StreamReader(this.XmlFileName);
                    streamXML.ReadBlock(TempTxtBuff, 0, 64);
                    tempContent = new String(TempTxtBuff);
                }
                else
                {
                    // The stream sample is 128 bytes decoded as UTF-8, enough to find an ASCII
                    // declaration.
                    Byte[] TempByteBuff = new Byte[128];
                    this.XmlSourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                    this.XmlSourceStream.Read(TempByteBuff, 0, 128);
                    tempContent = System.Text.Encoding.UTF8.GetString(TempByteBuff, 0, TempByteBuff.Length);
                }

                int foundPos = tempContent.IndexOf("encoding=");

                if (foundPos >= 0)
                {
                    // Example: in <?xml version="1.0" encoding="UTF-8"?>, foundPos moves 10 past
                    // the match, beyond encoding= and the opening quote. The character just before
                    // is that quote, so the same quote (single or double) ends the name and
                    // Substring yields UTF-8. If the closing quote is not in the sample, IndexOf
                    // gives -1, Substring throws, and the constructor logs it.
                    foundPos += 10;
                    char EndingQuote = tempContent[foundPos - 1];
                    int EndQuotePos = tempContent.IndexOf(EndingQuote, foundPos);
                    encodingName = tempContent.Substring(foundPos, EndQuotePos - foundPos);

                    System.Text.Encoding encoding = null;
                    // The comparison ignores case, so iso-8859-1 matches too; such input is then
                    // decoded as Windows-1252.
                    if (String.Compare(encodingName, "ISO-8859-1", true) == 0)
                        encodingName = "Windows-1252";

                    // A PlatformNotSupportedException from here goes to the handler below, which
                    // reopens the input without an explicit encoding; other exceptions reach the
                    // constructor.
                    encoding = System.Text.Encoding.GetEncoding(encodingName);

                    if (this.XmlFileName != null)
                    {
                        // The sampling reader has already consumed characters, so the file is
                        // reopened rather than reused.
                        streamXML.Close();
                        streamXML = new System.IO.StreamReader(this.XmlFileName, encoding);
                    }
                    else
                    {
                        // Rewinds past the sampled bytes before the new reader wraps the same
                        // stream.
                        XmlSourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                        streamXML = new System.IO.StreamReader(this.XmlSourceStream, encoding);
                    }
                }
                else
                {
                    int nToSkip = 0;
                    // Used only when no encoding is declared and a DOCTYPE appears in the sample;
                    // nToSkip covers the sample up to and including its first '>'.
                    if (tempContent.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0)
                        nToSkip = tempContent.IndexOf('>') + 1;

                    if (this.XmlFileName != null)
                    {
                        streamXML.Close();
                        // Without an explicit encoding, StreamReader detects a byte order mark and
                        // otherwise decodes as UTF-8.
                        streamXML = new System.IO.StreamReader(this.XmlFileName);
                    }
                    else
                    {
                        XmlSourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                        streamXML = new System.IO.StreamReader(this.XmlSourceStream);
                    }
                    if (nToSkip != 0)
                    {
                        Char[] chars = new Char[nToSkip];
                        // Discards nToSkip characters before the XmlReader sees the stream.
                        streamXML.Read(chars, 0, nToSkip);
                    }
                }
            }
            catch (System.PlatformNotSupportedException e)
            {
                MC_Logger.logException(e.ToString(), "Encoding not supported on platform: " + encodingName);

                // Closes any reader from the sampling step before reopening from the start.
                if (streamXML != null) streamXML.Close();

                if (this.XmlFileName != null)
                {
                    streamXML = new System.IO.StreamReader(this.XmlFileName);
                }
                else
                {
                    XmlSourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                    streamXML = new System.IO.StreamReader(this.XmlSourceStream);
                }
            }
        }

        private bool GetAttributes()
        {
            Int32 AttrsCount;
            try
            {
                // With no attributes the count is 0 and nothing is added. Otherwise this leaves
                // the reader on an attribute, and callers that need the element again call
                // MoveToElement.
                this.xtr.MoveToFirstAttribute();
                AttrsCount = xtr.AttributeCount;
                for (int i = 0; i < AttrsCount; i++)
                {
                    // Hashtable.Add throws if the key is already present, for example when an
                    // earlier element's attributes are still in the table. The catch then makes
                    // the method return false.
                    dataXML.AttrsHT.Add(xtr.Name, xtr.Value);
                    xtr.MoveToNextAttribute();
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException("Exception in GetAttributes() ", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// This and the wrappers below turn a reader exception into a logged false, so GetDataXML
        /// can set HadError and return what it has gathered.
        /// </summary>
        private bool GetNodeType(ref XmlNodeType type)
        {
            try
            {
                type = this.xtr.NodeType;
            }
            catch (Exception e)
            {
                MC_Logger.logException("Exception: GetNodeType", e.ToString());
                return false;
            }

            return true;
        }

        private bool GetName(ref string name)
        {
            try
            {
                name = xtr.Name == null ? "" : xtr.Name.ToString();
            }
            catch (Exception e)
            {
                MC_Logger.logException("Exception: GetName", e.ToString());
                return false;
            }

            return true;
        }

        private bool GetValue(ref string value)
        {
            try
            {
                value = xtr.Value == null ? "" : xtr.Value.ToString();
            }
            catch (Exception e)
            {
                MC_Logger.logException("Exception: GetValue", e.ToString());
                return false;
            }

            return true;
        }

        private bool GetHasAttributes(ref bool HasAttributes)
        {
            try
            {
                HasAttributes = xtr.HasAttributes;
            }
            catch (Exception e)
            {
                MC_Logger.logException("Exception: GetValue", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Name and Depth describe the element, Value holds its text, and AttrsHT holds its
        /// attributes. AllDone marks the end of input and HadError any failure along the way.
        /// </summary>
        public XMLParser.DataXML GetDataXML()
        {
            bool FoundDataStart = false;
            bool LeaveFunction = false;
            bool FirstPass = true;

            XmlNodeType type = XmlNodeType.Text;
            string name = "";

            bool HasAttributes = false;

            ClearDataXML();

            // An element read ahead by the previous call is reported first, with the depth saved
            // for it.
            if (this.CurrentElement != null && this.CurrentElement.Length > 0)
            {
                this.dataXML.Name = this.CurrentElement;
                // we may have to update the depth
                this.dataXML.Depth = this.CurrentDepth;
                // reset the CurrentDepth so it wont be used again.
                this.CurrentDepth = -1;

                // We have just set the data xml, so empty out for a replace next time
                this.CurrentElement = "";
                // The reader still sits on that element, so its attributes can be read now; such
                // an element is returned at once with no text. Without attributes, the loop below
                // goes on to collect its text.
                if (this.CurrentElementHasArgument)
                {
                    //We don't have to set the dataXML.Name because it is already set.
                    this.CurrentElementHasArgument = false;
                    if (!GetAttributes())
                    {
                        this.dataXML.HadError = true;
                    }
                    return this.dataXML;
                }
                else
                {
                    // If its an element than does not have attributes,
                    // we still have to move the found element into the 
                    // dataXML.Name and continue to parse
                    FoundDataStart = true;
                }

            }
            // CurrentElement is set to null
            else if (this.CurrentElement == null)
            {
                // A null CurrentElement is reset so the Length checks below work.
                this.CurrentElement = "";
                this.CurrentElementHasArgument = false;
            }

            // Example: for <rss><channel><title>T</title>, starting on rss, the first call reads
            // channel and then meets title before any text. It holds title and returns channel
            // with an empty Value at depth 1. The second call replays title, reads T, stops at
            // </title> and returns title, T, depth 2.
            do
            {
                try
                {
                    // After a content element the reader already stands on the next node.
                    if (this.OnNextNode)
                        this.OnNextNode = false;
                    else if (!this.xtr.Read())
                    {
                        // No nodes are left; whatever was gathered is returned with AllDone set.
                        this.dataXML.AllDone = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    MC_Logger.logException(e.ToString(), e.Message);
                    
                    this.dataXML.AllDone = true;
                    this.dataXML.HadError = true;
                    break;
                }

                if (!GetNodeType(ref type))
                {
                    this.dataXML.HadError = true;
                    return this.dataXML;
                }

                if (FirstPass)
                {
                    // Text read first in a call, such as text after a child's end tag, has no
                    // element of its own. It is labelled with the most recent element's name and
                    // depth.
                    if ((type != XmlNodeType.Element && type != XmlNodeType.EndElement) && this.CurrentElement.Length == 0)
                    {
                        this.dataXML.Name = this.LastCurrentElement;
                        this.dataXML.Depth = this.LastCurrentDepth;
                    }
                }

                FirstPass = false;

                switch (type)
                {
                    #region case XmlNodeType.Element:
                    case XmlNodeType.Element:
                        if (!GetName(ref name))
                        {
                            this.dataXML.HadError = true;
                            return this.dataXML;
                        }
                        if (name.Length > 0)
                        {
                            // A content element is returned whole: its attributes, then its inner
                            // markup from ReadInnerXml, which also moves the reader past its end
                            // tag.
                            if (name.CompareTo("content") == 0)
                            {
                                try
                                {
                                    if (this.dataXML.AttrsHT != null)
                                        this.dataXML.AttrsHT.Clear();
                                    else
                                        this.dataXML.AttrsHT = new System.Collections.Hashtable();

                                    if (!GetHasAttributes(ref HasAttributes))
                                    {
                                        this.dataXML.HadError = true;
                                        return this.dataXML;
                                    }
                                    if (HasAttributes && !GetAttributes())
                                    {
                                        this.dataXML.HadError = true;
                                        return this.dataXML;
                                    }
                                    // Returns from the attributes to the element so ReadInnerXml
                                    // reads the element's content.
                                    xtr.MoveToElement();
                                    dataXML.Name = name == null ? "" : name.ToString();
                                    dataXML.Depth = xtr.Depth;
                                    string content = xtr.Value != null ? xtr.ReadInnerXml() : "";
                                    OnNextNode = true;
                                    // Appends to any text already gathered in this call, after
                                    // decoding &lt;, &gt; and &quot;.
                                    dataXML.Value += HtmlDecode(content);
                                }
                                catch (Exception e)
                                {
                                    MC_Logger.logException(e.ToString(), "Error, ReadInnerXML, can't contiunue with this feed, aborting");
                                    dataXML.HadError = true;
                                }
                                return this.dataXML;
                            }
                            else if (name.CompareTo("br") == 0)
                            {
                                // do nothing, almost like a null element
                                break;
                            }
                            else
                            {
                                // br elements are skipped above without changing any state; every
                                // other name is remembered for labelling later text.
                                this.LastCurrentElement = name;
                                this.LastCurrentDepth = xtr.Depth;// Now that we are an element, the depth of the element
                            }
                        }

                        if (!GetHasAttributes(ref HasAttributes))
                        {
                            this.dataXML.HadError = true;
                            return this.dataXML;
                        }
                        // The first element of a call, or a replayed one without attributes,
                        // becomes the result. A further element met before any text is held back
                        // instead, ending this call so the next call reports it.
                        if (FoundDataStart && dataXML.Value.Length == 0)
                        {
                            LeaveFunction = true;

                            this.CurrentElement = name == null ? "" : name.ToString();
                            this.CurrentElementHasArgument = HasAttributes;
                            this.CurrentDepth = this.xtr.Depth;
                        }
                        else
                        {
                            // Also reached when text was already gathered: this element's name and
                            // depth then replace the earlier ones, its attributes join the table,
                            // and Value keeps the text.
                            FoundDataStart = true;
                            this.dataXML.Name = name;
                            this.dataXML.Depth = this.xtr.Depth;

                            if (HasAttributes && !GetAttributes())
                            {
                                this.dataXML.HadError = true;
                                return this.dataXML;
                            }
                        }
                        break;
                    #endregion

                    #region case XmlNodeType.Text, CDATA, ProcessingInstruction
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.ProcessingInstruction:
                        // Each text, CDATA or processing-instruction node overwrites Value, so the
                        // last one read wins.
                        if (!GetValue(ref dataXML.Value))
                        {
                            this.dataXML.HadError = true;
                            return this.dataXML;
                        }
                        break;
                    #endregion

                    #region case XmlNodeType.DocumentType
                    case XmlNodeType.DocumentType:
                        if (!GetValue(ref dataXML.DocumentType))
                        {
                            this.dataXML.HadError = true;
                            return this.dataXML;
                        }
                        break;
                    #endregion

                    #region case XmlNodeType.EndElement, EndEntity, XmlDeclaration
                    case XmlNodeType.EndElement:
                        // Any end tag finishes the current result, including one belonging to a
                        // parent.
                        LeaveFunction = true;
                        break;
                    case XmlNodeType.EndEntity:
                    // Skipped; reading continues with the next node.
                    case XmlNodeType.XmlDeclaration:
                        break;
                    #endregion
                }

            } while (!LeaveFunction);

            return this.dataXML;
        }
    }
}
