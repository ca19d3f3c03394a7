using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections;
using System.Text;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  /// <summary>
  /// Holds the tunnel session state: id, client and server sequence numbers, poll and retry
  /// intervals, and the close and pause flags. It writes this state into request URIs and session
  /// cookies and reads it back from the peer's URIs and cookies. Every access to the table goes
  /// through its SyncRoot lock.
  /// </summary>
  class HttpTunnel : HttpWatcher
  {
    #region Properties

    /// <summary>
    /// Wire names of the session properties. They appear as query keys and cookie keys, so they
    /// must match the names the peer uses.
    /// </summary>
    static readonly string
      PROP_ID                   = "id",
      PROP_POLL                 = "pol",
      PROP_CLOSE_SESSION        = "clo",
      PROP_PAUSE_SESSION        = "pau",
      PROP_SERVER_SEQUENCE      = "ssq",
      PROP_CLIENT_SEQUENCE      = "csq",
      PROP_CLIENT_RETRY_INTERVAL= "rti",
      COOKIE_PREFIX             = "tcsid.",
      DEFAULT_RETRY_INTERVAL    = Convert.ToString(400),
      TUNNEL_URI                = "/IBM_HTTP_TUNNEL/";

    /// <summary>
    /// Query strings use '&amp;' and '=', as in "id=7&amp;pol=100". Cookie values use '|' and '~',
    /// as in "tcsid.7=id~7|pol~100", so they do not clash with the cookie's own ';' and '='.
    /// </summary>
    static readonly char 
      COOKIE_PROP_DELIM         = '|',
      COOKIE_PROP_ASSIGN        = '~',
      HTTP_PROP_DELIM           = '&',
      HTTP_PROP_ASSIGN          = '=',
      QUERY_DELIM               = '?',
      COOKIE_DELIM              = ';',
      COOKIE_ASSIGN             = '=';

    /// <summary>
    /// Client sequence numbering starts at 1. The getter also reads a missing or zero value as 1.
    /// </summary>
    const int
      CSQ_START_NUMBER          = 1;
    const string
      STATUS                    = "Status";

    #endregion //Properties

    #region Private Members
    /// <summary>
    /// Keys are property names. Values are strings, except the sequence setters, which store ints.
    /// </summary>
    private volatile Hashtable sessionProperties = new Hashtable();
    static readonly 
      TraceComponent tc =
      Tr.Register(typeof(HttpTunnel),
                  "XmsComms",
                  "IBM.XMS.CWSICMessages");

    #endregion //Private Members

    #region Constructors
    internal HttpTunnel()
      : base()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "HttpTunnel");
      
      // constructor code
      this.Init();

      if (tc.EntryEnabled)
        Tr.Exit(tc, "HttpTunnel");
    } // HttpTunnel()

    /// <summary>
    /// Initialize tunnel instance.
    /// Called from the constructor only
    /// </summary>
    private void Init()
    {
      // Store the default first so RetryInterval can parse a value before any server value
      // arrives.
      this.SetProperty(HttpTunnel.PROP_CLIENT_RETRY_INTERVAL,DEFAULT_RETRY_INTERVAL);
    } // Init()
    #endregion //Constructors

#region Public Methods
    /// <summary>
    /// Returns could connection been closed
    /// </summary>
    internal bool Closed
    {
      // Presence-only flag: the key exists with an empty value while set and is removed when
      // cleared.
      get
      {
        bool closed=false;

        lock(sessionProperties.SyncRoot)
        {
          if (sessionProperties.ContainsKey(PROP_CLOSE_SESSION))
            closed=true;
        }

        return closed;
      }

      set
      {
        lock(sessionProperties.SyncRoot)
        {
          if (value==true)
          {
            sessionProperties[PROP_CLOSE_SESSION]="";
          }
          else //we really wish to remove it
          {
            if (sessionProperties.ContainsKey(PROP_CLOSE_SESSION))
              sessionProperties.Remove(PROP_CLOSE_SESSION);
          }
        }
      }
    }

    /// <summary>
    /// Returns if connection was paused
    /// </summary>
    internal bool Paused
    {
      get
      {
        bool paused=false;

        lock(sessionProperties.SyncRoot)
        {
          if (sessionProperties.ContainsKey(HttpTunnel.PROP_PAUSE_SESSION))
            paused=true;
        }
        
        return paused;
      }

      set
      {
        lock(sessionProperties.SyncRoot)
        {
          if (value==true)
            sessionProperties[PROP_PAUSE_SESSION]="";
          else //we really wish to remove it
          {
            if (sessionProperties.ContainsKey(PROP_PAUSE_SESSION))
              sessionProperties.Remove(PROP_PAUSE_SESSION);
          }
        }
      }
    }

    /// <summary>
    /// Return current ID of session
    /// </summary>
    private int SessionId
    {
      // 0 means no id yet. The first session cookie received sets it.
      get
      {
        int id=0;
        lock(sessionProperties.SyncRoot)
        {
          if (sessionProperties.ContainsKey(PROP_ID))
            id=Convert.ToInt32((String)sessionProperties[PROP_ID]);
        }
        return id;
      }

      set
      {
        lock(sessionProperties.SyncRoot)
        {
          sessionProperties[HttpTunnel.PROP_ID]=Convert.ToString(value);
        }
      }
    }

    /// <summary>
    /// Return the server sequence number
    /// </summary>
    public int ServerSequence
    {
      get
      {
        // A missing entry reads as 0, because Convert.ToInt32(null) returns 0.
        int result=0;
        try
        {
          lock(sessionProperties.SyncRoot)
          {
            result = Convert.ToInt32(sessionProperties[PROP_SERVER_SEQUENCE]);
          }
        }
        catch (InvalidCastException)
        {
        }
        return result;
      }

      set
      {
        lock(sessionProperties.SyncRoot)
        {
          sessionProperties[HttpTunnel.PROP_SERVER_SEQUENCE]=(Int32)value;
        }
      }
    }

    public void IncrementClientSequenceNumber()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "IncrementClientSequenceNumber");
      // The read and write happen under one lock, so two threads cannot both take the same number.
      // The lock is re-entrant, so the property accessors can take it again.
      lock(sessionProperties.SyncRoot)
      {
        this.ClientSequence++;
        if (tc.DebugEnabled) Tr.Debug(tc,"csq is now "+this.ClientSequence);
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "IncrementClientSequenceNumber");
    }

    public void IncrementServerSequenceNumber()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "IncrementServerSequenceNumber");
      lock(sessionProperties.SyncRoot)
      {
        this.ServerSequence++;
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "IncrementServerSequenceNumber");
    }

    public int ClientSequence
    {
      get
      {
        // A missing entry (null converts to 0) or a zero value yields 1, so the first POST is
        // numbered 1.
        int result=1;
        try
        {
          lock(sessionProperties.SyncRoot)
          {
            result = Convert.ToInt32(sessionProperties[PROP_CLIENT_SEQUENCE]);
            if (result==0)
              result=1;
          }
        }
        catch (InvalidCastException)
        {
          //value isn't number??
        }
        return result;
      }

      set
      {
        if (tc.EntryEnabled)
          Tr.Entry(tc, "ClientSequence_set");
        lock(sessionProperties.SyncRoot)
        {
          sessionProperties[PROP_CLIENT_SEQUENCE]=(Int32)value;
        }
        if (tc.EntryEnabled)
          Tr.Exit(tc, "ClientSequence_set");
      }
    }

    /// <summary>
    /// Return Poll
    /// </summary>
    public int PollInterval
    {
      // int.Parse throws when the peer has not supplied a poll value.
      get
      {
        return int.Parse(GetProperty(HttpTunnel.PROP_POLL));
      }
    }

    /// <summary>
    /// Return Retry
    /// </summary>
    public int RetryInterval
    {
      get
      {
        // Always present after Init or a reset, both of which store the default of 400.
        return int.Parse(GetProperty(PROP_CLIENT_RETRY_INTERVAL));
      }
    }
    

    /// <summary>
    /// Returns if session suppose to be paused
    /// </summary>
    public bool SessionPaused {
      // Reading consumes the flag: the key is removed so a pause is reported only once. An empty
      // value or "true" means paused.
      get
      {
        String value = null;
        bool result=false;

        lock(sessionProperties.SyncRoot)
        {
          value=(String)sessionProperties[PROP_PAUSE_SESSION];
        }

        if (value!=null)
        {
          result = (value.Length==0) || Convert.ToBoolean(value);
          //send handshake only once!!!
          lock(sessionProperties.SyncRoot)
          {
            sessionProperties.Remove(PROP_PAUSE_SESSION);
          }
        }
        return result;
      }
    }

    /// <summary>
    /// This method generates the URI to be used from the tunnel URI prefix and
    /// the current session properties. These values are appended to the URI as
    /// query parameters and sent on the wire in the HTTP Request.
    /// </summary>
    /// <returns></returns>
    public string GenerateUri(bool isPost)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "GenerateUri");
      StringBuilder uri = new StringBuilder();

      lock(sessionProperties.SyncRoot)
      {
        IDictionaryEnumerator e = sessionProperties.GetEnumerator();
      }

      //First create the URI and append the URI Prefix.
      uri.Append(TUNNEL_URI);
      
      string[] exclusion;

      // POST carries the client sequence but not the server one, and GET the reverse. For example,
      // a POST with id 7 and csq 3 gives "/IBM_HTTP_TUNNEL/?id=7&csq=3&rti=400", in Hashtable
      // order, which is not fixed.
      if (isPost) // this an HTTP POST request about to be sent
      { // so exclude the server seq no

        exclusion = new string[1] { PROP_SERVER_SEQUENCE};
      }
      else // this an HTTP GET request about to be sent
      { // so exclude the client seq no

        exclusion = new string[1] { PROP_CLIENT_SEQUENCE};
      }

      String queryAppendix =
        GeneratePropertyString(HTTP_PROP_DELIM, HTTP_PROP_ASSIGN, exclusion);
        
      uri.Append(QUERY_DELIM);
      uri.Append(queryAppendix);
      if (tc.DebugEnabled) Tr.Debug(tc, "uri is " + uri);

      if (tc.EntryEnabled)
        Tr.Exit(tc, "GenerateUri");
      return uri.ToString();
    } // GenerateUri()

    private String GenerateCookieString()
    {
      String[] exclude = {};
      return GeneratePropertyString(COOKIE_PROP_DELIM, COOKIE_PROP_ASSIGN, exclude);
    } // GenerateCookieString

    /// <summary>
    /// Joins each property not in excludeProps as key, assign, value, separated by delim. An empty
    /// table yields an empty string.
    /// </summary>
    private String GeneratePropertyString(char delim,char assign, String[] excludeProps)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "GeneratePropertyString");
      StringBuilder retVal = new StringBuilder("");
      IDictionaryEnumerator e=null;

      lock(sessionProperties.SyncRoot)
      {
        e = sessionProperties.GetEnumerator();
        bool first = true;
        while(e.MoveNext())
        {
          bool found = false;
          for (int i=0;i<excludeProps.Length;i++)
          {
            if (excludeProps[i].Equals((String)e.Key))
            {
              found = true;
              break;
            }
          }
          if (!found)
          {
            if (tc.DebugEnabled) Tr.Debug(tc, "pout: "+e.Key+e.Value);
            if (!first) retVal.Append(delim);
            first = false;
            retVal.Append((String)e.Key+assign+e.Value.ToString());
          }
        }
      }

      if (tc.EntryEnabled)
        Tr.Exit(tc, "GeneratePropertyString");
      return retVal.ToString();
    } // GeneratePropertyString()

    public ArrayList CreateSessionCookie()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "CreateSessionCookie");
      String cookieData=null;
      ArrayList list = new ArrayList(1);
      //construct the Cookie using id and props
      try
      {
        String propString = GenerateCookieString();
        if (tc.DebugEnabled) Tr.Debug(tc, "CreateSessionCookie string is "+propString);
        // The cookie is the prefix plus the session id, then '=', then all properties including
        // id. For example, id 7 gives "tcsid.7=id~7|rti~400" plus any other entries.
        cookieData=COOKIE_PREFIX+
                   SessionId+
                   "="+
                   propString;
        if (tc.DebugEnabled) Tr.Debug(tc, "CreateSessionCookie: "+cookieData);

        //add the Cookie to the list
        list.Add(cookieData);
      }
      catch(ArgumentException ae)
      {
        FFDCFilter.ProcessException(
              ae, 
              "IBM.XMS.Comms.Channels.HttpTunnel.CreateSessionCookie", 
              "XMS_COMMS_3",
              this);
      }

      if (tc.EntryEnabled)
        Tr.Exit(tc, "CreateSessionCookie");
      return list;
    } // CreateSessionCookie()

    /// <summary>
    /// Call method to let tunnel know that HTTP request with such URI was sent.
    /// This method generates a new set of properties used to create a session cookie, based on
    /// the supplied property map uri.
    /// </summary>
    /// <param name="uri"></param>
    public void ParseUri(String uri)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ParseUri");
      // Only tunnel URIs are accepted. The session values come from the query after '?'.
      if (!uri.StartsWith(TUNNEL_URI)) 
      { // not a tunnelled URI
        throw new ArgumentException("The string "+uri+" does not begin with "+TUNNEL_URI);
      }
      String queryString = uri.Substring(uri.IndexOf(QUERY_DELIM)+1);
      if (tc.DebugEnabled) Tr.Debug(tc, "the query is "+queryString);
      Hashtable props = ParseProperties(queryString, HTTP_PROP_DELIM, HTTP_PROP_ASSIGN);
      // Replaces every property except the id and the sequence numbers, which survive the reset.
      ResetSessionProperties(props);
      if (tc.EntryEnabled) Tr.Exit(tc, "ParseUri");
    } // ParseUri()

    /// <summary>
    /// Call method to let tunnel know about new cookies received.
    /// This method generates a new set of properties used to create a session cookie, based on
    /// the supplied cookies.
    /// </summary>
    /// <param name="cookieList"></param>
    public void ParseCookies(ArrayList cookieList)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "ParseCookies");

      // A null list leaves the session unchanged.
      if (cookieList != null) 
      {
        // Stays null when no session cookie is found, and the reset below then clears everything
        // except id, sequences and the default retry interval. When several session cookies
        // arrive, only the last one's properties are kept.
        Hashtable props=null;
        IEnumerator cookieEnum = cookieList.GetEnumerator();
        while (cookieEnum.MoveNext())
        {
          String cookie = (String)cookieEnum.Current;
          if (tc.DebugEnabled) Tr.Debug(tc, "ParseCookies "+cookie);
          // Extract the first token
          IEnumerator tokenEnum = cookie.Split(new char[1]{COOKIE_DELIM}).GetEnumerator();
       
          // Loop through the remaining tokens
          while(tokenEnum.MoveNext()) 
          {
            String[] cookieToken = ((String)tokenEnum.Current).Split(new char[1]{COOKIE_ASSIGN});            
            // Every ';'-separated part must contain '='. Otherwise the whole call throws.
            if (tokenEnum.Current.ToString().IndexOf(COOKIE_ASSIGN)<0)
              throw new ArgumentException("Unknown cookie format:"+tokenEnum.Current);

            String key = tokenEnum.Current.ToString().Substring(0, tokenEnum.Current.ToString().IndexOf(COOKIE_ASSIGN));
            String sval = tokenEnum.Current.ToString().Substring(tokenEnum.Current.ToString().IndexOf(COOKIE_ASSIGN)+1);
            if (tc.DebugEnabled) Tr.Debug(tc, "ParseSessionProperties: cookie: "+key+"="+sval);
            // The session cookie key is "tcsid." followed by digits, so "tcsid.42" gives id 42.
            // The scan stops at the first non-digit.
            int cookiePrefix = key.IndexOf(COOKIE_PREFIX);
            if (cookiePrefix != -1) 
            {
              int cookiePrefixIndex = cookiePrefix+COOKIE_PREFIX.Length;
              int cookieSuffixIndex = 0;      
              char[] cookieArray = key.ToCharArray();
              for (cookieSuffixIndex=cookiePrefixIndex;cookieSuffixIndex<key.Length; 
                   cookieSuffixIndex++) {
                if ((cookieArray[cookieSuffixIndex]>='0' && cookieArray[cookieSuffixIndex]<='9')) 
                {
                  continue;
                } 
                else 
                {
                  break;
                }
              }

              try 
              {
                int id = Convert.ToInt32(key.Substring(cookiePrefixIndex, cookieSuffixIndex-cookiePrefixIndex));
                if (tc.DebugEnabled) Tr.Debug(tc, "id is "+id);
                //store the id of the session
                if (SessionId == 0)
                {
                  this.SessionId=id;
                }

                if (this.SessionId!=id)
                {
                  if (tc.DebugEnabled) Tr.Debug(tc,"Error: different session ID received!");
                  throw new ArgumentException("Error: different session ID received!");
                }
                props = this.ParseProperties(sval,COOKIE_PROP_DELIM, COOKIE_PROP_ASSIGN);
              } 
              catch(InvalidCastException ice)
              {
                FFDCFilter.ProcessException(
                      ice, 
                      "IBM.XMS.Comms.Channels.HttpTunnel.ParseCookies", 
                      "XMS_COMMS_4",
                      this);
              }

              // processed the SessionId in the cookie. So can now break out of 
              // this inner loop
              break;
            } // if this is the session cookie                    
          } //end portion of cookie handling code
        } // loop thru cookieList

        // set the session properties with no Id information being lost
        ResetSessionProperties(props);
      }
      
      if (tc.EntryEnabled)
        Tr.Exit(tc, "ParseCookies");
    } // ParseCookies()

    private void SetProperty(String prop, String value)
    {
      lock(sessionProperties.SyncRoot)
      {
        sessionProperties[(Object)prop]=value;
      }
    }

    private String GetProperty(String prop)
    {
      lock(sessionProperties.SyncRoot)
      {
        return (String)sessionProperties[(Object)prop];
      }
    }

    /// <summary>
    /// Splits s by delim into key/value pairs. A pair without assign gets an empty value and empty
    /// keys are skipped. For "a=b=c" only b is kept. The client sequence is never taken from the
    /// peer, so the local count is not overwritten.
    /// </summary>
    private Hashtable ParseProperties(String s, char delim, char assign)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "ParseProperties");
      
      if (tc.DebugEnabled)
        Tr.Debug(tc, "ParseProperties: for: s = "+s+" delim = "+delim+" assign = "+assign);

      Hashtable props = new Hashtable();
  
      if (s!=null) 
      {
        IEnumerator tokenEnum = s.Split(new char[1]{delim}).GetEnumerator();
        String keyval,val;
        char[] charr={assign};
        if (tokenEnum!=null)
        {
          // Loop through the remaining tokens
          while (tokenEnum.MoveNext()) 
          {
            try 
            {
              val = null;
              keyval = null;
              IEnumerator keyvalEnum = ((String)tokenEnum.Current).Split(charr).GetEnumerator();
              if ((keyvalEnum!=null) && (keyvalEnum.MoveNext()))
              {
                keyval = (String)keyvalEnum.Current;
                if (keyvalEnum.MoveNext())
                  val = (String)keyvalEnum.Current;
                else val="";

                if ((keyval != null) && (keyval.Length>0)) 
                {
                  if (tc.DebugEnabled) Tr.Debug(tc, "ParseProperties: "+keyval+"="+val);
                  if (!PROP_CLIENT_SEQUENCE.Equals(keyval)) 
                  { 
                    if (tc.DebugEnabled) Tr.Debug(tc, "pin: "+keyval+" "+val);
                    props[keyval] = val;
                  }
                }
              }
            } 
            catch (Exception ex)
            {
              FFDCFilter.ProcessException(ex ,"IBM.XMS.Comms.Channels.HttpTunnel.ParseProperties", "XMS_COMMS_5", this,new Object[] {s,delim,assign});
              //ignore malformed properties
            }
          }
        }
        else
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "ParseProperties: error: null String Tokenizer returned for: s = "+s+" delim = "+delim+" assign = "+assign);
        }
      } 
      else
      {
        if (tc.DebugEnabled) Tr.Debug(tc, "ParseProperties: error: null string s received");
      }
    
      if (tc.EntryEnabled)
        Tr.Exit(tc, "ParseProperties");
      return props;
    } // ParseProperties()

    private void ResetSessionProperties(Hashtable props)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "ResetSessionProperties");

      lock(sessionProperties.SyncRoot)
      {
        // save id and sequence nos
        Object csq = sessionProperties[PROP_CLIENT_SEQUENCE];
        Object ssq = sessionProperties[PROP_SERVER_SEQUENCE];
        //we can't reset the session
        Object id = sessionProperties[PROP_ID];

        // clear the props
        sessionProperties.Clear();

        if (csq != null) sessionProperties[PROP_CLIENT_SEQUENCE] = csq;
        if (ssq != null) sessionProperties[PROP_SERVER_SEQUENCE] = ssq;
        if (id != null)  sessionProperties[PROP_ID] = id;

        // this default may be overidden other down
        sessionProperties[PROP_CLIENT_RETRY_INTERVAL] = DEFAULT_RETRY_INTERVAL;

        // put the new values in - if set
        if (props != null && props.Count > 0)
        {
          // Incoming values override the default retry interval and the saved ssq and id. csq
          // never arrives here because ParseProperties drops it.
          IDictionaryEnumerator e  = props.GetEnumerator();
          while(e.MoveNext())
          {
            sessionProperties[e.Key] = e.Value;
          }
        }
      }

      if (tc.EntryEnabled)
        Tr.Exit(tc, "ResetSessionProperties");
    } // ResetSessionProperties()

    /// <summary>
    /// Sets csq to 1 only when it is absent, so later POSTs keep their count.
    /// </summary>
    private void InitClientSequence()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "InitClientSequence");
      //there will be race condition, but client.sequence
      //depends only on number of sent packets, so we can recover if we
      //see, that it is wrong
      lock(sessionProperties.SyncRoot)
      {
        if (!sessionProperties.ContainsKey(HttpTunnel.PROP_CLIENT_SEQUENCE))
          this.ClientSequence=CSQ_START_NUMBER; //sequence numbering starts from 1
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "InitClientSequence");
    } // InitClientSequence()

    public void AdjustResponse(HttpResponse response)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "AdjustResponse");
      if (response!=null)
      {
        response.Cookie=this.CreateSessionCookie();
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "AdjustResponse");
    }

    public void AdjustRequest(HttpRequest request)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "AdjustRequest");
      if (request!=null)
      {
        bool isPost=false;
        // POST ensures a client sequence exists before the URI is built from the session.
        if ("POST".Equals(request.Method))
        { 
          isPost=true;
          InitClientSequence();
        }
        request.Uri=this.GenerateUri(isPost);
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "AdjustRequest");
    }

    /// <summary>
    /// Analyse HTTP Response to underlying channel
    /// and gets exception, if adjustement is impossible
    /// </summary>
    /// <param name="response"></param>
    /// <param name="channel"></param>
    public void DigestResponse(HttpResponse response, IChannel channel)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "DigestResponse");
      if (response!=null)
      {
        ParseCookies(response.Cookie);
        // Either the peer's close flag or a "Connection: Close" header restarts the channel. The
        // flag is cleared first so it causes only one restart.
        if ((this.Closed==true)||response.Connection == "Close")
        {
          this.Closed=false;
          channel.Restart();
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "DigestResponse");
    } // DigestResponse()

    /// <summary>
    /// Analyse HTTP request to underlying channel and
    /// get exception if adjustement is impossible.
    /// </summary>
    /// <param name="request"></param>
    public void DigestRequest(HttpRequest request)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "DigestRequest");
      if (request!=null)
      {
        ParseUri(request.Uri);
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "DigestRequest");
    } // DigestRequest()
#endregion //Public Methods

#region Internal Methods
    /// <summary>
    /// True if channel together with tunnel may transmit data
    /// </summary>
    public bool ContinueWithTransmission
    {
      // Uses Paused, which unlike SessionPaused does not consume the pause flag.
      get
      {
        bool result=true;

        if ((this.Closed==true)||this.Paused) result=false;

        return result;
      }
    }
#endregion
  }
}
