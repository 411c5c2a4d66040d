/*
 * Reads an MSL listing file into memory and turns each of its lines into restore objects (emails,
 * folders, mailboxes or databases) gathered in an ItemCollection. The string constructor loads the
 * file through Initialize. Instead of throwing, it stores any load failure in m_comLastEx, which
 * Parse rethrows when it runs. Parse matches every non-empty line against one pattern, splits the
 * quoted IMAP path into tokens, picks the mailbox token by Exchange version and builds at most one
 * item per line. ConvertToDateTime turns the timestamps of message lines into DateTime values
 * without going through locale-dependent parsing.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Management;

using System.Web;

namespace ZalteTra
{
    /// Handle MSL file manipulation.
    public class MslFileParser
    {
        /// <summary>
        /// Holds the whole file text with "\r\n" turned into "\n". It stays null when Initialize
        /// failed, which is why Parse checks m_comLastEx before touching it.
        /// </summary>
        protected StringBuilder m_mslFileContent;

        // Required to handle exceptions
        protected COMException m_comLastEx;
        /// Constructor 
        public MslFileParser()
        {
        }
        /// Constructor 
        public MslFileParser(string mslFile)
        {
            try
            {
                Initialize(mslFile);
            }
            catch (Exception ex)
            {
                // The failure is kept as a COMException with this prefix, so a parser built from a
                // missing or unreadable file can still be constructed and only reports the error
                // when Parse runs.
                string errMsg = String.Format("MslFileParser::Initialize: {0}", ex.Message);
                m_comLastEx = new COMException(errMsg);
            }
        }

        /// Parse exchange objects from the content of the msl file 
        public ItemCollection Parse()
        {
            // The server version is read once per call and decides below which path token names
            // the mailbox: index 4 for Exchange 2007 SP1, index 3 for 2010 and later.
            ExchangeServer.Version serv_ver = ServerManager.GetServer().GetVersion();

            ItemCollection coll = new ItemCollection();

            // Remembers the Mailbox of the previous line, so consecutive lines with the same
            // mailbox path share one object. That shared object is what the Contains check below
            // compares against the collection.
            Mailbox lastMailbox = null;
            try
            {
                // Rethrowing here sends a load failure from the constructor through the same catch
                // as parse errors, so callers see it with the Parse prefix.
                if (m_comLastEx != null)
                    throw m_comLastEx;

                // Splitting on '\n', '\r' and '\0' with empty entries removed also drops the zero
                // characters that Initialize leaves after the text in the last read block.
                foreach (string itemString in m_mslFileContent.ToString().Split(new char[] { '\n', '\r', '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A line must start with a quoted "IMAP:" path, then a type code and one or
                    // more timestamps. The date group repeats, so a line with two stamps yields
                    // two captures. For "Mn" the engine first tries "M", fails because a blank
                    // must follow, and backtracks to "Mn". A line that does not match aborts the
                    // whole parse.
                    Regex regxp = new Regex(@"^""IMAP:(?<item>[^""]*)""[ ]*(?<type>m|M|Mn|U|f|d|Db)(?<date>[ ]+\d{2,4}-\d{2}-\d{2}[ ]*\d{2}:\d{2}:\d{2})+", RegexOptions.Singleline);
                    Match match = regxp.Match(itemString);
                    if ((match != null) && (match.Success))
                    {
                        string item = String.Empty;
                        string userPrincipal = String.Empty;
                        string itemtype = String.Empty;
                        DateTime? timeProcessed = null;
                        DateTime? timeLast = null;

                        if (match.Groups["item"] != null)
                        {
                            item = match.Groups["item"].Captures[0].ToString().Trim();

                            // One trailing slash or backslash is dropped, so the last token is the
                            // item name rather than an empty string.
                            if ((item.EndsWith(@"/")) || (item.EndsWith(@"\")))
                                item = item.Remove(item.Length - 1);
                        }

                        if (match.Groups["type"] != null)
                        {
                            itemtype = match.Groups["type"].Value;
                        }

                        if (match.Groups["date"] != null)
                        {

                            string strTimeProcessed = match.Groups["date"].Captures[0].ToString().Trim();
                            // The second timestamp is optional in the pattern. When only one is
                            // present, strTimeLast is empty, ConvertToDateTime returns null for
                            // it, and an M or Mn line is then skipped below.
                            string strTimeLast = match.Groups["date"].Captures.Count > 1 ? match.Groups["date"].Captures[1].ToString().Trim() : string.Empty;
                            // Only message lines keep their times; for every other type both
                            // values stay null.
                            if ((itemtype == "M") || (itemtype == "Mn"))
                            {
                                timeProcessed = ConvertToDateTime(strTimeProcessed);
                                timeLast = ConvertToDateTime(strTimeLast);
                            }
                        }

                        // Gather item parts
                        string[] tokenPath = item.Split(new char[] { '\\', '/' });
                        string[] fullTokenPath = new string[tokenPath.Length];
                        uint ii = 0;
                        foreach (String tk in tokenPath)
                        {
                            // Lets check for the user principal firstly e.g. mailbox/mailbox5000990865=Administrator/Freigegebene Kalender
                            string tok = tk;
                            // A token containing '=' gives the text after the first '=' as user
                            // principal and keeps only the part before it. For example,
                            // "grp=userA" sets userPrincipal to "userA" and the token to "grp". If
                            // several tokens contain '=', the last one wins.
                            if (tk.Contains("="))
                            {
                                userPrincipal = tk.Split(new char[] { '=' })[1];
                                tok = tk.Remove(tk.IndexOf('='));
                            }

                            // just keep the token
                            fullTokenPath[ii++] = tok;
                        }

                        // Mailbox object to be restored
                        ItemBase restoreObj = null;

                        // Paths of four or more tokens describe mailbox content, three tokens
                        // describe a database, and anything shorter is rejected. Example:
                        // "a/b/c/d/e" gives five tokens, so on 2010 and later the mailbox path is
                        // "d", the directory "a\b\c\d" and the name "e".
                        if (fullTokenPath.Length > 3)
                        {
                            string mailxpath = string.Empty;
                            // For server versions below 2010 other than 2007 SP1, mailxpath stays
                            // empty and the Mailbox is built with an empty path.
                            if (serv_ver == ExchangeServer.Version.Exchange2007_SP1)
                            {
                                // Adjust for MS2007
                                if (fullTokenPath.Length > 4)
                                {
                                    mailxpath = fullTokenPath[4];
                                }
                                else
                                {
                                    throw new Exception("Invalid msl file format set for MS Exchange Server 2007");
                                }
                            }
                            else if (serv_ver >= ExchangeServer.Version.Exchange2010)
                            {
                                mailxpath = fullTokenPath[3];
                            }

                            if ((lastMailbox == null) || (!lastMailbox.FullPath.Equals(mailxpath)))
                                lastMailbox = new Mailbox(userPrincipal, mailxpath);
                            // When the collection already contains lastMailbox, the line is
                            // skipped without adding anything.
                            if (coll.Contains(lastMailbox))
                                continue;

                            // UrlDecode turns percent escapes and '+' back into characters. The
                            // directory is every token but the last, joined with backslashes; the
                            // name is the last token.
                            string strDir = HttpUtility.UrlDecode(String.Join(@"\", fullTokenPath, 0, fullTokenPath.Length - 1));
                            string strName = HttpUtility.UrlDecode(fullTokenPath[fullTokenPath.Length - 1]);
                            // Type "f", and "Db" at this depth, fall through with restoreObj null
                            // and are only logged as skipped below.
                            switch (itemtype)
                            {
                                case "M":
                                case "Mn": 
                                                    SbcEsTrace.WriteTrace("Got messsage to be restored: [{0}]", strName);
                                                    // time processed in ISO standard (e.g. 2016-07-04 17:52:08)
                                                    if ((timeProcessed == null) || (timeLast == null)) 
                                                        break;
                                                    restoreObj = new Email(strName, (DateTime)timeProcessed, (DateTime)timeLast, strDir, lastMailbox);
                                                    break;
                                case "m": 
                                                    SbcEsTrace.WriteTrace("Got folder to be restored: [{0}]", strName);
                                                    restoreObj = new Folder(strName, strDir, lastMailbox);
                                                    break;
                                case "U":
                                case "d": 
                                                    SbcEsTrace.WriteTrace("Got user mailbox to be restored: [{0}]", strName);
                                                    // U and d lines build a Mailbox with no parent,
                                                    // named by the last token and using the principal
                                                    // taken from the path.
                                                    restoreObj = new Mailbox(userPrincipal, strName, strDir, null);
                                                    break;
                            }
                        }
                        else if (fullTokenPath.Length == 3)
                        {
                            // parse mailbox database item
                            // e.g. "users/Storage_Group_One=EX22D5FA210FCA49E18B76924F616AEAA1/Mailbox_Store_One"
                            string stgrpxpath = fullTokenPath[fullTokenPath.Length - 1];
                            // At this depth only "Db" lines produce an item; other types leave
                            // restoreObj null.
                            if (itemtype == "Db")
                            {
                                SbcEsTrace.WriteTrace("Got database to be restored: [{0}]", stgrpxpath);
                                restoreObj = new Database(stgrpxpath);
                            }
                        }
                        else
                        {
                            throw new Exception("Invalid msl file format set for MS Exchange Server 2007/2010/2013/2016");
                        }

                        // Do addition here...
                        if ((restoreObj != null) && (!coll.Contains(restoreObj)))
                            coll.Add(restoreObj);
                        else
                            SbcEsTrace.WriteExInfo("Skipping item going to be restored. Reason: {0}", (restoreObj == null) ? "null-reference" : String.Format("['{0}' already is present in the collection]", restoreObj.Name));
                    }
                    else
                        throw new Exception("Failed to match string from msl file");
                }
            }
            catch (Exception ex)
            {
                // Every error, including the format errors thrown above, is rethrown as a plain
                // Exception carrying only its message with this prefix. The original type and
                // stack trace are lost.
                throw new Exception("MslFileParser::Parse(): " + ex.Message);
            }

            // An empty file gives an empty collection.
            return coll;
        }
        /// Initialize this instance.
        protected void Initialize(string strMslFile)
        {
            StreamReader sr = null;
            try
            {
                // override 
                strMslFile = strMslFile.Replace("@", "");

                // The path has had every '@' removed before opening. StreamReader detects the
                // encoding from a byte order mark and otherwise reads UTF-8.
                sr = new StreamReader(strMslFile);

                m_mslFileContent = new StringBuilder();

                // Read by portions...
                for (char[] buff = new char[32768]; sr.ReadBlock(buff, 0, buff.Length) > 0; buff = new char[32768])
                {
                    // Each block is appended in full, so the final, partly filled block adds zero
                    // characters after the text; Parse removes them when splitting lines.
                    m_mslFileContent.Append(buff);
                }

                // Normalize new line
                m_mslFileContent = m_mslFileContent.Replace("\r\n", "\n");
            }
            catch (Exception ex)
            {
                // Any open or read failure becomes an IOException with this prefix, which the
                // constructor then stores.
                throw new IOException("MslFileParser::MslFileParser: " + ex.Message);
            }
            finally
            {
                // Closing in finally releases the file even when reading fails partway.
                if (sr != null)
                    sr.Close();
            }
        }

        /// Convert string representation of datetime in ISO format to DateTime.
        /// Avoid using DateTime.Parse and DateTime.TryParse cause of the depended on system locale
        /// make conversion non stable in a different environments 
        /// The 'datetime' instance must be in ISO format yyyy-mm-dd hh:mm:ss (24 h): 
        ///         e.g. 2016-07-07  00:00:12
        protected DateTime? ConvertToDateTime(string datetime)
        {
            // Stays null when the text is too short or lacks three date parts or three time parts.
            DateTime? prTime = null;

            // the time follows the day's two digits, after any number of blanks
            int iTime = datetime.LastIndexOf('-') + 3;
            // Example "2016-07-04 17:52:08": the last '-' is at index 7, so iTime is 10, giving
            // date "2016-07-04" and time "17:52:08". An empty string gives iTime 2 and returns
            // null.
            if (datetime.Length > iTime)
            {
                string sdate = datetime.Remove(iTime); // date
                // Each part is parsed with Int16.Parse. A non-numeric part therefore throws
                // FormatException, and a value such as month 13 makes the DateTime constructor
                // throw; Parse reports both through its own catch.
                string stime = datetime.Substring(iTime).Trim(); // time

                // check split
                if ((sdate.Split(new char[] { '-' }).Length < 3) || (stime.Split(new char[] { ':' }).Length < 3))
                {
                    return null;
                }

                // should be (re)valuate on this line
                prTime = new DateTime(Int16.Parse(sdate.Split(new char[] { '-' })[0]), // Year
                                      Int16.Parse(sdate.Split(new char[] { '-' })[1]),  // Month
                                      Int16.Parse(sdate.Split(new char[] { '-' })[2]),  // Day
                                      Int16.Parse(stime.Split(new char[] { ':' })[0]),  // Hour
                                      Int16.Parse(stime.Split(new char[] { ':' })[1]),  // Minute
                                      Int16.Parse(stime.Split(new char[] { ':' })[2]));  // Second
            }

            return prTime;
        }
    }
}
