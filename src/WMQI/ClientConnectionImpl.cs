/*
 * Runs one client connection to a broker over an MQI conversation. Connect builds the outgoing and
 * incoming halves and the conversation, authorizes and checks the server version, runs the
 * handshake, then blocks until GotConnection supplies the temporary topic prefix or SetException
 * records a failure. A request such as Subscribe takes a slot from outReqs through
 * GetTrackingNumber and parks a holder object in responseHolders; reply handlers
 * (CompleteSubscribe, PostTrack) fill it in, while WaitFor blocks on the same monitor. Incoming
 * messages reach the consumer session through NewMessageForClient, and the first exception given
 * to SetException wakes every waiter and closes the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using IBM.XMS;
using IBM.XMS.Comms;
using IBM.XMS.Comms.Matching;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.WMQI.Multicast;
using nls = IBM.XMS.NLS.ResourceHelper;

namespace IBM.XMS.WMQI
{
  internal class ClientConnectionImpl : IClientConnection, ICommsConnection
  {
      private static readonly TraceComponent tc = Tr.Register(typeof(ClientConnectionImpl),
          "XmsWmqi", "IBM.XMS.CWSWIMessages");
      /// <summary>
      /// Within this class the name nls refers to this field rather than the using alias, because
      /// member lookup comes before aliases. So every nls.FormatResString call here goes through
      /// the trace component's helper.
      /// </summary>
      private static readonly NLSHelper nls = tc.NLSHelper;


      /// <summary>
      /// Starting size of both outReqs and responseHolders. GetTrackingNumber doubles them together
      /// when full, so slot 0 plus seven usable slots exist before the first growth.
      /// </summary>
      private const int NUM_OUTREQS = 8;


      // A simple array keeps track of what requests we
      // have made to the server to subscribe, etc.
      private int[] outReqs;

      // A corresponding array holds objects in which responses can be returned.
      private Object[] responseHolders;


      private RTTOutgoing rttOutgoing;

      /// <summary>
      /// Holds the first failure passed to SetException and is never overwritten. Connect, WaitFor
      /// and WaitForFeature stop waiting once it is set.
      /// </summary>
      private Exception lastException;

      private string temporaryTopicPrefix;
      private string clientId;
      private string publisherId;
      private Security security;
      private IByteBufferFactory bufferFactory = ByteBufferFactory.Instance;

      private Credentials credentials;
      private ConnectionProperties connProps;
      private CoreConnection coreConnection;
      private IConversation conversation;

      /// <summary>
      /// True from the point Connect asks for the multicast feature table until the Features setter
      /// stores it. WaitForFeature blocks only during this window.
      /// </summary>
      private bool isInFeatureExchange = false;

      /// <summary>
      /// Durable subscriptions are keyed by reconnect id; allSubs holds every completed
      /// subscription keyed by subscription id. Hashtable.Add throws on a repeated key.
      /// </summary>
      private Hashtable allDurableSubs = new Hashtable();
      private Hashtable allSubs = new Hashtable();

      private IWmqiTable multicastFeature = null;

      private Object featureLock = new Object();

      private MinimalMatchMaker match = new MinimalMatchMaker();

      /// <summary>
      /// Starts true so that the first Close calls rttOutgoing.Disconnect. Close and SetException
      /// both clear it and nothing sets it again, so Disconnect runs at most once.
      /// </summary>
      private bool connectionDropped = true;

      /// <summary>
      /// Once NewMessageForClient sets this flag, every later message is dropped without delivery.
      /// </summary>
      private bool haltExecution = false;

      /// <summary>
      /// Cleared by Close and by the first SetException; SetException only closes the connection
      /// while this is still true.
      /// </summary>
      private bool isActive;

      private ConnectionMulticastSupport multicastSupport;

      private BaseConfig baseConfig;

      private ConnectionMonitor connectionMonitor;
      
      /// <summary>
      /// Only stores its arguments; outReqs, rttOutgoing and the conversation stay null until
      /// Connect runs.
      /// </summary>
      internal ClientConnectionImpl(
          Security security,
          ConnectionProperties connProps,
          Credentials credentials,
          BaseConfig baseConfig)
      {
        if(tc.EntryEnabled)
          Tr.Entry(tc, "ClientConnectionImpl");
        this.security = security;
        this.connProps = connProps;
        this.credentials = credentials;
        this.baseConfig = baseConfig;
        isActive = true;
        if(tc.EntryEnabled)
            Tr.Exit(tc, "ClientConnectionImpl");
      }
      
      public void Connect() 
      {
        if(tc.EntryEnabled)
          Tr.Entry(tc, "Connect");

        try
        {
          // Initialize objects and read configuration.
          outReqs = new int[NUM_OUTREQS];
          responseHolders = new Object[NUM_OUTREQS];
          rttOutgoing = new RTTOutgoing(this, match);

          // Create the classes for the outgoing and incoming halves of the RTT connection.
          RTTIncoming rttIncoming = new RTTIncoming(this, rttOutgoing, match);

          // Create the Conversation object to talk to the connection using MQI.

          conversation = new ConversationImpl(connProps, rttIncoming, baseConfig);
      
          // Do any initial handshakes with the server (sending the MQCONN).
          int serverVersion = security.Authorize(conversation, credentials, baseConfig.authTimeout);
           // The server version packs the major number in bits 16-23 and the minor number in the
           // low byte. For example 0x00010002 gives major 1 and minor 2, which matches
           // MAJOR_VERSION and MINOR_VERSION; any other pair fails with an authentication
           // exception.
           baseConfig.majorVersion = (serverVersion >> 16) & 0xFF;
           baseConfig.minorVersion = serverVersion & 0xFF;
           if (baseConfig.majorVersion != BaseConfig.MAJOR_VERSION ||
               baseConfig.minorVersion != BaseConfig.MINOR_VERSION) 
           {
              throw new SIAuthenticationException (
                  nls.FormatResString("INVALID_VERSION_CWSWI0000",
                      new object[] { baseConfig.majorVersion, baseConfig.minorVersion }));
           }
          // Exchange handshakes.
          CompHandshakeFactory.GetInstance(ConnectionType.WMQI).CompStartHandshake(this, serverVersion);

          // Activate the underlying conversation object which relies on MQI.
          conversation.Activate();

          // Wait till we have a connection to the final server.
          lock (this)
          {
              // GotConnection sets temporaryTopicPrefix and SetException sets lastException, and
              // both pulse this monitor. If the prefix is still null on waking, the wake came from
              // a failure, so the stored exception is rethrown.
              while (temporaryTopicPrefix == null && lastException == null) 
              {
                  Monitor.Wait(this);
              }
              if (temporaryTopicPrefix == null)
                  throw lastException;
          }

          // Start delivery to the client thread.
          rttOutgoing.StartDelivery();
          // A failure already stored in lastException at this point ends Connect with that
          // exception; the same check follows the multicast query.
          if (lastException != null)
              throw lastException;


          // The exchange is marked as in progress before the query is sent, so that WaitForFeature
          // blocks until the Features setter stores the reply.
          if(baseConfig.multicastEnabled)
          {
              // Feature Negotation
              isInFeatureExchange = true;
              rttOutgoing.QueryMulticastFeature();
              if (lastException != null)
                  throw lastException;
          }

          // Create and start a ConnectionMonitor.
          connectionMonitor = new ConnectionMonitor(this, rttOutgoing, baseConfig);
        }
        catch (SocketException e)
        {
           // Socket failures are reported as the connection being unavailable, with the socket
           // exception kept as the inner exception. All other exceptions are logged through FFDC
           // and rethrown.
           throw new SIConnectionUnavailableException(
                nls.FormatResString("CONNECTION_FAILED_CWSWI0001", new object[0] { }), e);
        }
        catch(Exception e)
        {
            FFDCFilter.ProcessException(e, "IBM.XMS.WMQI.ClientConnectionImpl.Connect", "XMS_WMQI_3", this);
            throw e;
        }
        if(tc.EntryEnabled)
            Tr.Exit(tc, "Connect");
      }

      /// <summary>
      /// The setter casts to the concrete CoreConnection type, so any other ISICoreConnection
      /// implementation throws InvalidCastException. GotConnection writes the client unique id
      /// through this object, so it must be set before the grant arrives.
      /// </summary>
      public ISICoreConnection CoreConnection
      {
        get
        {
          return coreConnection;
        }
        set
        {
          coreConnection = (CoreConnection) value;
        }
      }

      /// <summary>
      /// Each resource is released and its field set to null, so a repeated Close skips it. The
      /// order is: disconnect if still flagged, stop the monitor, close the core connection, close
      /// the conversation, then close multicast support.
      /// </summary>
      public void Close()
      {
          if(tc.EntryEnabled)
              Tr.Entry(tc, "Close");

          isActive = false;

          // If we think our connection has been dropped,
          // mark our local consumers appropriately before we take them down.
          if (connectionDropped)
          {
            connectionDropped = false;
            rttOutgoing.Disconnect();
          }
    
          if (connectionMonitor != null)
          {
            connectionMonitor.Stop();
            connectionMonitor = null;
          }
    
          if (coreConnection != null)
          {
            coreConnection.Close();
            coreConnection = null;
          }
    
          if (conversation != null)
          {
            conversation.Close();
            conversation = null;
          }
                if (multicastSupport != null)
                {
            multicastSupport.Close();
            multicastSupport = null;
          }
          if(tc.EntryEnabled)
              Tr.Exit(tc, "Close");
      }
      

      // The handshake exchange is a stub.
      public byte[] TrmHandshakeExchange(byte[] data)
      {
        return null;
      }

      // The handshake exchange is a stub.
      public byte[]  MfpHandshakeExchange(byte[] data) 
      {
        return null; 
      }

      // Sending a schema to the server is a stub.
      public void SendMFPSchema(byte[] data) {}


      // Requesting schemas from the server is a stub.
      public byte[] RequestMFPSchemata(byte[] data)
      {
        return null;
      }

      public object UniqueLinkObject
      {
           get { return null;  }
      }

      public string ConnectionInfo
      {
        // Casts the configured endpoint to IPEndPoint, so any other EndPoint type throws
        // InvalidCastException; the text is IPEndPoint's address:port form.
        get { return ((IPEndPoint)connProps.EndPoint).ToString(); }
      }
      
      public Object MetaData 
      {
      get { return null; }
      }

      // Send a set of buffers to the protocol.

      internal void Send(IList bufs)
      {
        if(tc.EntryEnabled)
          Tr.Entry(tc, "Send");

        // Buffers are sent one at a time in list order. Each element must be a byte array or the
        // cast throws.
        for (int i = 0; i < bufs.Count; i++) 
        {
          byte[] buf = (byte[]) bufs[i];
          conversation.Send(bufferFactory.Make(buf));
        }

        if(tc.EntryEnabled)
          Tr.Exit(tc, "Send");
      }

      // Obtain a tracking number for a new request.
      internal int GetTrackingNumber()
      {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "GetTrackingNumber");

        int track;
        lock (this)
        {
          // Valid track numbers start at 1, not 0.
          for (track = 1; track < outReqs.Length; track++)
          {
            if (outReqs[track] == 0)
              break;
          }

          // With slots 1-7 all busy the scan stops at 8, which equals the length, so both arrays
          // double to 16 and 8 is returned. responseHolders grows in step so that the same index
          // stays valid in both arrays.
          if (track == outReqs.Length)
          {
            // Out of spaces. Double the array size.
            int[] newReqs = new int[outReqs.Length * 2];
            Array.Copy(outReqs, 0, newReqs, 0, outReqs.Length);
            outReqs = newReqs;

            Object[] newResponses = new Object[responseHolders.Length * 2];
            Array.Copy(responseHolders, 0, newResponses, 0, responseHolders.Length);
            responseHolders = newResponses;
          }

          outReqs[track] = -1;
      }

      if(tc.EntryEnabled)
          Tr.Exit(tc, "GetTrackingNumber", track);

        return track;
      }

      // Check whether an exception has occurred.  If so, close the connection.
      internal void CheckException()
      {
        if (lastException != null)
          Close();
      }

      // Sample the value of [track] until it is no longer -1
      internal int WaitFor(int track)
      {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "WaitFor");

        int val;
        lock (this)
        {
          // Blocks until PostTrack replaces the -1 written by GetTrackingNumber, or until an
          // exception is stored. In the second case CheckException closes the connection, and the
          // value returned may still be -1.
          while (outReqs[track] == -1 && lastException == null) 
          {
            try 
            {
              Monitor.Wait(this);
            } 
            catch (Exception) { };
          }
          CheckException();
          val = outReqs[track];
          outReqs[track] = 0; // mark entry as reusable
        }

	    if(tc.EntryEnabled)
	        Tr.Exit(tc, "WaitFor");

        return val;
      }

      // Store a value into an outReqs slot.
      internal void PostTrack(int track, int val) 
      {

          if(tc.EntryEnabled)
              Tr.Entry(tc, "PostTrack");

        // PulseAll wakes every waiter on this monitor, including Connect; each WaitFor rechecks
        // only its own slot and waits again while it still holds -1.
        lock (this) 
        {
          outReqs[track] = val;
          Monitor.PulseAll(this);
        }
        if(tc.EntryEnabled)
            Tr.Exit(tc, "PostTrack");
      }

      internal IWmqiTable Features
      {
          set
          {
              if(tc.EntryEnabled)
                  Tr.Entry(tc, "setFeatures");

              // Under featureLock, stores the negotiated table, ends the exchange, builds
              // multicast support from the table, and then wakes the WaitForFeature callers.
              lock(featureLock)
              {
              multicastFeature = value;
              isInFeatureExchange = false;
                  multicastSupport = new ConnectionMulticastSupport(this, multicastFeature);
              Monitor.PulseAll(featureLock);
          }

              if(tc.EntryEnabled)
                  Tr.Exit(tc, "setFeatures");
      }
      }

      internal void WaitForFeature(string featureName)
      {
          if(tc.EntryEnabled)
              Tr.Entry(tc, "WaitForFeature");

          lock(featureLock)
      {
        bool found = false;
        // The condition is rechecked after each wake. Waiting ends once the exchange is over, once
        // a row whose column 0 equals the name has been seen, or once a failure is stored;
        // SetException pulses featureLock for that last case.
        while(isInFeatureExchange && !found && lastException == null)
        {
          if(multicastFeature != null)
          {
            for(int i = 0; i < multicastFeature.Count; i++)
            {
              if(featureName.Equals(multicastFeature[i, 0]))
              {
                found = true;
                break;
              }
            }
          }
          try 
          {
              Monitor.Wait(featureLock);
          }
          catch (Exception) 
          {          
          }
        }

        CheckException();
          }

          if(tc.EntryEnabled)
              Tr.Exit(tc, "WaitForFeature");
        }

    /// <summary>
    /// A non-null durable name makes the subscription durable. The returned SubscriptionInfo stays
    /// inactive until CompleteSubscribe handles the reply carrying this tracking number; this
    /// method sends the request and does not wait.
    /// </summary>
    internal SubscriptionInfo Subscribe(ISIDestinationAddress destAddr, string durableSubName, string topic, string selector,
      bool multicastEnabled, bool reliableMulticast)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "Subscribe");

        SubscriptionInfo subInfo = new SubscriptionInfo();
      bool isJMSdurable = (durableSubName != null);

      subInfo.topic = topic;
      subInfo.selector = selector;
      subInfo.subMode = isJMSdurable? SubscriptionMode.Durable : SubscriptionMode.NonDurable;
      subInfo.reconnId = null;
      subInfo.isJMSdurable = isJMSdurable;

      int track = GetTrackingNumber();
      responseHolders[track] = subInfo;
      rttOutgoing.Subscribe(track, subInfo, multicastEnabled, reliableMulticast);

      if(tc.EntryEnabled)
        Tr.Exit(tc, "Subscribe");
        
      return subInfo;
    }

        private void CompleteMulticastSubscribe(SubscriptionInfo subInfo, IWmqiSubscribeReply msg)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "CompleteMulticastSubscribe");

        if(msg.MulticastEnabled)
        {
          // Multicast matching
          SubscriptionInfo temp = subInfo;   // swap into temp symbol
          // Once multicast is granted, the subscription is removed from topic-string matching and
          // is registered with multicastSupport below instead.
          match.RemoveSubscription(subInfo);  // deregister subscription based on topic string
              temp.multicastEnabled = true;
          IWmqiTable topicTable = msg.TopicsTable;
          if(topicTable != null)
          {
            for(int i = 0; i < topicTable.Count; i++)
            {
                temp.AddMulticastTopic(new RTTMulticastTopic((Array)((IList)topicTable)[i]));  // add to the hashtable of subInfo
              if(i == 0)
              {
                  // Reliability is the first row's value ANDed with what the client asked for, and
                  // that result is written back into every row. For example, a request for
                  // reliable delivery with row 0 reporting false leaves multicastReliable false in
                  // the SubscriptionInfo and in all rows.
                  temp.multicastReliable = (bool)(topicTable[i, WmqiTableOffsets.MulticastTableReliable]) 
                      && temp.multicastReliable;
            }
              topicTable[i, WmqiTableOffsets.MulticastTableReliable] = temp.multicastReliable;
          }
              multicastSupport.RegisterTopics(temp);
          }
        }
        else
        {
          subInfo.multicastEnabled = false;
          subInfo.multicastReliable = false;
        }
          
        allSubs.Add(subInfo.subid, subInfo);
        subInfo.active = true;

        if(tc.EntryEnabled)
            Tr.Exit(tc, "CompleteMulticastSubscribe");
      }
      
    internal void CompleteSubscribe(int id, IWmqiSubscribeReply msg, bool reactivate)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "CompleteSubscribe");

        // A negative id means the subscription failed. The holder in responseHolders is left
        // untouched and is never activated.
        if (id < 0) 
        {
            if(tc.DebugEnabled)
                Tr.Debug(tc,"Subscription failed.", id);
            if(tc.EntryEnabled)
                Tr.Exit(tc, "CompleteSubscribe");
          return;
        }

        // msg.Track is the number Subscribe obtained, and it indexes the SubscriptionInfo that
        // Subscribe stored.
        SubscriptionInfo subInfo = (SubscriptionInfo) responseHolders[msg.Track];

      // Initialize physically stored subInfo fields from the returned table.
      subInfo.subid = id;

      // With multicast configured, the tmin, start-time and durable bookkeeping below is skipped,
      // and the subscription is only recorded in allSubs.
      if(baseConfig.multicastEnabled)
      {
        CompleteMulticastSubscribe(subInfo, msg);
        if(tc.EntryEnabled)
            Tr.Exit(tc, "CompleteSubscribe");
        return;
      }
 
      // Durability and ordering promises apply only to non-best-effort subscriptions.

      if (subInfo.subMode != SubscriptionMode.BestEffort) 
      {
        // Reactivating an existing subscription is not supported.
        if (reactivate) 
        {
            throw new NotSupportedException(nls.FormatResString("REACTIVATE_SUBSCRIPTION_CWSWI0020",
                new object[0] { }));
        }

        // Just initialize the tMin Table.
          IWmqiTable tminTable = msg.TminsTable;

        // Each row maps a pubend id to its tmin value. The start-time table further down maps each
        // pubend to the point where delivery of a durable subscription begins.
        for (int i = 0; i < tminTable.Count; i++) 
        {
            subInfo.tmin.Set((long) tminTable[i, WmqiTableOffsets.TminsPubEnd], (long) tminTable[i, WmqiTableOffsets.TminsTmin]);
        }

        // Non-durable subscriptions need no further initialization.
        if (subInfo.subMode == SubscriptionMode.Durable) 
        {
            subInfo.reconnId = msg.ReconnId;

            // For a full new subscription, get the actual starting points for
            // each pubend/virt-pubend in the subscription pattern.
            IWmqiTable startTimes = msg.StartTimeTable;

            for (int i = 0; i < startTimes.Count; i++) 
            {
            subInfo.delivered.Set(
                (long) startTimes[i, WmqiTableOffsets.StartTimePubEnd],
                (long) startTimes[i, WmqiTableOffsets.StartTimeStamp]);
          }
        }
      }

      // Respond to other promises.
      if (subInfo.subMode == SubscriptionMode.Durable) 
      {
        // These actions apply only to durable subscriptions.
        subInfo.InitializeCatchup();
        // Keyed by the reconnect id from the reply. A repeated id makes Hashtable.Add throw before
        // the subscription is added to allSubs or marked active.
        allDurableSubs.Add(subInfo.reconnId, subInfo);
      }

      // These actions apply to all types of subscriptions.
      allSubs.Add(subInfo.subid, subInfo);
      subInfo.active = true;
        
        if(tc.EntryEnabled)
            Tr.Exit(tc, "CompleteSubscribe");
    }

    /// <summary>
    /// Advertises more receive window only when the pending advance reaches half the maximum
    /// window. For example, with rwr 0, rwfm 0, limit 60 and maxWindowSize 100, the advance is 60
    /// and 120 &gt;= 100, so an advertisement starting at 1 for 60 is sent and rwr becomes 60; with
    /// limit 40 nothing is sent. A maxWindowSize of 0 stops all advertising.
    /// </summary>
    public void AdvanceRecvWindow(int limit)
    {
      if(!baseConfig.enableClientFlowControl)
        return;

      lock(this)
      {
        if(rwfm + limit == rwr)
        return;

        long advancement = rwfm + limit - rwr;
        if(maxWindowSize > 0 && advancement*2 >= maxWindowSize)
        {
          rttOutgoing.SendFreeWindowAdvertisement(rwr+1, advancement);
          rwr += advancement;
        }
      }
    }

    /// <summary>
    /// rwr is raised by each advertisement sent from AdvanceRecvWindow; rwfm plus the caller's
    /// limit is the target it is compared with.
    /// </summary>
    private long rwr;
    private long rwfm;

    private int maxWindowSize;

    public void SetMaxWindowSize(int v)
    {
        lock(this)
        {
            maxWindowSize = v;
        }
    }

    /// <summary>
    /// If the session's NewMessage returns false, delivery halts for good: the flag blocks every
    /// later message, and SetException records a connection-unavailable failure, which closes the
    /// connection. subInfo.tsi must be a ConsumerSession or the cast throws.
    /// </summary>
    internal void NewMessageForClient(SubscriptionInfo subInfo, RTTMessage msg)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "NewMessageForClient");

      msg.subInfo = subInfo;
      if (haltExecution) return;

      if(!((ConsumerSession)subInfo.tsi).NewMessage(msg, true)) 
      {
          haltExecution = true;
      }

      if (haltExecution) 
      {
        SetException(new SIConnectionUnavailableException());
      }
        
        if(tc.EntryEnabled)
            Tr.Exit(tc, "NewMessageForClient");
    }

      /// <summary>
      /// Delivers a message that was not targeted at a specific subscription.
      /// </summary>
      /// <param name="subInfo">SubscriptionInfo of one subscription</param>
      /// <param name="m">RTTMessage</param>
      internal void DeliverUntargeted(SubscriptionInfo subInfo, RTTMessage m)
      {
          if(tc.EntryEnabled)
              Tr.Entry(tc, "DeliverUntargeted");

          bool ack = true;
          IWmqiMessage cm = m.wmqiMessage;

          // Non-persistent messages are always delivered; a persistent one is delivered only when
          // GetCatchup for its pubend returns true.
          if(cm.Persistent) 
          {
              long pubend = cm.PubendId;
              ack = subInfo.GetCatchup(pubend);
          }

          if(ack) 
          {
              m.subInfo = subInfo;
              m.targetted = false;
              NewMessageForClient(subInfo, m);
          }

          if(tc.EntryEnabled)
              Tr.Exit(tc, "DeliverUntargeted");
      }
      
      internal void NewMulticastMessage(ArrayList subscriptions, IWmqiMessage msg)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "NewMulticastMessage");

        foreach(SubscriptionInfo subInfo in subscriptions)
        {
        // all need re-check
          RTTMessage rttMsg = new RTTMessage(msg);
          // A fresh RTTMessage is built for each subscription so that setting subInfo for one
          // delivery does not affect another, and each subscription is rechecked against the
          // matcher before delivery.
          if(match.DoesThisMatch(this, subInfo, rttMsg))
          {
          // deliver only after re-check, to switch off boring acks.
          rttMsg.subInfo = subInfo;
            NewMessageForClient(subInfo, rttMsg);
          }
      }

        if(tc.EntryEnabled)
            Tr.Exit(tc, "NewMulticastMessage");
      }

    /// <summary>
    /// Only the first exception is kept. That first call wakes waiters on both monitors,
    /// deregisters the multicast topics of every subscription if the connection was still active,
    /// and then closes the connection outside the lock. Later calls do nothing beyond tracing.
    /// </summary>
    internal void SetException(Exception e)
    {
        if(tc.EventEnabled)
            Tr.Exception(tc, e);

        // Only store the first exception that comes along
        bool firstEx = false;
        bool close = false;
        lock (this)
        {
          if (lastException == null) 
          {
            lastException = e;
            firstEx = true;
            Monitor.PulseAll(this);
          }

          if (firstEx && isActive) 
          {
            isActive = false;
            // Clearing this flag makes the Close that follows skip rttOutgoing.Disconnect.
            connectionDropped = false;
            if (multicastSupport != null)
            {
              foreach (Object item in allSubs.Values)
              {
                  multicastSupport.DeregisterAllTopics((SubscriptionInfo)item);
              }
            }
            close = true;
          }
        }
        if (firstEx)
        {
          lock (featureLock)
          {
            Monitor.PulseAll(featureLock);
          }
        }
        if (close)
          Close();
    }
    
      internal void GotConnection(IWmqiConnGrantMessage connGrantMsg)
      {
          if(tc.EntryEnabled)
              Tr.Entry(tc, "GotConnection");

          // For example, server S1 and connection 7 give TEMP_TOPIC_PREFIX followed by S1/7.
          // Setting this field is what ends the wait in Connect, so it is assigned before the
          // pulse.
          temporaryTopicPrefix = BaseConfig.TEMP_TOPIC_PREFIX
            + connGrantMsg.Server
            + BaseConfig.SUBTOPIC_SEPARATOR + connGrantMsg.Connection;
          coreConnection.ClientUniqueId = connGrantMsg.Client;
          clientId = connGrantMsg.ClientId;
          publisherId = connGrantMsg.PublisherId;

          lock(this)
          {
              Monitor.Pulse(this);
          }
          if(tc.EntryEnabled)
              Tr.Exit(tc, "GotConnection");
      }

    /// <summary>
    /// Each table row becomes an RTTMulticastTopic, and all of them are passed in one array. A null
    /// table is ignored; multicastSupport must already exist from the Features setter.
    /// </summary>
    internal void UpdateTopics(IWmqiTable topics)
    {
        if(tc.EntryEnabled)
            Tr.Entry(tc, "UpdateTopics");
      if(topics != null)
      {
        RTTMulticastTopic[] rttTopics = new RTTMulticastTopic[topics.Count];
        for(int i = 0; i < topics.Count; i++)
        {
          rttTopics[i] = new RTTMulticastTopic((Array)((IList)topics)[i]);
        }
        multicastSupport.UpdateTopics(rttTopics);
      }
        if(tc.EntryEnabled)
            Tr.Exit(tc, "UpdateTopics");
    }

   /// <summary>
   /// Does nothing before Connect has created the monitor or after Close has removed it.
   /// </summary>
   internal void ResetConnectionMonitor()
   {
     if(connectionMonitor != null)
       connectionMonitor.Reset();
   }
   
   internal Credentials Credentials
   {
     get { return credentials; }
   }

    internal Hashtable AllSubs 
    { 
      get { return allSubs; }
    }
    
    internal bool IsActive
    {
      get { return isActive; }
    }
    
    internal String TemporaryTopicPrefix
    {
      get { return temporaryTopicPrefix; }
    }
    
    /// <summary>
    /// Always false, whatever the endpoint's address family.
    /// </summary>
    internal bool IsIPv6
    {
        get { return false ; }
    }

    internal ConnectionProperties ConnectionProperties
    {
        get { return connProps; }
    }
  }
}
