/*
 * Holds the response side of the exchange: a protocol, a status code and a description from the
 * opening line, plus the shared header table. ParseOpeningLine fills those fields from the first
 * line received, after which ParseHeader takes the header lines. When written out, the opening
 * line is built from the status code alone, and cookies are read and written through the
 * Set-Cookie header.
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
    internal class HttpResponse : HttpData
    {
        /// <summary>
        /// Zero until ParseOpeningLine or StatusCode sets it.
        /// </summary>
        private HttpStatusCode status;
        private string description;

        private static readonly TraceComponent tc =
            Tr.Register(typeof(HttpResponse),
                        "XmsComms",
                        "IBM.XMS.CWSICMessages");
        #region constructor
        public HttpResponse() { }
        #endregion constructor

        #region fields
        internal HttpStatusCode StatusCode
        {
            set { status = value; }
            get { return status; }
        }

        #endregion fields

        #region parse
        public void ParseOpeningLine(string line)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ParseOpeningLine");

            if (tc.DebugEnabled)
                Tr.Debug(tc, "ParseOpeningLine " + line);

            // The limit of three parts keeps spaces inside the reason phrase, so "HTTP/1.1 404 Not
            // Found" gives "HTTP/1.1", 404 and "Not Found". A non-numeric code makes
            // Convert.ToInt32 throw FormatException.
            string[] values = line.Split(new char[] { ' ' }, 3);
            if (values.Length != 3)
            {
                throw new ArgumentException("Unexpected number of tokens: "
                    + values.Length.ToString() + " in : " + line);
            }
            else
            {
                protocol = values[0];
                status = (HttpStatusCode)Convert.ToInt32(values[1]);
                description = values[2];
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ParseOpeningLine");
        }
        #endregion parse

        #region generate

        /// <summary>
        /// Generates an http response opening-line
        /// </summary>
        /// <returns>Http opening-line</returns>
        protected override string GenerateOpeningLine()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GenerateOpeningLine");

            StringBuilder s = new StringBuilder();
            s.Append(protocol);
            s.Append(" ");
            s.Append((int)status);
            s.Append(" ");
            // The reason phrase is the enum member's name, so status 200 writes "HTTP/1.1 200 OK";
            // a code with no named member writes its number twice.
            s.Append(status);
            s.Append(EOL);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "GenerateOpeningLine");

            return s.ToString();
        }
        #endregion generate

        /// <summary>
        /// Returns the cookies from the response.
        /// </summary>
        /// <returns>The Set-Cookie values of the response</returns>
        public override ArrayList Cookie
        {
            // ParseHeader keeps Set-Cookie as a list, so the cast matches parsed responses and
            // returns null when no Set-Cookie line arrived.
            get
            {
                ArrayList cookie = null;
                if (headers.ContainsKey(SET_COOKIE))
                    cookie = (ArrayList)headers[SET_COOKIE];

                return cookie;
            }
            set
            {
                headers[SET_COOKIE] = value;
            }
        }
    }
}
