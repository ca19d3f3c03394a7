/*
 * Holds the header set shared by HTTP requests and responses and turns it to and from text.
 * Incoming header lines go one at a time through ParseHeader into the headers table, and a
 * continuation line is joined to the header parsed just before it, so lines must be fed in arrival
 * order. Outgoing text comes from ToString, which writes the subclass's opening line, then the
 * table's headers, then a blank line. The typed properties read and write the same table, so
 * values set in code and values parsed from text share one store, with Set-Cookie kept as a list
 * of strings.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;

using IBM.XMS;
using IBM.XMS.Comms;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
    /// <summary>
    /// Base http class containing common header verbs used by responses and
    /// requests.
    /// <para>
    /// The HTTP request generates headers of the form: :status code:
    /// message flow:headers:blank line.
    /// </para>
    /// </summary>
    internal abstract class HttpData
    {
        internal const string GET = "GET";
        internal const string POST = "POST";
        private const string CONTENT_LENGTH = "Content-Length";
        private const string CONTENT_TYPE = "Content-Type";

        internal const string KEEP_ALIVE = "Keep-Alive";
        internal const string CLOSE = "Close";
        private const string CONNECTION = "Connection";

        protected const string SET_COOKIE = "Set-Cookie";

        // Message starts with GET or POST then uri then http version.
        private const string HTTP_VER = "HTTP/1.1";
        /// <summary>
        /// Set to HTTP/1.1 by the constructor; subclasses overwrite it when they parse an opening
        /// line and write it back out in GenerateOpeningLine.
        /// </summary>
        protected string protocol;

        protected const string EOL = "\r\n";
        /// <summary>
        /// Used only when writing or tracing headers; parsing looks for a literal ":" instead.
        /// </summary>
        private char HEADER_ASSIGN = ':';
        private string HEADER_DELIM = EOL;

        // Headers are assignments.

        protected Hashtable headers;

        //index
        private string mostRecentHeader;

        private static readonly TraceComponent tc =
            Tr.Register(typeof(HttpData),
                        "XmsComms",
                        "IBM.XMS.CWSICMessages");

        protected const string OCTET = "application/octet-stream"; // Bytes
        protected const string DEFAULT_CONTENT_TYPE = OCTET;

        public HttpData()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "HttpData");

            // Keys are header names exactly as given, so lookups are case-sensitive: a parsed
            // "content-length" is not found by ContentLength.
            headers = new Hashtable();

            // Index used to keep track of the most recently parsed header.
            mostRecentHeader = null;
            protocol = HTTP_VER;

            if (tc.EntryEnabled)
                Tr.Exit(tc, "HttpData");
        }

        #region method
        /// <summary>
        /// Supplies the first line of the text, ending in EOL, for ToString to put before the
        /// headers.
        /// </summary>
        abstract protected string GenerateOpeningLine();

        public abstract ArrayList Cookie
        {
            get;
            set;
        }

        #endregion method

        #region header

        /// <summary>
        /// Parses one http header line
        /// </summary>
        /// <param name="line">http header line to be parsed</param>
        ///
        public void ParseHeader(string line)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ParseHeader");

            if (tc.DebugEnabled)
                Tr.Debug(tc, "ParseHeader " + line);

            string value = null;
            try
            {
                // A line starting with whitespace continues the previous header, so the
                // trimmed-free line, leading whitespace included, is appended to that header's
                // stored value. An empty line makes line[0] throw, which ends up in the catch
                // below.
                if (mostRecentHeader != null && Char.IsWhiteSpace(line[0]))
                {
                    // Set-Cookie holds a list, so the continuation goes onto the last cookie added
                    // rather than onto the list itself.
                    if (mostRecentHeader.Equals(SET_COOKIE))
                    {
                        ArrayList listValue =
                            (ArrayList)headers[mostRecentHeader];
                        int lastIndex = listValue.Count - 1;
                        listValue[lastIndex] =
                          listValue[lastIndex].ToString() + line;
                    }
                    else
                    {
                        headers[mostRecentHeader] =
                          headers[mostRecentHeader].ToString() + line;
                    }
                }
                else
                {
                    int dataOffset = line.IndexOf(":");

                    // For "Content-Length: 42" the name is "Content-Length" and the value "42",
                    // both trimmed; a repeated name other than Set-Cookie replaces the earlier
                    // value.
                    if (dataOffset != -1)
                    {
                        // Store index
                        mostRecentHeader = (line.Substring(0, dataOffset)).Trim();
                        // Store value
                        value = line.Substring(dataOffset + 1).Trim();
                        if (tc.DebugEnabled)
                            Tr.Debug(tc, mostRecentHeader + HEADER_ASSIGN + " " + value);

                        // Multiple values per Set Cookie.
                        if (mostRecentHeader.Equals(SET_COOKIE))
                        {
                            // Each Set-Cookie line adds one list entry, so two lines "Set-Cookie:
                            // a" and "Set-Cookie: b" give the list [a, b].
                            if (headers[mostRecentHeader] == null)
                            {
                                headers[mostRecentHeader] = new ArrayList();
                            }
                            ((ArrayList)headers[mostRecentHeader]).Add(value);
                        }
                        else
                        {
                            headers[mostRecentHeader] = value;
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Unrecognised header format.");
                    }
                }
            }
            catch (Exception ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.Comms.Channels." +
                       "HttpData.ParseHeader",
      "XMS_COMMS_2",
      this,
      line);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ParseHeader");
        }
        #endregion header

        #region toString

        /// <summary>
        /// Outputs an Http request without the body of the message flow.
        /// </summary>
        /// <returns>a string that is an rpc message flow non body</returns>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append(GenerateOpeningLine());
            s.Append(GenerateHeaders());
            // The extra EOL after the last header's own EOL forms the blank line that ends the
            // header block.
            s.Append(EOL); // Only used to mark end of headers.

            if (tc.DebugEnabled)
                Tr.Debug(tc, "opening line is " + GenerateOpeningLine());

            return s.ToString();
        }

        /// <summary>
        /// Generates http headers for the rpc message.
        /// </summary>
        /// <returns>A string that represents message flow headers</returns>
        protected string GenerateHeaders()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GenerateHeaders");

            StringBuilder formed = new StringBuilder("");

            // Hashtable enumeration does not follow insertion order, so headers may be written in
            // any order.
            IDictionaryEnumerator enumerator = null;
            enumerator = headers.GetEnumerator();
            bool more = enumerator.MoveNext();
            while (more)
            {
                // Cookies are multi-value, the list needs to be unravelled.
                string value = null;
                string header = null;
                ArrayList cookieValue = enumerator.Value as ArrayList;
                // A list value is written as one "Name: value" line per entry. For Set-Cookie [a,
                // b] this gives "Set-Cookie: a\r\nSet-Cookie: b", and the EOL at the end of the
                // loop closes the last one.
                if (cookieValue != null)
                {
                    bool first = true;
                    IEnumerator listIterator = cookieValue.GetEnumerator();
                    while (listIterator.MoveNext())
                    {
                        if (!first)
                            formed.Append(HEADER_DELIM);
                        first = false;
                        value = (string)listIterator.Current;
                        header = (string)enumerator.Key + HEADER_ASSIGN + " " +
                                 value;
                        formed.Append(header);
                    }
                }
                else
                {
                    value = enumerator.Value.ToString();
                    header = (string)enumerator.Key + HEADER_ASSIGN + " " +
                             value;
                    formed.Append(header);
                }
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Adding header: " + header);

                more = enumerator.MoveNext();
                // Every table entry ends with EOL, so the result for { Connection: Keep-Alive } is
                // "Connection: Keep-Alive\r\n".
                formed.Append(HEADER_DELIM);
            }
            if (tc.DebugEnabled)
                Tr.Debug(tc, "Returning header: " + formed);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "GenerateHeaders");

            return formed.ToString();
        }
        #endregion toString

        #region fields
        internal int ContentLength
        {
            get
            {
                // Returns -1 when no Content-Length header is present; a present but non-numeric
                // value makes Convert.ToInt32 throw FormatException.
                int contentLength = -1;
                if (headers.ContainsKey(CONTENT_LENGTH))
                    contentLength = Convert.ToInt32(
                                     (string)headers[CONTENT_LENGTH]);

                return contentLength;
            }
            set
            {
                // Stored as text so that values set here and values parsed from header lines have
                // the same type for the getter's string cast.
                headers[CONTENT_LENGTH] = Convert.ToString(value);
            }
        }

        public string Connection
        {
            get
            {
                string connection = null;
                if (headers.ContainsKey(CONNECTION))
                    connection = (string)headers[CONNECTION];

                return connection;
            }
            set
            {
                headers[CONNECTION] = value;
            }
        }

        public bool KeepAlive
        {
            set
            {
                // Indicate long lived session.
                if (value)
                    Connection = KEEP_ALIVE;
                else
                    Connection = CLOSE;
            }
            // Compares case-sensitively, so only the exact text "Keep-Alive" reads as true; a
            // parsed "keep-alive" or a missing Connection header reads as false.
            get
            {
                return (KEEP_ALIVE.Equals(Connection));
            }
        }

        internal string ContentType
        {
            get
            {
                // With no Content-Type header the getter reports application/octet-stream, though
                // nothing is added to the table.
                string type = DEFAULT_CONTENT_TYPE;
                if (headers.ContainsKey(CONTENT_TYPE))
                    type = (string)headers[CONTENT_TYPE];

                return type;
            }
            set
            {
                headers[CONTENT_TYPE] = value;
            }
        }
        #endregion fields

    }
}
