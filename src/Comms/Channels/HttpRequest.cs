/*
 * Builds and parses the request side of the exchange: a method, a URI and a protocol on the
 * opening line, plus request headers in the shared table. A new request starts as GET / HTTP/1.1
 * with Connection: Keep-Alive and Content-Type: application/octet-stream already in the table, so
 * both are written out unless changed. ParseOpeningLine fills the three opening-line fields from
 * text, and the properties give typed access to the Expect, Cookie and Range headers.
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
    /// This class objectifies an http request.
    /// <para>The http request generates headers of the form: command uri version
    /// headers: assignments:Blankline.
    /// </para>
    /// </summary>
    internal class HttpRequest : HttpData
    {
        // Uri defaults to /
        private const string DEFAULT_URI = "/";
        private const string DEFAULT_METHOD = GET;

        private string method;
        private string uri;
        private const string EXPECT = "Expect";
        private const string COOKIE = "Cookie";
        private const string RANGE = "Range";

        private static readonly TraceComponent tc =
            Tr.Register(typeof(HttpRequest),
                        "XmsComms",
                        "IBM.XMS.CWSICMessages");

        #region constructors

        public HttpRequest()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "HttpRequest");

            uri = DEFAULT_URI;
            method = DEFAULT_METHOD;
            // Setting these through the properties puts real entries into the table, so a fresh
            // request's ToString already lists both headers.
            KeepAlive = true;
            ContentType = HttpData.DEFAULT_CONTENT_TYPE;

            if (tc.EntryEnabled)
                Tr.Exit(tc, "HttpRequest");
        }

        #endregion constructors

        #region method

        /// <summary>
        /// Generates an http opening-line
        /// </summary>
        /// <returns> The opening line of http headers</returns>
        protected override string GenerateOpeningLine()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GenerateOpeningLine");

            StringBuilder s = new StringBuilder();
            s.Append(method);
            s.Append(" ");
            s.Append(uri);
            s.Append(" ");
            s.Append(protocol);
            s.Append(EOL);


            if (tc.EntryEnabled)
                Tr.Exit(tc, "GenerateOpeningLine");

            return s.ToString();
        }

        /// <summary>
        /// Parses the opening line of the headers.
        /// </summary>
        /// <param name="line">the opening line of the headers</param>
        public void ParseOpeningLine(string line)
        {

            if (tc.EntryEnabled)
                Tr.Entry(tc, "ParseOpeningLine");
            if (tc.DebugEnabled)
                Tr.Debug(tc, "ParseOpeningLine : " + line);

            // Splitting on single spaces means "GET /a HTTP/1.1" gives three tokens, while a
            // double space or a URI with a space gives a different count and is rejected. Unlike
            // ParseHeader, these exceptions reach the caller.
            string[] tokens = line.Split(' ');
            if (tokens.Length != 3)
            {
                throw new ArgumentException("Token length is not three.");
            }
            method = tokens[0];
            uri = tokens[1];

            // Make sure the URI is comming in correctly with / on the start
            if (!uri.StartsWith("/"))
            {
                throw new ArgumentException("Url does not start with /");
            }
            protocol = tokens[2];
            // Only the "HTTP/" prefix is checked, so any version such as HTTP/1.0 is kept as given
            // and written back out unchanged.
            if (!protocol.StartsWith("HTTP/"))
            {
                throw new ArgumentException("Url does not start with /");
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ParseOpeningLine");
        }

        #endregion method

        #region fields

        internal string Method
        {
            set { method = value; }
            get { return method; }
        }

        internal string Uri
        {
            set { uri = value; }
            get { return uri; }
        }

        internal HttpStatusCode Expect
        {
            // Stored as the numeric code in text, so HttpStatusCode.Continue becomes "100"; with
            // no header the getter returns the value 0 cast to HttpStatusCode.
            set { headers[EXPECT] = Convert.ToString((int)value); }
            get
            {
                int status = 0;
                if (headers.ContainsKey(EXPECT))
                    status = Convert.ToInt32((string)headers[EXPECT]);

                return (HttpStatusCode)status;
            }
        }
        public override ArrayList Cookie
        {
            // The list is stored as is, so GenerateHeaders writes one "Cookie: value" line per
            // entry.
            set { headers[COOKIE] = value; }
            get
            {
                ArrayList cookie = null;
                if (headers.ContainsKey(COOKIE))
                    cookie = (ArrayList)headers[COOKIE];

                return cookie;
            }
        }

        protected string Range
        {
            set { headers[RANGE] = value; }
            get
            {
                string range = "";
                if (headers.ContainsKey(RANGE))
                    range = (string)headers[RANGE];

                return range;
            }
        }

        /// <summary>
        /// The maximum length of the products we get back from a given
        /// target. This is controlled by the Range header.
        /// </summary>
        public int MaxLength
        {
            set
            {
                // The Range end is inclusive, so a maximum of 1024 bytes becomes "bytes=0-1023";
                // values of 0 or below clamp to "bytes=0-0".
                int realValue = Math.Max(0, value - 1);
                Range = "bytes=0-" + realValue;
            }
            get
            {
                // Reads the number after the last '-' and adds one, so "bytes=0-1023" gives 1024
                // and "bytes=0-0" gives 1. With no Range header the empty string is parsed, which
                // Convert.ToInt32 rejects with a FormatException.
                return Convert.ToInt32(Range.Substring(Range.LastIndexOf('-') + 1)) + 1;
            }
        }
        #endregion fields
    }
}
