/*
 * Client-side proxy for one connection to a messaging engine. Each public operation encodes its
 * arguments into byte buffers, sends them on the JFAP conversation inherited from Proxy, and
 * decodes the reply into session proxies, destination data or messages. Most operations take
 * methodLock_ to serialise callers and then the reader side of closeLock_. Close takes the writer
 * side, so it waits for operations in flight, and later operations fail in CheckAlreadyClosed.
 * Per-connection state such as listeners, pooled CommsString objects and the proxy-queue
 * conversation group lives on the ClientConversationState attached to the conversation.
 * GetDestinationAddressAsBytes and GetSelectionCriteriaAsBytes build the shared encodings that
 * most requests embed after the leading connection object id.
 */
using IBM.XMS.Core;
using IBM.XMS.Comms;
using IBM.XMS.Comms.Multicast;
using System;
using System.Text;
using System.Collections;
using System.Threading;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client
{
  internal class ConnectionProxy : Proxy, ISICoreConnection
  {
    /// <summary>
    /// Trace component for this class. Its EntryEnabled and DebugEnabled flags gate every Tr call
    /// below, so argument strings are only built when tracing is on. The new modifier hides the
    /// inherited component, so calls here log under this type.
    /// </summary>
    private static new readonly TraceComponent tc = Tr.Register(typeof(ConnectionProxy),
                                             "XmsSibComms",
                                             "IBM.XMS.CWSICMessages");

    /// <summary>
    /// Message helper taken from the trace component. FormatResString turns resource keys such as
    /// CONNECTION_CLOSED_SICO1014 and TRANSACTION_COMPLETE_SICO1022 into the text of the exceptions
    /// thrown by this class.
    /// </summary>
    private new NLSHelper nls_ = tc.NLSHelper;

    /// <summary>
    /// Read once per process from configuration, with the CATConfig value as the fallback. It is
    /// sent as a four-byte int in the consumer-session, durable-consumer and browser-session create
    /// requests.
    /// </summary>
    private static readonly int HIGH_QUEUE_BYTES = ConfigFileDefs.GetHighQueueBytes(CATConfig.HIGH_QUEUE_BYTES);
    /// <summary>
    /// When false, SendInternal sends transacted messages one-way with the Message segment type.
    /// When true, each transacted send waits for a SendConnMessageResponse instead.
    /// </summary>
    private static readonly bool exchangeTransactedSends = ConfigFileDefs.GetExchangeTransactedSends(false);
    /// <summary>
    /// Per-instance switch that SendInternal consults for BestEffortNonPersistent and
    /// ExpressNonPersistent messages. False sends them one-way; true makes them wait for a reply.
    /// Being an instance field, it is read when each connection is constructed.
    /// </summary>
    private bool exchangeExpressSends = ConfigFileDefs.GetExchangeTransactedSends(false);   

    /// <summary>
    /// Method lock, typically used for managing concurrency 
    /// e.g.Threads calling our connection methods
    /// </summary>
    private readonly object methodLock_ = new object();

    /// <summary>
    /// Busy lock used to prevent concurrency on an attempt to close a connection
    /// </summary>
    protected readonly ReaderWriterLock closeLock_ = new ReaderWriterLock();

    /* Exceptions which may be thrown during exchanges initiated in CreateUniqueId. 
     * This is the list of JFAP 'standard' exceptions, supplemented by
     * CWSIA0257 as of 2-Jan-06 */
    private static readonly CompletionCode[] createUniqueIdExcepts_ = {  CompletionCode.SessionDroppedException,
                                                                 CompletionCode.Exception };
    /* When connecting to V6 ME, the unique Id of the ME is delivered on the 
     * handshake reply and cached in the connection.  The first call to 
     * CreateUniqueId returns this cached value, to save a flow */
    private byte[] initialUniqueId_ = null;

    // The uuid of the ME to which this client connection proxy is connected.
    private string         meUuid_ = null;

    /// <summary>
    /// Set only through SetResolvedUserId and copied by CloneConnection. It stays null until that
    /// setter runs, and ResolvedUserId returns it unchanged.
    /// </summary>
    private string         resolvedUserId_ = null;

    static ConnectionProxy()
    {
      if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/ConnectionProxy.cs, netClient, nn00 1.23");
    }

    /// <summary>
    /// Only hands the conversation to Proxy. No conversation state, connection object id, ME uuid
    /// or listener is set here; CloneConnection shows the follow-up steps a fresh instance goes
    /// through before it is used.
    /// </summary>
    public ConnectionProxy(IConversation conv) : base(conv, null)
    {
      if(tc.EntryEnabled) Tr.Entry(tc, "ctor");

      if(tc.EntryEnabled) Tr.Debug(tc, "ctor:Exit");
    }

    /// <summary>
    /// Exposes the same ReaderWriterLock that Close takes for writing. Code elsewhere in the
    /// assembly can hold its reader side to keep the connection from closing underneath it.
    /// </summary>
    internal ReaderWriterLock CloseLock {
      get {
        return closeLock_;
      }
    }

    /// <summary>
    /// Environment Connectivity API method - see server side documentation for details 
    /// </summary>
    /// <returns></returns>
    public byte[] CreateUniqueId()
    {
      // The first call after InitialUniqueId was set returns that cached id with no network flow
      // and clears it. Every later call, or any call when nothing was cached, asks the engine with
      // a GetUniqueId exchange. Two calls in a row after a handshake therefore give one cached id
      // and then one fetched id. No closed check or lock is used.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateUniqueId");

      byte[] uniqueId = null;

      // Check if we have cached a Unique Id from the V6 handshake
      if (initialUniqueId_ != null)
      {
        // Yep, use that ...
        uniqueId = initialUniqueId_;

        // ... and unset it so that it is not used again.
        initialUniqueId_ = null;
      }
      else
      {
        // Nope, have to make a conversational flow

        IByteBuffer sendBuffer = GetByteBuffer(2);
        // The request body is just the two-byte connection object id, which matches
        // GetByteBuffer(2). Flip switches the buffer from writing to reading before it is handed
        // to the exchange.
        sendBuffer.WriteShort((short)ConnectionObjectId);
        sendBuffer.Flip();

        ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.GetUniqueId, MessagePriority.Medium, true);
        try
        {
          // Throws the exception mapped from the reply when the engine reports a failure. The
          // finally still releases the reply buffer on that path.
          CheckCommandCompletionStatus(rd, JFAPSegmentType.GetUniqueIdReply);

          IByteBuffer reply = rd.data;
          // The reply is a short byte count followed by that many id bytes. A count of 8, for
          // example, gives an eight-byte array filled from the buffer's current position.
          short len = reply.ReadShort();
          uniqueId = new byte[len];
          reply.Read(uniqueId, 0, len);

          if (tc.DebugEnabled) Tr.Debug(tc, "Id: ");
          if (tc.DebugEnabled) Tr.Debug(tc, uniqueId.ToString());
        }
        finally
        {
          rd.data.Release();
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CreateUniqueId");
      return uniqueId;
    }

    /// <summary>
    /// Environment Connectivity API method - see server side documentation for details
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    public ISICoreConnection CloneConnection()
    {
      // Builds a second connection over a cloned JFAP conversation. The clone gets its own receive
      // listener and ConnectionProxy, and inherits this connection's comms connection, ME uuid,
      // resolved user id and multicast settings. It is then registered on the engine with a
      // CreateCloneConnection exchange that returns its connection object id. Only the closed flag
      // is checked here; neither methodLock_ nor closeLock_ is taken.
      if(tc.EntryEnabled) Tr.Entry(tc, "CloneConnection() ");

      CheckAlreadyClosed();

      ConnectionProxy cloneCp = null;

      IByteBuffer sendBuffer = GetByteBuffer(2);
      // Unlike most requests in this class, the body is this connection's conversation id rather
      // than its ConnectionObjectId.
      sendBuffer.WriteShort((short)Conversation.Id);
      sendBuffer.Flip();

      // Request a new Conversation to be allocated by calling the JFAP API layer.
      ProxyReceiveListener prl = new ProxyReceiveListener();
      // The new conversation is activated here, before the clone's state is built and before the
      // first exchange on it.
      IConversation newConv = Conversation.Clone(prl);
      newConv.Activate();

      // Create a ConnectionProxy to represent the new connection
      cloneCp = new ConnectionProxy(newConv);

      // Create the new conversation state
      cloneCp.CreateConversationState();
      // These copies happen before the exchange. The clone's conversation state, comms connection
      // and ME identity are therefore already in place when the CreateCloneConnection request
      // flows on the new conversation.
      cloneCp.CommsConnection = CommsConnection;
      cloneCp.meUuid_ = this.MEUuid;
      cloneCp.resolvedUserId_ = this.ResolvedUserId;

      ClientConversationState clientConvState = (ClientConversationState)cloneCp.Conversation.Attachment;
      ClientConversationState existingClientConvState = (ClientConversationState)Conversation.Attachment;
      // Copying the multicast and unicast switches and the multicast interface means
      // CreateConsumerSession on the clone computes the same multicast mode and flags as it would
      // here.
      clientConvState.MulticastEnabled = existingClientConvState.MulticastEnabled;
      clientConvState.UnicastEnabled = existingClientConvState.UnicastEnabled;
      clientConvState.MulticastInterface = existingClientConvState.MulticastInterface;

      // The exchange runs through cloneCp, so it flows on the clone's conversation, not on this
      // one. The first short of the reply becomes the clone's ConnectionObjectId, which every
      // later request on the clone writes first.
      ReplyData rd = cloneCp.RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateCloneConnection, MessagePriority.Medium, true);
      try
      {
        CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateCloneConnectionReply);

        IByteBuffer receiveBuffer = rd.data;
        cloneCp.ConnectionObjectId = receiveBuffer.ReadShort();
        cloneCp.ISICoreConnection = cloneCp;

        // Add connection listeners.
        ISICoreConnectionListener[] listeners = ((ClientConversationState)this.Conversation.Attachment).CatConnectionListeners.ConnectionListeners;

        // Listeners are added only after the exchange and the id read succeed. Each one goes
        // through the clone's AddConnectionListener, which rejects null and throws if the clone is
        // already closed.
        for (int i = 0, n = listeners.Length; i < n; i++)
        {
          cloneCp.AddConnectionListener(listeners[i]);
        }
      }
      finally
      {
        rd.data.Release();
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CloneConnection() ");
      return cloneCp;
    }


    /// <summary>
    /// Environment API method - this is only using "uncoordinated" 
    /// transactions where this client will drive it's own 
    /// transactional resources.
    /// 
    /// See Server side documentation for more detalid 
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    public ISIUncoordinatedTransaction CreateUncoordinatedTransaction()
    {
      // Creates a LocalTransactionProxy, whose transaction id is read from the proxy, not from the
      // engine. The method announces it to the engine with a one-way LocalTransactionBegin at High
      // priority. Nothing is waited for, so the proxy is returned as soon as Send returns.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateUncoordinatedTransaction()");
      LocalTransactionProxy transaction = null;
      lock (methodLock_)
      {
        try
        {
          // The reader lock lets several operations run at once but blocks while Close holds the
          // writer lock. The closed check comes after it is acquired, so a Close that finished
          // while this thread waited is seen here.
          closeLock_.AcquireReaderLock(Timeout.Infinite);
          try
          {
            CheckAlreadyClosed();
            transaction = new LocalTransactionProxy(Conversation, this);

            if(tc.DebugEnabled) Tr.Debug(tc, "CreateUncoordinatedTransaction(): Created transaction proxy: " + transaction.TransactionId );
            // Six bytes: the two-byte connection object id followed by the four-byte transaction
            // id.
            IByteBuffer sendBuffer = GetByteBuffer(6);
            sendBuffer.WriteShort((short)ConnectionObjectId);
            sendBuffer.WriteInt(transaction.TransactionId);
            sendBuffer.Flip();

            // If the send throws, the exception propagates after the reader lock is released in
            // the finally, and no proxy reaches the caller.
            Send(sendBuffer, JFAPSegmentType.LocalTransactionBegin, MessagePriority.High, true);
          }
          finally
          {
            closeLock_.ReleaseReaderLock();
          }
        }
        catch (ThreadInterruptedException e)
        {
          // An interrupt while waiting for the reader lock is only traced. The method then returns
          // the transaction variable, which is still null if the lock was never acquired.
          if(tc.DebugEnabled) Tr.Debug(tc, "CreateUncoordinatedTransaction(): Caught ThreadInterruptedException.");
        }
      }
      if(tc.EntryEnabled) Tr.Exit(tc, "CreateUncoordinatedTransaction()");
      return transaction;
    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="unrecoverableReliability"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="criteria"></param>
    /// <param name="reliability"></param>
    /// <param name="timeout"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="SIMessageNotAvailableExpection"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    public ISIBusMessage ReceiveWithWait(ISITransaction transaction,
                     Reliability unrecoverableReliability,
                     ISIDestinationAddress destinationAddress,
                     CoreDestinationType destinationType,
                     ISelectionCriteria criteria,
                     Reliability reliability,
                     int timeout,
                     String alternateUser)
    {
      // Receives one message straight from a destination without a consumer session, passing
      // timeout to ReceiveInternal for the request. It serialises on methodLock_ and checks the
      // closed flag but, unlike ReceiveNoWait, does not take the reader side of closeLock_.
      if(tc.EntryEnabled) Tr.Entry(tc, "ReceiveWithWait");

      if (tc.DebugEnabled)
      {
        String params1 = String.Format("ReceiveWithWait() : Params: transaction = {0}, unrecoverableReliability = {1}, ", transaction, unrecoverableReliability);
        String params2 = String.Format("destinationName = {0}, destinationType = {1}, criteria = {2} ", destinationAddress, destinationType, criteria);
        String params3 = String.Format("reliability = {0}, timeout = {1} alternateUser = {2}", reliability, timeout, alternateUser);
        Tr.Debug(tc, params1 + params2 + params3);
      }

      IJsMessage returnMessage = null;
      lock (methodLock_)
      {
        CheckAlreadyClosed();
        if (transaction != null)
        {
          // Synchronized on the Xaresource
          lock (transaction)
          {
            // The transaction object itself is the monitor, so a send or receive under the same
            // transaction on another thread waits here. A LocalTransactionProxy whose IsValid is
            // false is rejected with SINotPossibleInCurrentStateException before anything is
            // encoded.
            LocalTransactionProxy localTransactionProxy = transaction as LocalTransactionProxy;
            if (localTransactionProxy != null && !localTransactionProxy.IsValid)
            {
              throw new SINotPossibleInCurrentStateException(nls_.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
            }
            returnMessage = ReceiveInternal(transaction, unrecoverableReliability, destinationAddress, destinationType, criteria, reliability, timeout,  alternateUser);
          }
        }
        else
        {
          // With no transaction, ReceiveInternal writes CommsConstants.NO_TRANSACTION where a
          // transaction id would go.
          returnMessage = ReceiveInternal(null, unrecoverableReliability, destinationAddress, destinationType, criteria, reliability, timeout, alternateUser);
        }
      }

      if (tc.DebugEnabled) Tr.Debug(tc, "ReceiveWithWait() : Ret = " + returnMessage);
      if(tc.EntryEnabled) Tr.Exit(tc, "ReceiveWithWait");
      return returnMessage;
    }

    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="listener"></param>
    public void RemoveConnectionListener(ISICoreConnectionListener listener) 
    {
      // Null is rejected with ArgumentNullException. Otherwise the listener is removed from the
      // group kept on the conversation state. No closed check is made, so this also runs after
      // Close, which has already emptied the group.
      if(tc.EntryEnabled) Tr.Entry(tc, "RemoveConnectionListener()");

      try 
      {
        if (listener == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "RemoveConnectionListener(): listener == null!");
          throw new ArgumentNullException("listener");
        }

        ClientConversationState cs = (ClientConversationState)Conversation.Attachment;
        cs.CatConnectionListeners.Remove(listener);
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "RemoveConnectionListener()");
      }
    }


    /// <summary>
    /// This removes all listeners attached to this connection
    /// </summary>
    /// <returns></returns>
    private void RemoveAllConnectionListeners()
    {
      // Close calls this after the engine has acknowledged the close and Closed is set, so the
      // listener group is emptied before the conversation itself is closed.
      if(tc.EntryEnabled) Tr.Entry(tc, "RemoveAllConnectionListeners");

      ClientConversationState cs = (ClientConversationState)Conversation.Attachment;
      cs.CatConnectionListeners.RemoveAllElements();

      if(tc.EntryEnabled) Tr.Exit(tc, "RemoveAllConnectionListeners");
    }



    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="destAddr"></param>
    /// <param name="destType"></param>
    /// <param name="orderContext"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    public IProducerSession CreateProducerSession(ISIDestinationAddress destAddr, CoreDestinationType destType, IOrderingContext orderContext, string alternateUser)
    {
      // Delegates to the full overload with a null discriminator.
      return CreateProducerSession(destAddr, null, destType, orderContext, alternateUser);
    }

    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="destinationAddress"></param>
    /// <param name="discriminator"></param>
    /// <param name="destinationType"></param>
    /// <param name="orderContext"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    public IProducerSession CreateProducerSession(ISIDestinationAddress destinationAddress,
                                                  string discriminator,
                                                  CoreDestinationType destinationType,
                                                  IOrderingContext orderContext,
                                                  string alternateUser)
    {
      // Asks the engine for a producer session on the destination and wraps the reply in a
      // ProducerSessionProxy. The request is: connection id, ordering context id or 0, destination
      // type, encoded destination address, a length-prefixed discriminator, and the alternate
      // user.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateProducerSession()");

      if (tc.DebugEnabled) Tr.Debug(tc, "CreateProducerSession() : Params: destinationAddress = " + destinationAddress 
                                                                  + ", destinationType = " + destinationType.ToString() 
                                                                  + ", discriminator = " + discriminator 
                                                                  + ", orderContext = " + orderContext
                                                                  +   ", alternateUser = " + alternateUser);
    
      ProducerSessionProxy producerSession = null;

      /*
       * orderContext and this are supposed to be concurrent
       */    

      OrderingContextProxy orderingContextProxy = null;
      // A supplied ordering context has its use count raised inside the locks, and this method
      // does not lower it again. The context proxy is handed to the new ProducerSessionProxy.
      lock (methodLock_)
      {
        try 
        {
          closeLock_.AcquireReaderLock(Timeout.Infinite);
          try 
          {
            CheckAlreadyClosed();

            if (orderContext != null) 
            {
              // The cast accepts only OrderingContextProxy; any other IOrderingContext
              // implementation throws InvalidCastException.
              orderingContextProxy = (OrderingContextProxy)orderContext;
              orderingContextProxy.IncrementUseCount();
            }

            IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
            CommsString discrimString = ((ClientConversationState)Conversation.Attachment).GetCommsString();
            discrimString.SetString(discriminator);
            CommsString alternateUserCS = new CommsString(alternateUser);
            // Size: 6 bytes for the three shorts (connection id, ordering id, destination type),
            // then the address length, 2 bytes for the discriminator length, the discriminator
            // bytes, and the alternate user's full encoding.
            IByteBuffer sendBuffer = GetByteBuffer(6 + destinationAddressAsBytes.NumberRemaining +
                                                   2 + discrimString.Length +
                                                   alternateUserCS.EncodingLength);

            sendBuffer.WriteShort((short)ConnectionObjectId);
            if (orderContext != null)
            {
              sendBuffer.WriteShort(((OrderingContextProxy)orderContext).Id);
            }
            else 
            {
              // Zero in this slot stands for no ordering context.
              sendBuffer.WriteShort((short)0);
            }

            sendBuffer.WriteShort((short)destinationType);

            sendBuffer.Write(destinationAddressAsBytes);
            // The address buffer is copied into the request and released straight away. The same
            // write-then-release pattern follows every GetDestinationAddressAsBytes and
            // GetSelectionCriteriaAsBytes call in this class.
            destinationAddressAsBytes.Release();

            // The discriminator is written as its own short length plus raw bytes rather than
            // through CommsString.Encode, so the 2 counted in the allocation above is this length
            // field.
            sendBuffer.WriteShort(discrimString.Length);
            sendBuffer.Write(discrimString.Bytes);
            alternateUserCS.Encode(sendBuffer);
            sendBuffer.Flip();

            ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateProducerSess, MessagePriority.Medium, true);
            try
            {
              CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateProducerSessReply);
              // The ProducerSessionProxy constructor gets the reply buffer, and the finally
              // releases that buffer once construction returns.
              producerSession = new ProducerSessionProxy(Conversation, this, orderingContextProxy, rd.data, destinationAddress);
            }
            finally
            {
              rd.data.Release();
            }
          }
          finally
          {
            closeLock_.ReleaseReaderLock();
          }
        }
        catch (ThreadInterruptedException e)
        {
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CreateProducerSession() ");
      return producerSession;
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="destinationAddress"></param>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    public IDestinationConfiguration GetDestinationConfiguration(ISIDestinationAddress destinationAddress)
    {
      // Fetches a destination's configuration and builds a DestinationConfigurationImpl from the
      // reply. The reply is parsed strictly in order: two ints, four shorts, four length-prefixed
      // strings, a reply destination address, a counted list of name/value property pairs, and a
      // counted forward routing path. Any change to the field order on either side shifts every
      // read after it. Only the closed flag is checked; neither lock is taken.
      IDestinationConfiguration destConfig = null;

      if(tc.EntryEnabled) Tr.Entry(tc, "GetDestinationConfiguration()");

      try 
      {
        CheckAlreadyClosed();
        ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;

        IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
        IByteBuffer sendBuffer = GetByteBuffer(2 + destinationAddressAsBytes.NumberRemaining);

        sendBuffer.WriteShort((short)ConnectionObjectId);
        sendBuffer.Write(destinationAddressAsBytes);
        sendBuffer.Flip();

        ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.GetDestinationConfig, MessagePriority.Medium, true);
        try
        {
          CheckCommandCompletionStatus(rd, JFAPSegmentType.GetDestinationConfigReply);

          IByteBuffer returnedData = rd.data;

          int defPriority = returnedData.ReadInt();
          int maxFailedDeliveries = returnedData.ReadInt();
          // Reliability values travel as shorts. The cast through Byte keeps the low eight bits,
          // so a short of 3 becomes the Reliability member whose value is 3.
          Reliability defReliability = (Reliability)(Byte)returnedData.ReadShort();
          Reliability maxReliability = (Reliability)(Byte)returnedData.ReadShort();
          CoreDestinationType destType = (CoreDestinationType)returnedData.ReadShort();
          short destFlags = returnedData.ReadShort();

          if (tc.DebugEnabled) Tr.Debug(tc, "Default Priority     :", new object[] { defPriority.ToString() });
          if (tc.DebugEnabled) Tr.Debug(tc, "Max failed deliveries:", new object[] { maxFailedDeliveries.ToString() });
          if (tc.DebugEnabled) Tr.Debug(tc, "Default Reliability  :", new object[] { defReliability.ToString() });
          if (tc.DebugEnabled) Tr.Debug(tc, "Max Reliability      :", new object[] { maxReliability.ToString() });
          if (tc.DebugEnabled) Tr.Debug(tc, "Destination Type     :", new object[] { destType.ToString() });
          if (tc.DebugEnabled) Tr.Debug(tc, "Destination Flags    :", new object[] { destFlags.ToString() });

          // destFlags is a bit set: 1 for isamqTopic, 2 for queue sender, 4 for queue server, 8
          // for queue browser. A value of 5, for example, sets isamqTopic and isQueueServer and
          // clears the other two.
          bool isamqTopic = ((destFlags & 1) != 0);
          bool isQueueSender = ((destFlags & 2) != 0);
          bool isQueueServer = ((destFlags & 4) != 0);
          bool isQueueBrowser = ((destFlags & 8) != 0);


          /* Get UUID */
          CommsString commsString = clientConversationState.GetCommsString();
          String uuid = null;
          // A negative count read from the reply would make this array allocation throw
          // OverflowException before any bytes are read.
          byte[] bytes = new byte[returnedData.ReadShort()];
          returnedData.Read(bytes);
          commsString.SetBytes(bytes);
          uuid = commsString.String;
          clientConversationState.ReleaseCommsString(commsString);

          if (tc.DebugEnabled) Tr.Debug(tc, "UUID:", new object[] { uuid });

          commsString = clientConversationState.GetCommsString();
          String description = null;
          bytes = new byte[returnedData.ReadShort()];
          returnedData.Read(bytes);
          commsString.SetBytes(bytes);
          description = commsString.String;
          clientConversationState.ReleaseCommsString(commsString);

          if (tc.DebugEnabled) Tr.Debug(tc, "Description:", new object[] { description });

          commsString = clientConversationState.GetCommsString();
          String exceptionDestination = null;
          bytes = new byte[returnedData.ReadShort()];
          returnedData.Read(bytes);
          commsString.SetBytes(bytes);
          exceptionDestination = commsString.String;
          clientConversationState.ReleaseCommsString(commsString);

          if (tc.DebugEnabled) Tr.Debug(tc, "ExceptionDestination name:", new object[] { exceptionDestination });

          commsString = clientConversationState.GetCommsString();
          String name = null;
          bytes = new byte[returnedData.ReadShort()];
          returnedData.Read(bytes);
          commsString.SetBytes(bytes);
          name = commsString.String;
          clientConversationState.ReleaseCommsString(commsString);

          if (tc.DebugEnabled) Tr.Debug(tc, "Name:", new object[] { name });

          // CommsUtils decodes the reply destination from the same buffer and consumes its bytes,
          // so the property count read next lines up.
          ISIDestinationAddress replyDestinationName = CommsUtils.GetSIDestinationAddress(returnedData);

          /* Construct a Hashtable of properties */
          Hashtable props = new Hashtable();
          // The property count comes first. With a count of 0 the loop is skipped and an empty
          // Hashtable is passed on. A repeated property name keeps the last value, because the
          // indexer overwrites.
          short size = returnedData.ReadShort();
          if (tc.DebugEnabled) Tr.Debug(tc, "Number of name value pairs: ", new object[] { size.ToString() });

          /* Fill the hashtable */
          for (int index = 0; index < size; ++index)
          {
            commsString = clientConversationState.GetCommsString();
            String propname = null;
            bytes = new byte[returnedData.ReadShort()];
            returnedData.Read(bytes);
            commsString.SetBytes(bytes);
            propname = commsString.String;
            clientConversationState.ReleaseCommsString(commsString);

            if (tc.DebugEnabled) Tr.Debug(tc, "Name:", new object[] { propname });

            commsString = clientConversationState.GetCommsString();
            String propvalue = null;
            bytes = new byte[returnedData.ReadShort()];
            returnedData.Read(bytes);
            commsString.SetBytes(bytes);
            propvalue = commsString.String;
            clientConversationState.ReleaseCommsString(commsString);

            if (tc.DebugEnabled) Tr.Debug(tc, "Value:", new object[] { propvalue });

            props[propname] = propvalue;
          }

          ISIDestinationAddress[] forwardRoutingPath = null;
          // A length of zero leaves forwardRoutingPath null rather than an empty array. A length
          // of 2 reads two addresses back to back with CommsUtils.
          short forwardRoutingPathLen = returnedData.ReadShort();
          if (forwardRoutingPathLen != 0)
          {
            forwardRoutingPath = new ISIDestinationAddress[forwardRoutingPathLen];
            for (int index = 0; index < forwardRoutingPathLen; ++index)
            {
              forwardRoutingPath[index] = CommsUtils.GetSIDestinationAddress(returnedData);
            }
          }

          try 
          {
            // Any exception while building the configuration object is rethrown as
            // SIConnectionLostException with the original exception as an insert.
            destConfig = new DestinationConfigurationImpl(forwardRoutingPath,
                                      defPriority,
                                      defReliability,
                                      description,
                                      props,
                                      destType,
                                      exceptionDestination,
                                      maxFailedDeliveries,
                                      maxReliability,
                                      name,
                                      uuid,
                                      replyDestinationName,
                                      isamqTopic,
                                      isQueueSender,
                                      isQueueServer,
                                      isQueueBrowser);
          }
          catch (Exception e)
          {
            throw new SIConnectionLostException(nls_.FormatResString("UNABLE_TO_CREATE_DESTINATION_DEF_SICO1004", e));
          }
        }
        finally
        {
          rd.data.Release();
        }
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "GetDestinationConfiguration()");
      }

      return destConfig;
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="distribution"></param>
    /// <param name="destinationPrefix"></param>
    /// <returns></returns>
    /// <exception cref="SIException"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIResourceException"></exception>
    public ISIDestinationAddress CreateTemporaryDestination(Distribution distribution, string destinationPrefix)
    {
      // Asks the engine to create a temporary destination from destinationPrefix and the given
      // distribution. It then rebuilds the address from the reply: an optional location uuid, the
      // generated destination name and the bus name. Only the closed flag is checked; neither lock
      // is taken.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateTemporaryDestination() ");

      if (tc.DebugEnabled) Tr.Debug(tc, "CreateTemporaryDestination() : Params: distribution = " + distribution.ToString() 
                                                                        + ", destinationPrefix = " + destinationPrefix);

      try 
      {
        CheckAlreadyClosed();
        ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;

        CommsString destinationPrefixCS = clientConversationState.GetCommsString();
        destinationPrefixCS.String = destinationPrefix;

        // 2 bytes for the connection id, 2 for the distribution, then the prefix in CommsString
        // encoding.
        IByteBuffer sendBuffer = GetByteBuffer(2 + 2 + destinationPrefixCS.EncodingLength);
        sendBuffer.WriteShort((short)ConnectionObjectId);
        sendBuffer.WriteShort((short)distribution);
        destinationPrefixCS.Encode(sendBuffer);
        sendBuffer.Flip();

        ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateTempDestination, MessagePriority.Medium, true);
        IJsDestinationAddress temporaryAddress = null;
        try
        {
          CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateTempDestinationResponse);

          IByteBuffer receivedBuffer = rd.data;

          /* Temporary location */
          int tempLocationLen = receivedBuffer.ReadShort();
          SIBUuid8 tempLocation = null;
          // A zero length means the reply carries no location, and tempLocation stays null.
          // Otherwise that many bytes become a SIBUuid8.
          if (tempLocationLen != 0)
          {
            byte[] tempLocationBytes = new byte[tempLocationLen];
            receivedBuffer.Read(tempLocationBytes);
            tempLocation = new SIBUuid8(tempLocationBytes);
          }

          byte[] temporaryDestinationNameBytes = new byte[receivedBuffer.ReadShort()];
          receivedBuffer.Read(temporaryDestinationNameBytes);
          // The prefix CommsString is reused to hold the returned name. destinationPrefixCS.String
          // below therefore yields the name the engine sent back, not the prefix that was sent.
          // That string goes back to the pool in the finally.
          destinationPrefixCS.Bytes = temporaryDestinationNameBytes;
          CommsString busNameCS = clientConversationState.GetCommsString();
          byte[] busNameBytes = new byte[receivedBuffer.ReadShort()];
          receivedBuffer.Read(busNameBytes);
          busNameCS.SetBytes(busNameBytes);
          String busName = busNameCS.String;
          clientConversationState.ReleaseCommsString(busNameCS);

          try
          {
            // The factory instance is cast to JsDestinationAddressFactory. An exception from the
            // cast or from the create call is wrapped in SIException with the same message.
            temporaryAddress = ((JsDestinationAddressFactory)SIDestinationAddressFactory.Instance).CreateJsDestinationAddress(
              destinationPrefixCS.String, false, tempLocation, busName);
          }
          catch (Exception e1)
          {
            if (tc.DebugEnabled) Tr.Debug(tc, "CreateTemporaryDestination(): Can't get JsDestinationFactory: " + e1);
            throw new SIException(e1.Message, e1);
          }
        }
        finally
        {
          rd.data.Release();
          clientConversationState.ReleaseCommsString(destinationPrefixCS);
        }
        if (tc.DebugEnabled) Tr.Debug(tc, "CreateTemporaryDestination() : rc = " + temporaryAddress);
        return temporaryAddress;
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "CreateTemporaryDestination() ");
      }
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="subscriptionName"></param>
    /// <param name="durableSubscriptionHome"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="criteria"></param>
    /// <param name="supportsMultipleConsumers"></param>
    /// <param name="nolocal"></param>
    /// <param name="alternateUser"></param>
    /// <exception cref="DestinationNotFoundException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SISessionDroppedException"></exception>
    public void CreateDurableSubscription(String subscriptionName,
                                          String durableSubscriptionHome,
                                          ISIDestinationAddress destinationAddress,
                                          ISelectionCriteria criteria,
                                          bool supportsMultipleConsumers,
                                          bool nolocal,
                                          String alternateUser)
    {
      // Creates a durable subscription on the engine without returning a consumer. The request is:
      // connection id, consumer flags, encoded destination address, subscription name,
      // subscription home, encoded selection criteria and alternate user. Success is known only
      // from the reply status.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateDurableSubscription()");

      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): subscriptionName = " + subscriptionName);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): durableSubscriptionHome = " + durableSubscriptionHome);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): destinationAddress = " + destinationAddress);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): criteria = " + criteria);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): supportsMultipleConsumers = " + supportsMultipleConsumers);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscriber(): nolocal = " + nolocal);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscriber(): alternateUser = " + alternateUser);

      try 
      {
        
        lock (methodLock_)
        {
          try 
          {
            closeLock_.AcquireReaderLock(Timeout.Infinite);
            try 
            {
              CheckAlreadyClosed();

              ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment; 

              CommsString cSubscriptionName = clientConversationState.GetCommsString();
              CommsString cDurableSubscriptionHome = clientConversationState.GetCommsString();
              cSubscriptionName.String = subscriptionName;
              cDurableSubscriptionHome.String = durableSubscriptionHome;

              IByteBuffer destinationName = GetDestinationAddressAsBytes(destinationAddress);
              IByteBuffer criteriaBytes = GetSelectionCriteriaAsBytes(criteria);
              CommsString alternateUserCS = new CommsString(alternateUser);

              // 4 bytes cover the connection id and flags shorts; the buffer and CommsString
              // lengths cover the rest.
              IByteBuffer sendBuffer = GetByteBuffer(4 + 
                                         destinationName.NumberRemaining + 
                                         cSubscriptionName.EncodingLength + 
                                         cDurableSubscriptionHome.EncodingLength + 
                                         criteriaBytes.NumberRemaining + 
                                         alternateUserCS.EncodingLength);

              sendBuffer.WriteShort((short)ConnectionObjectId);

              /// Multiple flags can be bitvise-ors'ed together.
              ConsumerFlags flags = ConsumerFlags.None;
              // Flags combine by OR. nolocal together with supportsMultipleConsumers gives NoLocal
              // 0x0002 | MultiConsumer 0x0004 = 0x0006; with neither set the flags are 0.
              if (nolocal)
              {
                flags |= ConsumerFlags.NoLocal;
              }

              if (supportsMultipleConsumers)
              {
                flags |= ConsumerFlags.MultiConsumer;
              }

              sendBuffer.WriteShort((short)flags);

              sendBuffer.Write(destinationName);
              destinationName.Release();

              cSubscriptionName.Encode(sendBuffer);
              cDurableSubscriptionHome.Encode(sendBuffer);

              sendBuffer.Write(criteriaBytes);
              criteriaBytes.Release();

              alternateUserCS.Encode(sendBuffer);

              sendBuffer.Flip();

              ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateDurableSub, MessagePriority.Medium, true);
              try
              {
                CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateDurableSubResponse);
              }
              finally
              {
                // The pooled name and home strings go back once the reply has been checked,
                // whether the check passed or threw.
                rd.data.Release();
                clientConversationState.ReleaseCommsString(cSubscriptionName);
                clientConversationState.ReleaseCommsString(cDurableSubscriptionHome);
              }
            }
            finally
            {
              closeLock_.ReleaseReaderLock();
            }
          }
          catch (ThreadInterruptedException e)
          {
            if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): Caught thread interrupted exception!");
          }
        }
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "CreateDurableSubscription()");
      }
    }

    /// <summary>
    /// This is the old method signature, kept for call compatibility
    /// </summary>
    /// <param name="subscriptionName">Subscription name</param>
    /// <param name="durableSubscriptionHome">Home ME for durable subscription</param>
    /// <param name="destinationAddress">target destination for subscription</param>
    /// <param name="criteria">criteria for subscription</param>
    /// <param name="supportsMultipleConsumers">takes multiple consumers?</param>
    /// <param name="nolocal">nolocal</param>
    /// <param name="reliability">reliability for consumption</param>
    /// <param name="enableReadAhead">whether read ahead is enabled for the session</param>
    /// <param name="unrecoverableReliability">unrecoverable reliability for session</param>
    /// <param name="bifurcatable">whether the session is bifurcatable</param>
    /// <param name="alternateUser">alternate username</param>
    public IConsumerSession CreateConsumerSessionForDurableSubscription(String subscriptionName,
                                                                        String durableSubscriptionHome,
                                                                        ISIDestinationAddress destinationAddress,
                                                                        ISelectionCriteria criteria,
                                                                        bool supportsMultipleConsumers,
                                                                        bool nolocal,
                                                                        Reliability reliability,
                                                                        bool enableReadAhead,
                                                                        Reliability unrecoverableReliability,
                                                                        bool bifurcatable,
                                                                        string alternateUser)
    {
      // Opens a consumer on an existing durable subscription. While read-ahead stays on, a
      // read-ahead proxy queue is created first so its id can go into the request. The queue is
      // buried again if the engine rejects the request. On success the queue and the new
      // ConsumerSessionProxy are linked both ways.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateConsumerSessionForDurableSubscription()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): subscriptionName = " + subscriptionName);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): durableSubscriptionHome = " + durableSubscriptionHome);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): destinationAddress = " + destinationAddress);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): criteria = " + criteria);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): reliability = " + reliability);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): enableReadAhead = " + enableReadAhead);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): supportsMultipleConsumers = " + supportsMultipleConsumers);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): nolocal = " + nolocal);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): bifurcatable = " + bifurcatable);
        Tr.Debug(tc, "CreateConsumerSessionForDurableSubscription(): alternateUser = " + alternateUser);
      }
    
      ConsumerSessionProxy consumerSessionProxy = null;

      // Ifan it's ReadAhead or ReadForward and it's bifrucatable, don't allow 
      // ReadAhead at all, saving a flow to turn it off later.
      if (bifurcatable)
      {
        // Bifurcatable sessions never use read-ahead here. With bifurcatable true, no proxy queue
        // is created and the ReadAhead flag is not sent, whatever the caller passed.
        enableReadAhead = false;
      }

      try 
      {
        
        lock (methodLock_)
        {
          try 
          {
            closeLock_.AcquireReaderLock(Timeout.Infinite);
            try 
            {
              CheckAlreadyClosed();

              ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;
              IAsynchConsumerProxyQueue proxyQueue = null;

              if (enableReadAhead)
              {
                // The proxy-queue group is created lazily on the conversation state and then
                // shared by later consumers and browsers on this conversation.
                IProxyQueueConversationGroup pqCG = clientConversationState.ProxyQueueConversationGroup;
                if (pqCG == null)
                {
                  pqCG = ProxyQueueConversationGroupFactory.Instance.Create(Conversation);
                  clientConversationState.ProxyQueueConversationGroup = pqCG;
                }
                proxyQueue = pqCG.CreateReadAheadProxyQueue(unrecoverableReliability);
              }

              CommsString subNameCS = clientConversationState.GetCommsString();
              CommsString subHomeCS = clientConversationState.GetCommsString();
              subNameCS.String = subscriptionName;
              subHomeCS.String = durableSubscriptionHome;

              IByteBuffer destinationAddressCommsBuffer = GetDestinationAddressAsBytes(destinationAddress);
              IByteBuffer criteriaByteBuffer = GetSelectionCriteriaAsBytes(criteria);
              CommsString alternateUserCS = new CommsString(alternateUser);

              // 14 bytes: connection id, proxy queue id, flags and reliability as shorts (8
              // bytes), HIGH_QUEUE_BYTES as an int (4 bytes), and unrecoverable reliability as a
              // short (2 bytes).
              IByteBuffer sendBuffer = GetByteBuffer(14 + 
                                         destinationAddressCommsBuffer.NumberRemaining +
                                         subNameCS.EncodingLength + 
                                         subHomeCS.EncodingLength + 
                                         criteriaByteBuffer.NumberRemaining + 
                                         alternateUserCS.EncodingLength);

              sendBuffer.WriteShort((short)ConnectionObjectId);

              if (proxyQueue != null)
              {
                sendBuffer.WriteShort(proxyQueue.Id);
              }
              else
              {
                // 0 is written in the queue id slot when read-ahead is off and no proxy queue
                // exists.
                sendBuffer.WriteShort((short)0);
              }

              /// Multiple flags can be bitvise-ors'ed together.
              ConsumerFlags flags = ConsumerFlags.None;

              // Because bifurcatable clears read-ahead above, ReadAhead and Bifurcatable are never
              // both sent. Read-ahead with nolocal gives 0x0003; bifurcatable with multiple
              // consumers gives 0x0044.
              if (enableReadAhead)
              {
                flags |= ConsumerFlags.ReadAhead;
              }

              if (nolocal)
              {
                flags |= ConsumerFlags.NoLocal;
              }

              if (supportsMultipleConsumers)
              {
                flags |= ConsumerFlags.MultiConsumer;
              }

              if (bifurcatable)
              {
                flags |= ConsumerFlags.Bifurcatable;
              }

              sendBuffer.WriteShort((short)flags);
              sendBuffer.WriteShort((short)((Byte)reliability));
              sendBuffer.WriteInt(HIGH_QUEUE_BYTES);
              // Written as a short, although only the low byte of the enum value is kept.
              sendBuffer.WriteShort((Byte)unrecoverableReliability);

              sendBuffer.Write(destinationAddressCommsBuffer);
              destinationAddressCommsBuffer.Release();

              subNameCS.Encode(sendBuffer);
              subHomeCS.Encode(sendBuffer);

              sendBuffer.Write(criteriaByteBuffer);
              criteriaByteBuffer.Release();

              alternateUserCS.Encode(sendBuffer);

              sendBuffer.Flip();

              ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateConsumerForDurableSub, MessagePriority.Medium, true);
              try
              {
                try 
                {
                  CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateConsumerForDurableSubReply);
                }
                catch (SIException e) 
                {
                  // On a failed status the proxy queue is buried in the group before the exception
                  // is rethrown, so the group does not keep a queue that has no session.
                  if (proxyQueue != null)
                  {
                    clientConversationState.ProxyQueueConversationGroup.Bury(proxyQueue);
                  }
                  throw e;
                }

                // The reply starts with a long message processor id, which is passed to the
                // session proxy along with the rest of the reply buffer. The two false values sit
                // where CreateConsumerSession passes its multicast results, and the final argument
                // is true here but false there.
                long messageProcessorId = rd.data.ReadLong();
                if (tc.DebugEnabled) Tr.Debug(tc, "Message processor Id:", new object[] { messageProcessorId.ToString() });
                consumerSessionProxy = new ConsumerSessionProxy(Conversation, this, rd.data, proxyQueue, unrecoverableReliability, false, false, destinationAddress, messageProcessorId, true);
                if (proxyQueue != null)
                {
                  // The queue is linked back to its session only after the session object has been
                  // constructed.
                  proxyQueue.ConsumerSession = consumerSessionProxy;
                }
              }
              finally
              {
                rd.data.Release();
                clientConversationState.ReleaseCommsString(subNameCS);
                clientConversationState.ReleaseCommsString(subHomeCS);
              }
            }
            finally
            {
              closeLock_.ReleaseReaderLock();
            }
          }
          catch (ThreadInterruptedException e)
          {
            if(tc.DebugEnabled) Tr.Debug(tc, "CreateDurableSubscription(): Caught thread interrupted exception!");
          }
        }
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "CreateDurableSubscription()");
      }

      return consumerSessionProxy;
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="orderContext"></param>
    /// <param name="alternateUser"></param>
    /// <exception cref="SIException"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="SIResourceException"></exception>
    /// <exception cref="SISessionUnavailableException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    public void Send(ISIBusMessage msg, ISITransaction transaction, ISIDestinationAddress destinationAddress, CoreDestinationType destinationType, IOrderingContext orderContext, string alternateUser)
    {
      // Sends a message straight to a destination without a producer session. The ordering context
      // use count is raised before sending and lowered in the finally, so it is balanced on every
      // path. A supplied transaction is locked and checked for validity before SendInternal runs.
      // An interrupt while waiting for the reader lock becomes SIResourceException, whereas most
      // methods here only trace it.
      if(tc.EntryEnabled) Tr.Entry(tc, "Send()");

      if (tc.DebugEnabled) Tr.Debug(tc, "Send() : Params: message = " + msg 
                                                          + "transaction = " + transaction
                                                          + "destinationAddres = " + destinationAddress
                                                          + "destinationType = " + destinationType.ToString()
                                                          + "orderContext = " + orderContext
                                                          + "alternateUser = " + alternateUser);
      lock (methodLock_)
      {
        try 
        {
          closeLock_.AcquireReaderLock(Timeout.Infinite);

          try 
          {
            CheckAlreadyClosed();

            if (orderContext != null)
              ((OrderingContextProxy)orderContext).IncrementUseCount();


            /* Do the send */
            if (transaction != null)
            {
              // Synchronized on the Xaresource
              lock (transaction)
              { 
                LocalTransactionProxy localTransactionProxy = transaction as LocalTransactionProxy;
                if (localTransactionProxy != null && !localTransactionProxy.IsValid)
                {
                  throw new SINotPossibleInCurrentStateException(nls_.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
                }
                // The transaction stays locked for the whole encode and send, so sends and
                // receives under one transaction cannot interleave on the wire.
                SendInternal(msg, transaction, destinationAddress, destinationType, orderContext, alternateUser);
              }
            }
            else
            {
              SendInternal(msg, null, destinationAddress, destinationType, orderContext, alternateUser);
            }
          }
          finally 
          {
            closeLock_.ReleaseReaderLock();
            // The decrement runs after the reader lock is released but still inside methodLock_,
            // matching the increment made under the same monitor.
            if (orderContext != null)
              ((OrderingContextProxy)orderContext).DecrementUseCount();
          }
        }
        catch (ThreadInterruptedException e)
        {
          throw new SIResourceException(e);
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Send()");
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="transaction"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="orderContext"></param>
    /// <param name="alternateUser"></param>
    /// <exception cref="SIException"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="SIResourceException"></exception>
    /// <exception cref="SISessionUnavailableException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    void SendInternal(ISIBusMessage msg, ISITransaction transaction, ISIDestinationAddress destinationAddress,
                  CoreDestinationType destinationType, IOrderingContext orderContext, String alternateUser)
    {
      // Encodes the message into one or more byte arrays, puts a command header in front of them,
      // and sends all the buffers as one segment. Depending on the transaction and the message
      // reliability, the segment either goes one-way as Message or goes as SendConnMessage and the
      // method waits for its response. Send holds methodLock_ and the reader lock and has already
      // validated any transaction before calling this.
      if(tc.EntryEnabled) Tr.Entry(tc, "SendInternal()");

      ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;
      IList messageCommsBuffer;
      try
      {
        /* Encode the message */
        messageCommsBuffer = ((IJsMessage)msg).Encode(clientConversationState.CommsConnection);
      }
      catch(MessageEncodeFailedException e)
      {
          // Encoding failures are reported to FFDC with the message as data, and surface as
          // SIResourceException.
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ConnectionProxy.SendInternal",
                                      "XMS_SIBCOMMS_10",
                                      this,
                                      new Object[] { msg });

          throw new SIResourceException(e);
      }
      
      // The capacity is one more than the part count, leaving room for the header buffer that is
      // inserted at index 0 later.
      ArrayList byteBuffers = new ArrayList(messageCommsBuffer.Count + 1);
      int messageSize = 0;

      /* First wrap the encoded message in an IByteBuffer */
      for (int index = 0; index < messageCommsBuffer.Count; ++index)
      {
        IByteBuffer messageWrappedCommsBuffer = WrapInByteBuffer((byte[])messageCommsBuffer[index]);
        // messageSize sums the Limit of every wrapped part. Parts of 100 and 40 bytes, for
        // example, give 140, which goes into the header as a long after the destination address.
        messageSize += messageWrappedCommsBuffer.Limit;
        byteBuffers.Add(messageWrappedCommsBuffer);
      }

      IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
      CommsString alternateUserCS = new CommsString(alternateUser);
      // 10 bytes cover connection id, ordering id and destination type as shorts plus the
      // transaction id int. The extra 8 hold the long message size.
      IByteBuffer sendBuffer = GetByteBuffer(10 + destinationAddressAsBytes.NumberRemaining + 8 + //8 for length.
                                                 alternateUserCS.EncodingLength);

      sendBuffer.WriteShort((short)ConnectionObjectId);
      if (orderContext != null)
      {
        sendBuffer.WriteShort(((OrderingContextProxy)orderContext).Id);
      }
      else 
      {
        sendBuffer.WriteShort((short)0);
      }

      if (transaction != null)
      {
        // Any non-null transaction must be a LocalTransactionProxy; another ISITransaction type
        // fails this cast.
        sendBuffer.WriteInt(((LocalTransactionProxy)transaction).TransactionId);
      }
      else
      {
        sendBuffer.WriteInt(CommsConstants.NO_TRANSACTION);
      }
      
      sendBuffer.WriteShort((short)destinationType);

      // The field order differs from the producer request: the alternate user comes before the
      // destination address, followed by the message length.
      alternateUserCS.Encode(sendBuffer);
      sendBuffer.Write(destinationAddressAsBytes);
      destinationAddressAsBytes.Release();

      sendBuffer.WriteLong(messageSize);

      sendBuffer.Flip();

      /* Add the command data buffer at the start of the list of message data */
      byteBuffers.Insert(0, sendBuffer);

      /* Get the JFAP Priority from the app level priority. */
      MessagePriority jfapPriority = JFAPCommunicator.MapSIBusMsgPriorityToJFapMessagePriority(msg.Priority);

      if (tc.DebugEnabled) Tr.Debug(tc, "Sending with JFAP priority of " + jfapPriority + "= " + ((int)jfapPriority).ToString("d"));

      // The header is now first in the array, followed by the message parts in encoding order.
      IByteBuffer[] byteBuffersAsArray = (IByteBuffer[])byteBuffers.ToArray(typeof(IByteBuffer));

      /* In WAS provider we bravely assume that all transactional sends and all non-persistent express 
       * sends need to do an exchange for some - largely uknown reason. In CAT we're more pessimistic
       * and send all these messages asynchronously
       */
      if ((transaction != null && !exchangeTransactedSends)
        || ((msg.Reliability == Reliability.BestEffortNonPersistent || msg.Reliability == Reliability.ExpressNonPersistent) 
        && !exchangeExpressSends))
      {
        // One-way path. It is taken when the send is transacted and exchangeTransactedSends is
        // false, or when the message is BestEffortNonPersistent or ExpressNonPersistent and
        // exchangeExpressSends is false. With both switches false, a persistent send without a
        // transaction goes to the exchange branch, while a transacted or non-persistent one is
        // sent without waiting.
        Send(byteBuffersAsArray, JFAPSegmentType.Message, jfapPriority, false);

        // A one-way transacted send records its JFAP priority on the transaction proxy through
        // UpdateLowestMessagePriority.
        if (transaction != null) {
          ((LocalTransactionProxy)transaction).UpdateLowestMessagePriority(jfapPriority);
        }
      }
      else
      {
        // The exchange path sends the same buffers under the SendConnMessage segment type, at the
        // message's mapped priority, and checks for SendConnMessageResponse.
        ReplyData rd = RequestReplyExchange(byteBuffersAsArray, JFAPSegmentType.SendConnMessage, jfapPriority, false);
        try
        {
          CheckCommandCompletionStatus(rd, JFAPSegmentType.SendConnMessageResponse);
        }
        finally
        {
          rd.data.Release();
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "SendInternal");
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details 
    /// </summary>
    /// <param name="subscriptionName"></param>
    /// <param name="durableSubscriptionHome"></param>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SISessionDroppedException"></exception>
    public void DeleteDurableSubscription(String subscriptionName, String durableSubscriptionHome)
    {
      // Deletes a durable subscription by name and home under both locks. The request is the
      // connection id followed by the two encoded strings, and success is judged from the reply
      // status.
      if(tc.EntryEnabled) Tr.Entry(tc, "DeleteDurableSubscription()");

      if (tc.DebugEnabled) Tr.Debug(tc, "DeleteDurableSubscription(): subscriptionName = " + subscriptionName);
      if (tc.DebugEnabled) Tr.Debug(tc, "DeleteDurableSubscription(): durableSubscriptionHome = " + durableSubscriptionHome);

      try 
      {
        lock (methodLock_)
        {
          try 
          {
            closeLock_.AcquireReaderLock(Timeout.Infinite);
            try 
            {
              CheckAlreadyClosed();

              ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;
              
              CommsString cSubscriptionName = clientConversationState.GetCommsString();
              cSubscriptionName.String = subscriptionName;
              CommsString cDurableSubscriptionHome = clientConversationState.GetCommsString();
              cDurableSubscriptionHome.String = durableSubscriptionHome;

              // 2 bytes for the connection id plus the two string encodings.
              IByteBuffer sendBuffer = GetByteBuffer(2 + 
                                         cSubscriptionName.EncodingLength + 
                                         cDurableSubscriptionHome.EncodingLength);

              sendBuffer.WriteShort((short)ConnectionObjectId);
              cSubscriptionName.Encode(sendBuffer);
              cDurableSubscriptionHome.Encode(sendBuffer);
              sendBuffer.Flip();

              ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.DeleteDurableSub, MessagePriority.Medium, true);
              try
              {
                CheckCommandCompletionStatus(rd, JFAPSegmentType.DeleteDurableSubResponse);
              }
              finally
              {
                clientConversationState.ReleaseCommsString(cSubscriptionName);
                clientConversationState.ReleaseCommsString(cDurableSubscriptionHome);
              }
            }
            finally
            {
              closeLock_.ReleaseReaderLock();
            }
          }
          catch (ThreadInterruptedException e)
          {
            if(tc.DebugEnabled) Tr.Debug(tc, "DeleteDurableSubscription(): Caught thread interrupted exception!");
          }
        }
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "DeleteDurableSubscription()");
      }
    }


    /// <summary>
    /// SITeamCore API method - see server side documenation for details 
    /// </summary>
    /// <exception cref="SIConnectionLostException"></exception>
    public void Close()
    {
      // Closes the connection under the writer side of closeLock_. Taking it waits for every
      // operation holding the reader side and keeps new ones out until the close is done. A second
      // Close finds IsClosed true and does nothing. Order: notify the proxy-queue group, flow
      // CloseConnection and check its reply, mark closed, drop listeners, close the conversation,
      // then close the group.
      if(tc.EntryEnabled) Tr.Entry(tc, "Close() ");

      try
      {

        closeLock_.AcquireWriterLock(Timeout.Infinite);
        try
        {
          if (!IsClosed)
          {
            // The group exists only if a read-ahead consumer or a browser was created. It gets
            // CloseNotification before the close request flows, and Close only after the
            // conversation has been closed.
            IProxyQueueConversationGroup convGrp = ((ClientConversationState)Conversation.Attachment).ProxyQueueConversationGroup;
            if (convGrp != null)
            {
              convGrp.CloseNotification();
            }

            /* Build the message to send. Need the command id */
            IByteBuffer sendBuffer = GetByteBuffer(10);
            sendBuffer.WriteShort((short)ConnectionObjectId);
            sendBuffer.Flip();

            ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CloseConnection, MessagePriority.Medium, true);
            try
            {
              CheckCommandCompletionStatus(rd, JFAPSegmentType.CloseConnectionReply);

            }
            finally
            {
              rd.data.Release();
            }
            // Closed is set only after the engine acknowledges the close. If the exchange or the
            // status check throws, the connection stays open, the finally releases the writer
            // lock, and Close can be called again.
            Closed = true;

            // One final task is to remove/detach all listeners for this connection since it is closed.
            RemoveAllConnectionListeners();

            Conversation.Close();
            if (convGrp != null)
              convGrp.Close();

          }
        }
        finally
        {
          closeLock_.ReleaseWriterLock();
        }
      }
      catch (ThreadInterruptedException e)
      {
        // An interrupt while waiting for the writer lock is traced, and Close returns without
        // closing anything.
        if(tc.DebugEnabled) Tr.Debug(tc, "Close() : Caught ThreadInterruptedException : " + e);
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Close() ");
    }

    /// <summary>
    /// SITeamCore API method 
    /// </summary>
    public ISIXAResource SIXAResource
    {
      // Every read of this property throws SIException; this connection offers no XA resource.
      get {
        throw new SIException("ISIXAResource Unusable in prototype");
      }
    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="unrecoverableReliability"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="criteria"></param>
    /// <param name="reliability"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="SIMessageNotAvailableExpection"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    public ISIBusMessage ReceiveNoWait(ISITransaction transaction,
                   Reliability unrecoverableReliability,
                   ISIDestinationAddress destinationAddress,
                   CoreDestinationType destinationType,
                   ISelectionCriteria criteria,
                   Reliability reliability,
                   String alternateUser)
    {
      // Same flow as ReceiveWithWait, but it also holds the reader side of closeLock_ and passes
      // -1 as the timeout to ReceiveInternal. An interrupt while waiting for the lock is
      // swallowed, and null is returned.
      if(tc.EntryEnabled) Tr.Entry(tc, "ReceiveNoWait");

      if (tc.DebugEnabled) 
      {  
        String params1 = String.Format("ReceiveNoWait() : Params: transaction = {0}, unrecoverableReliability = {1}, ", transaction, unrecoverableReliability);
        String params2 = String.Format("destinationAddress = {0}, destinationType = {1}, criteria = {2}, reliability = {3} alternateUser = {4}", destinationAddress, destinationType, criteria, reliability, alternateUser);
        Tr.Debug(tc, params1 + params2);
      }
    
      IJsMessage returnMessage = null;
      lock (methodLock_)
      {
        try 
        {
          closeLock_.AcquireReaderLock(Timeout.Infinite);
          try 
          {
            CheckAlreadyClosed();
            if (transaction != null)
            {
              // Synchronized on the Xaresource
              lock (transaction)
              {
                LocalTransactionProxy localTransactionProxy = transaction as LocalTransactionProxy;
                if (localTransactionProxy != null && !localTransactionProxy.IsValid)
                {
                  throw new SINotPossibleInCurrentStateException(nls_.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
                }
                returnMessage = ReceiveInternal(transaction, unrecoverableReliability, destinationAddress, destinationType, criteria, reliability, -1,  alternateUser);
              }
            }
            else
            {
              returnMessage = ReceiveInternal(null, unrecoverableReliability, destinationAddress, destinationType, criteria, reliability, -1, alternateUser);
            }
          }
          finally 
          {
            closeLock_.ReleaseReaderLock();
          }
        }
        catch (ThreadInterruptedException e)
        {
        }
      }

      if(tc.DebugEnabled) Tr.Debug(tc, "ReceiveNoWait() : Ret = " + returnMessage);
      if(tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait");
      return returnMessage;
    }

    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="unrecoverableReliability"></param>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="criteria"></param>
    /// <param name="reliability"></param>
    /// <param name="timeout"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="SIMessageNotAvailableExpection"></exception>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    private IJsMessage ReceiveInternal(ISITransaction transaction,
                                      Reliability unrecoverableReliability,
                                      ISIDestinationAddress destinationAddress,
                                      CoreDestinationType destinationType,
                                      ISelectionCriteria criteria,
                                      Reliability reliability,
                                      Int32 timeout,
                                      String alternateUser)
    {
      // Builds and exchanges one ReceiveConnMessage request and turns the reply into an
      // IJsMessage, or returns null when the reply holds no message. The request is: connection
      // id, transaction id or NO_TRANSACTION, reliability, timeout as a long, destination type,
      // unrecoverable reliability, encoded address, encoded criteria and alternate user.
      if(tc.EntryEnabled) Tr.Entry(tc, "ReceiveInternal");

      if (tc.DebugEnabled) 
      {  
        String params1 = String.Format("ReceiveInternal() : Params: transaction = {0}, unrecoverableReliability = {1}, ", transaction, unrecoverableReliability);
        String params2 = String.Format("destinationAddress = {0}, destType = {1}, criteria = {2}, ", destinationAddress, destinationType, criteria);
        String params3 = String.Format("reliability = {0}, timeOut = {1} alternateUser = {2}", reliability, timeout, alternateUser);
        Tr.Debug(tc, params1 + params2 + params3);
      }
      IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
      IByteBuffer criteriaAsBytes = GetSelectionCriteriaAsBytes(criteria);
      CommsString alternateUserCS = new CommsString(alternateUser);

      IJsMessage returnMessage = null;
      // 20 bytes: connection id (2), transaction id (4), reliability (2), timeout (8), destination
      // type (2) and unrecoverable reliability (2).
      IByteBuffer sendBuffer = GetByteBuffer(20 + destinationAddressAsBytes.NumberRemaining + 
                                                 criteriaAsBytes.NumberRemaining + 
                                                 alternateUserCS.EncodingLength);

      sendBuffer.WriteShort((short)ConnectionObjectId);
      if (transaction != null)
      {
        sendBuffer.WriteInt(((LocalTransactionProxy)transaction).TransactionId);
      }
      else
      {
        sendBuffer.WriteInt(CommsConstants.NO_TRANSACTION);
      }
      sendBuffer.WriteShort((short)((Byte)reliability));
      // The int timeout is widened to a long for the wire, so the -1 from ReceiveNoWait is sent as
      // a long -1.
      sendBuffer.WriteLong(timeout);
      sendBuffer.WriteShort((short)destinationType);
      sendBuffer.WriteShort((short)((Byte)unrecoverableReliability));
      sendBuffer.Write(destinationAddressAsBytes);
      destinationAddressAsBytes.Release();
      sendBuffer.Write(criteriaAsBytes);
      criteriaAsBytes.Release();

      alternateUserCS.Encode(sendBuffer);

      sendBuffer.Flip();

      ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.ReceiveConnMessage, MessagePriority.Medium, true);
      try
      {
        CheckCommandCompletionStatus(rd, JFAPSegmentType.ReceiveConnMessageReply);

        // sendBuffer is reused to point at the reply data. The reply is a short, then a long
        // message length, then the message bytes at the current position.
        sendBuffer = rd.data;
        short _subHandle = sendBuffer.ReadShort();
        // The long length is cast to int. A negative value leaves returnMessage null. Zero or more
        // builds a message from that many bytes of the backing array, starting at Position.
        int messageLength = (int)sendBuffer.ReadLong();

        if (messageLength >= 0)
        {

          /* If flow bought us a message, create one */
          try
          {
            returnMessage = Formats.MFP.SIB.JsMessageFactory.Instance.CreateInboundJsMessage(
                              sendBuffer.ByteArray, sendBuffer.Position, messageLength
                         );
          }
          catch (Exception e)
          {
            // Failures while decoding the message are reported to FFDC with the reply buffer and
            // rethrown as SIConnectionLostException.
            FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ConnectionProxy.ReceiveInternal",
                                        "XMS_SIBCOMMS_9",
                                        this,
                                        new Object[] { sendBuffer });

            if(tc.DebugEnabled) Tr.Debug(tc, "ReceiveInternal: Exception caught creating IJsMessage : " + e);
            throw new SIConnectionLostException(nls_.FormatResString("UNABLE_TO_CREATE_JSMESSAGE_SICO1003", e));
          }
        }

        if(tc.DebugEnabled) Tr.Debug(tc, "ReceiveInternal() : Ret = " + returnMessage);
      }
      finally
      {
        rd.data.Release();
      }
      if(tc.EntryEnabled) Tr.Exit(tc, "ReceiveInternal");
      return  returnMessage;
    }


    /// <summary>
    /// SITeamCore API method - See server side documentation for details
    /// </summary>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="criteria"></param>
    /// <param name="alternateUser"></param>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    /// <exception cref="SIDurableSubscriptionNotFoundException"></exception>
    /// <exception cref="SIResourceException"></exception>
    /// <exception cref="SISessionUnavailableException"></exception>
    public IBrowserSession CreateBrowserSession(ISIDestinationAddress destinationAddress, CoreDestinationType destinationType,
                                                ISelectionCriteria criteria, String alternateUser)
    {
      // Creates a browser session backed by a browser proxy queue. The queue comes from the group
      // that the ProxyQueueConversationGroup property creates on first use. The queue id goes into
      // the request. On a failed status the queue is buried before the exception is rethrown; on
      // success the new BrowserSessionProxy and the queue are linked.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateBrowserSession()");

      if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): destinationAddress = ", destinationAddress);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): destinationType = " + destinationType.ToString());
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): criteria = " + criteria);
      if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): alternateUser = " + alternateUser);
      
      try 
      {
        BrowserSessionProxy browserSession = null;

        lock (methodLock_)
        {
          try 
          {
            closeLock_.AcquireReaderLock(Timeout.Infinite);
            try 
            {
              CheckAlreadyClosed();

              /* Need to get a new connection to the server that we can use to browse from */
              IBrowserProxyQueue proxyQueue = ProxyQueueConversationGroup.CreateBrowserProxyQueue();

              ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;

              IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
              IByteBuffer criteriaAsBytes = GetSelectionCriteriaAsBytes(criteria);
              CommsString alternateUserCS = new CommsString(alternateUser);

              // 10 bytes: connection id and proxy queue id as shorts, HIGH_QUEUE_BYTES as an int,
              // and destination type as a short.
              int allocSize = 10 + destinationAddressAsBytes.NumberRemaining + 
                                     criteriaAsBytes.NumberRemaining + 
                                     alternateUserCS.EncodingLength; 

              IByteBuffer sendBuffer = GetByteBuffer(allocSize);

              sendBuffer.WriteShort((short)ConnectionObjectId);
              if (proxyQueue != null)
              {
                sendBuffer.WriteShort(proxyQueue.Id);
              }
              else
              {
                sendBuffer.WriteShort(0);
              }

              sendBuffer.WriteInt(HIGH_QUEUE_BYTES);
              sendBuffer.WriteShort((short)destinationType);
              sendBuffer.Write(destinationAddressAsBytes);
              destinationAddressAsBytes.Release();
              sendBuffer.Write(criteriaAsBytes);
              criteriaAsBytes.Release();

              alternateUserCS.Encode(sendBuffer);

              sendBuffer.Flip();

              ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateBrowserSession, MessagePriority.Medium, true);
              try
              {
                try 
                {
                  CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateBrowserSessionReply);
                }
                catch (SIException e) 
                {
                  clientConversationState.ProxyQueueConversationGroup.Bury(proxyQueue);
                  throw e;
                }

                browserSession = new BrowserSessionProxy(Conversation, this, rd.data, proxyQueue, destinationAddress);
                // The queue learns its session only after the BrowserSessionProxy constructor has
                // read the reply.
                proxyQueue.IBrowserSession = browserSession;
              }
              finally
              {
                rd.data.Release();
              }
            }
            finally
            {
              closeLock_.ReleaseReaderLock();
            }
          }
          catch (ThreadInterruptedException e)
          {
            if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): Caught ThreadInterruptedException.");
          }
        }

        if(tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserSession(): Returning: " + browserSession);
        return browserSession;
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "CreateBrowserSession()");
      }
    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="destinationAddress"></param>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    /// <exception cref="SIIncorrectCallException"></exception>
    /// <exception cref="SINotAuthorisedException"></exception>
    /// <exception cref="SINotPossibleInCurrentStateException"></exception>
    /// <exception cref="SIDestinationNotFoundException"></exception>
    /// <exception cref="SIResourceException"></exception>
    /// <exception cref="SISessionUnavailableException"></exception>
    public void DeleteTemporaryDestination(ISIDestinationAddress destinationAddress)
    {
      // Deletes a temporary destination by its encoded address. Only the closed flag is checked,
      // and neither lock is taken.
      if(tc.EntryEnabled) Tr.Entry(tc, "DeleteTemporaryDestination()");

      if(tc.DebugEnabled) Tr.Debug(tc, "DeleteTemporaryDestination(): Params: destinationAddress = " + destinationAddress );

      CheckAlreadyClosed();

      IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
      // 2 bytes for the connection id plus the flipped address buffer, whose NumberRemaining is
      // its encoded length.
      IByteBuffer sendBuffer = GetByteBuffer(2 + destinationAddressAsBytes.NumberRemaining);

      sendBuffer.WriteShort((short)ConnectionObjectId);
      sendBuffer.Write(destinationAddressAsBytes);
      destinationAddressAsBytes.Release();
      sendBuffer.Flip();
      ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.DeleteTempDestination, MessagePriority.Medium, true);
      try
      {
        CheckCommandCompletionStatus(rd, JFAPSegmentType.DeleteTempDestinationResponse);
      }
      finally
      {
        rd.data.Release();
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "DeleteTemporaryDestination() ");
    }

    /// <summary>
    /// SITeamCore API method
    /// 
    /// Can throw SIDestinationNotFoundException, SISessionDroppedException,SIConnectionDroppedException,
    ///           SIResourceException, SINotAuthorisedException, SIConnectionLossException, SIIncorrectCallException,
    ///           SIConnectionUnavailableException.
    /// </summary>
    /// <param name="address"></param>
    /// <param name="message"></param>
    /// <param name="reason"></param>
    /// <param name="inserts"></param>
    /// <param name="tran"></param>
    /// <param name="alternateUser"></param>
    public virtual void SendToExceptionDestination(
       ISIDestinationAddress address,
       ISIBusMessage message,
       int reason,
       String[] inserts,
       ISITransaction tran,
       String alternateUser)
    {
      // Sends a message to an exception destination with a reason code and inserts, and waits for
      // the engine's reply. The segment is a list of buffers: a header, the encoded message parts,
      // a short insert count, and one length-prefixed buffer per insert. Only the closed flag is
      // checked; neither lock is taken.
      if(tc.EntryEnabled) Tr.Entry(tc, "SendToExceptionDestination", new object[] { address, message, reason.ToString(), inserts.Length.ToString(), tran, alternateUser });

      CheckAlreadyClosed();

      ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;

      IList commsBufflist;
      try
      {
        /* Encode the message */
        commsBufflist = ((IJsMessage)message).Encode(clientConversationState.CommsConnection);
      }

      catch (MessageEncodeFailedException e)
      {
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ConnectionProxy.SendToExceptionDestination",
                                      "XMS_SIBCOMMS_11",
                                      this,
                                      new Object[] { message });

          throw new SIResourceException(e);
      }

      ArrayList byteBuffers = new ArrayList();
      int messageSize = 0;

      /* First wrap the encoded message in an IByteBuffer */
      for (int index = 0; index < commsBufflist.Count; ++index)
      {
        IByteBuffer messageWrappedCommsBuffer = WrapInByteBuffer((byte[])commsBufflist[index]);
        messageSize += messageWrappedCommsBuffer.Limit;
        byteBuffers.Add(messageWrappedCommsBuffer);
      }

      IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(address);
      CommsString alternateUserCS = new CommsString(alternateUser);
      IByteBuffer sendBuffer = GetByteBuffer(2 + destinationAddressAsBytes.NumberRemaining +
                                             4 + // transaction id
                                             4 + // reason
                                             8 + // messagesize
                                             alternateUserCS.EncodingLength);

      // The header order is fixed: connection id, transaction id, address, reason, alternate user,
      // then the message size as a long. The allocation above sums the same fields.
      sendBuffer.WriteShort((short)ConnectionObjectId);

      if (tran != null)
      {
        // Any non-null tran must be a LocalTransactionProxy, or this cast throws.
        sendBuffer.WriteInt(((LocalTransactionProxy)tran).TransactionId);
      }
      else
      {
        sendBuffer.WriteInt(CommsConstants.NO_TRANSACTION);
      }

      sendBuffer.Write(destinationAddressAsBytes);
      destinationAddressAsBytes.Release();
      sendBuffer.WriteInt(reason);
      alternateUserCS.Encode(sendBuffer);
      // messageSize is the summed Limit of the encoded message parts. The insert count and insert
      // buffers follow those parts in the segment.
      sendBuffer.WriteLong((long)messageSize);
      sendBuffer.Flip();

      ArrayList joinedList = new ArrayList();
      joinedList.Add(sendBuffer);
      joinedList.AddRange(byteBuffers);

      // A null inserts array is replaced by an empty one. The count buffer then still flows with
      // 0, and no insert buffers follow.
      if (inserts == null)
        inserts = new String[0];

      if (tc.DebugEnabled) Tr.Debug(tc, "Adding " + inserts.Length + " insert(s)");

      sendBuffer = GetByteBuffer(2);
      sendBuffer.WriteShort((short)inserts.Length);
      sendBuffer.Flip();

      joinedList.Add(sendBuffer);

      // One pooled CommsString is reused for every insert and returned once after the loop.
      // Inserts whose Length is 5 and 12, for example, give buffers of 7 and 14 bytes.
      CommsString insertCommsString = clientConversationState.GetCommsString();
      for (int index = 0; index < inserts.Length; ++index)
      {
        if(tc.DebugEnabled) Tr.Debug(tc, "Adding insert [" + index + "]: " + inserts[index]);
        insertCommsString.SetString(inserts[index]);

        sendBuffer = GetByteBuffer(2 + insertCommsString.Length);
        // Inserts are written as a short length plus raw bytes rather than with Encode.
        sendBuffer.WriteShort(insertCommsString.Length);
        sendBuffer.Write(insertCommsString.Bytes);
        sendBuffer.Flip();

        joinedList.Add(sendBuffer);
      }

      clientConversationState.ReleaseCommsString(insertCommsString);

      IByteBuffer[] byteBuffersAsArray = (IByteBuffer[])joinedList.ToArray(typeof(IByteBuffer));

      ReplyData rd = RequestReplyExchange(byteBuffersAsArray, JFAPSegmentType.SendToExceptionDestination, MessagePriority.Medium, true);
      try
      {
        CheckCommandCompletionStatus(rd, JFAPSegmentType.SendToExceptionDestinationReply);
      }
      finally
      {
        rd.data.Release();
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "SendToExceptionDestination");
    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    public ISICoreConnectionListener[] ConnectionListeners
    {
      get 
      {
        // Returns the array held by the listener group on the conversation state. There is no
        // closed check, so after Close it reflects the emptied group.
        if(tc.EntryEnabled) Tr.Entry(tc, "ConnectionListeners.get()");
        CatConnectionListenerGroup listenerGroup = ((ClientConversationState)Conversation.Attachment).CatConnectionListeners;
        if(tc.EntryEnabled) Tr.Exit(tc, "ConnectionListeners.get()");
        return listenerGroup.ConnectionListeners;
      }
    } 


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <param name="rhs"></param>
    /// <returns></returns>
    public bool IsEquivalentTo(ISICoreConnection rhs)
    {
      // Two connections are equivalent when they report the same ME name and their conversations
      // share a link. rhs must be a ConnectionProxy, or the cast throws InvalidCastException. A
      // null rhs, or an rhs whose MEName is null, throws NullReferenceException.
      if (rhs.MEName.Equals(this.MEName) && ((ConnectionProxy)rhs).Conversation.SharesSameLinkAs(Conversation))
      {
        return true;
      }
      return false;

    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    public string MEName
    {
      get 
      {
        // Read from the handshake properties in the link-level attachment, so every connection on
        // the same link reports the same name.
        ClientLinkLevelState clientLinkLevelState = (ClientLinkLevelState)Conversation.LinkLevelAttachment; 
        return clientLinkLevelState.HandshakeProperties.SourceMEName;
      }
    }


    /// <summary>
    /// SITeamCore API method
    /// </summary>
    public string MEUuid
    {
      get {
        // Null until SetMeUuid is called; CloneConnection copies this value to the clone.
        return (meUuid_);
      }
    }

    /// <summary>
    /// SITeamCore API method
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="SIConnectionUnavailableException"></exception>
    public IOrderingContext CreateOrderingContext()
    {
      // Creates an OrderingContextProxy locally; no request flows here. The closed flag is checked
      // before the locks and again under the reader lock, because a Close can finish in between.
      // ThreadInterruptedException is not caught here and reaches the caller.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateOrderingContext");

      CheckAlreadyClosed();

      OrderingContextProxy orderingContextProxy = null;

      lock (methodLock_)
      {
        closeLock_.AcquireReaderLock(Timeout.Infinite);
        try
        {
          CheckAlreadyClosed();
          orderingContextProxy = new OrderingContextProxy(Conversation, this);
        }
        finally
        {
          closeLock_.ReleaseReaderLock();
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CreateOrderingContext");
      return orderingContextProxy;
    }

    /// <summary>
    /// SITeamCore API method
    /// </summary>
    public string ResolvedUserId
    {
      get {
        return (resolvedUserId_);
      }
    }

    /// <summary>
    /// SITeamCore API method - attaches a new connection listener.
    /// Note that ISINextGenListeners are more specific ISICoreConnectionListeners.
    /// Additional methods in ISINextGenListeners give more information about the
    /// health of the connection by providing more detail on the problem reported.
    /// The common function that a listener of either type will exhibit is the
    /// capability to indicate the connection is broken.
    /// 
    /// Throws SIConnectionUnavailableException.
    /// </summary>
    /// <param name="listener"></param>
    public void AddConnectionListener(ISICoreConnectionListener listener) 
    {
      // Null is rejected with ArgumentNullException before the closed check, and a closed
      // connection throws SISessionUnavailableException. Otherwise the listener joins the group on
      // the conversation state. CloneConnection uses this path to copy listeners to the clone.
      if(tc.EntryEnabled) Tr.Entry(tc, "AddConnectionListener()");

      try 
      {
        if (listener == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "AddConnectionListener(): listener == null!");
          throw new ArgumentNullException("listener");
        }

        // Well, it isn't completely true that the client connection
        // considered null to be opened after the Connection was
        // closed.  We could infer that since to close, a connection
        // proxy was destroyed so all ops would fail with null pointer
        // (allegedly) but that doesn't work since ref to conv proxy
        // within the conn wouldn't be null filled since cl not called 
        // on conn proxy.
        // Anyway basically none of the ops do something horrid in this way.
        CheckAlreadyClosed();

        ClientConversationState cs = (ClientConversationState)Conversation.Attachment;
        cs.CatConnectionListeners.Add(listener);
      } 
      finally 
      {
        if(tc.EntryEnabled) Tr.Exit(tc, "AddConnectionListener()");
      }
    }


    /// <summary>
    /// SITeamCore API method - String to be added to RMM stream name
    /// Throws SISessionDroppedException.
    /// </summary>
    /// <param name="destinationAddress"></param>
    /// <param name="destinationType"></param>
    /// <param name="criteria"></param>
    /// <param name="reliability"></param>
    /// <param name="enableReadAhead"></param>
    /// <param name="noLocal"></param>
    /// <param name="unrecoverableReliability"></param>
    /// <param name="bifurcatable"></param>
    /// <param name="alternateUser"></param>
    public IConsumerSession CreateConsumerSession(ISIDestinationAddress destinationAddress, 
                                                  CoreDestinationType destinationType,
                                                  ISelectionCriteria criteria, 
                                                  Reliability reliability, 
                                                  bool enableReadAhead, 
                                                  bool noLocal, 
                                                  Reliability unrecoverableReliability,
                                                  bool bifurcatable,
                                                  String alternateUser)
    {
      // Creates a consumer session, possibly a multicast one. Read-ahead is turned off for
      // bifurcatable sessions and turned back on when multicast applies, because a multicast
      // session is built by converting a read-ahead proxy queue. The consumer flags in the reply
      // decide whether the session really is multicast. If they disagree with the request, the
      // method throws; when the engine declines multicast, it buries the queue first.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateConsumerSession()");

      if (tc.DebugEnabled) 
      {
        Tr.Debug(tc, "CreateConsumerSession() : Params: destinationAddress = " + destinationAddress);
        Tr.Debug(tc, " destType = " + destinationType.ToString());
        Tr.Debug(tc, ", criteria = " + criteria);
        Tr.Debug(tc, ", reliability = " + reliability.ToString());
        Tr.Debug(tc, ", enableReadAhead = " + enableReadAhead.ToString());
        Tr.Debug(tc, ", noLocal =  " + noLocal.ToString());
        Tr.Debug(tc, ", unrecoverableReliability = " + unrecoverableReliability.ToString());
        Tr.Debug(tc, ", bifurcatable = " + bifurcatable.ToString());
        Tr.Debug(tc, ", alternateUser = " + alternateUser);
      }
    
      ConsumerSessionProxy consumerSessionProxy = null;

      // Ifan it's ReadAhead or ReadForward and it's bifrucatable, don't allow 
      // ReadAhead at all, saving a flow to turn it off later.
      if (bifurcatable)
      {
        enableReadAhead = false;
      }

      ClientConversationState clientConversationState = (ClientConversationState)Conversation.Attachment;
      bool multicastSupported = clientConversationState.MulticastEnabled;
      // Multicast applies only to TopicSpace destinations. pureMulticast means the conversation
      // state allows multicast but not unicast, and it is computed before the topic check, so the
      // check below does not clear it.
      bool pureMulticast = clientConversationState.MulticastEnabled && !clientConversationState.UnicastEnabled;

      if (destinationType != CoreDestinationType.TopicSpace)
      {
        if(tc.DebugEnabled) Tr.Debug(tc, "Disabling multicast for this destination type: " + destinationType.ToString());
        multicastSupported = false;
      }

      // A multicast session converts its read-ahead proxy queue
      if (multicastSupported)
      {
        // This runs after the bifurcatable override. A bifurcatable topic consumer with multicast
        // on therefore gets read-ahead back, and the request can carry both ReadAhead and
        // Bifurcatable.
        enableReadAhead = true;
      }

      // All wire traffic runs under methodLock_ and the reader lock; the multicast decisions above
      // only read conversation state.
      lock (methodLock_)
      {
        try 
        {
          closeLock_.AcquireReaderLock(Timeout.Infinite);
          try 
          {
            CheckAlreadyClosed();

            IAsynchConsumerProxyQueue proxyQueue = null;
            IProxyQueueConversationGroup proxyQueueConversationGroup = null;

            if (enableReadAhead)
            {
              proxyQueueConversationGroup = clientConversationState.ProxyQueueConversationGroup;
              if (proxyQueueConversationGroup == null)
              {
                proxyQueueConversationGroup = ProxyQueueConversationGroupFactory.Instance.Create(Conversation);
                clientConversationState.ProxyQueueConversationGroup = proxyQueueConversationGroup;
              }
              proxyQueue = proxyQueueConversationGroup.CreateReadAheadProxyQueue(unrecoverableReliability);
            }

            IByteBuffer destinationAddressAsBytes = GetDestinationAddressAsBytes(destinationAddress);
            IByteBuffer criteriaAsBytes = GetSelectionCriteriaAsBytes(criteria);
            CommsString alternateUserCS = new CommsString(alternateUser);

            // 16 bytes: connection id, proxy queue id, flags and reliability as shorts,
            // HIGH_QUEUE_BYTES as an int, then destination type and unrecoverable reliability as
            // shorts.
            IByteBuffer sendBuffer = GetByteBuffer(16 + destinationAddressAsBytes.NumberRemaining + 
                                         criteriaAsBytes.NumberRemaining +
                                         alternateUserCS.EncodingLength);

            sendBuffer.WriteShort((short)ConnectionObjectId);

            if (proxyQueue != null)
            {
              sendBuffer.WriteShort(proxyQueue.Id);
            }
            else
            {
              sendBuffer.WriteShort((short)0);
            }

            /// Multiple flags can be bitvise-ors'ed together.
            ConsumerFlags flags = ConsumerFlags.None;

            if (enableReadAhead)
            {
              flags |= ConsumerFlags.ReadAhead;
            }

            if (noLocal)
            {
              flags |= ConsumerFlags.NoLocal;
            }

            // A topic with multicast and unicast both allowed gives ReadAhead 0x01 | Unicast 0x08
            // | Multicast 0x10 = 0x19. Multicast only gives 0x11. Multicast off gives Unicast 0x08
            // plus any read-ahead, no-local or bifurcatable bits. A multicast-only conversation
            // still sends Multicast without Unicast for a queue destination.
            if (multicastSupported || pureMulticast)
            {
              flags |= ConsumerFlags.Multicast;
            }

            if (!pureMulticast)
            {
              flags |= ConsumerFlags.Unicast;
            }

            if (bifurcatable)
            {
              flags |= ConsumerFlags.Bifurcatable;
            }

            sendBuffer.WriteShort((short)flags);
            sendBuffer.WriteShort((short)((Byte)reliability));
            sendBuffer.WriteInt(HIGH_QUEUE_BYTES);
            sendBuffer.WriteShort((short)destinationType);

            // NotSpecified is replaced by None before it is written, and the replaced value is
            // also what the ConsumerSessionProxy receives.
            if (unrecoverableReliability == Core.Reliability.NotSpecified)
              unrecoverableReliability = Reliability.None;

            sendBuffer.WriteShort((Byte)unrecoverableReliability);
            sendBuffer.Write(destinationAddressAsBytes);
            destinationAddressAsBytes.Release();
            sendBuffer.Write(criteriaAsBytes);
            criteriaAsBytes.Release();
            alternateUserCS.Encode(sendBuffer);
            sendBuffer.Flip();

            ReplyData rd = RequestReplyExchange(sendBuffer, JFAPSegmentType.CreateConsumerSess, MessagePriority.Medium, true);
            try
            {
              try
              {
                CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateConsumerSessReply);
              }
              catch (Exception e)
              {
                // Any exception from the status check buries the proxy queue before being
                // rethrown; the durable variant catches only SIException.
                if (proxyQueue != null)
                {
                  clientConversationState.ProxyQueueConversationGroup.Bury(proxyQueue);
                }
                throw e;
              }

              IByteBuffer receiveBuffer = rd.data;

              // The reply starts with the long message processor id and a short of consumer flags
              // set by the engine. These are tested against the same ConsumerFlags bits that were
              // sent.
              long msPId = receiveBuffer.ReadLong();
              short consumerFlags = receiveBuffer.ReadShort();
              
              if(tc.DebugEnabled) Tr.Debug(tc, "Message Processor Id", new object[] { msPId.ToString() });
              if(tc.DebugEnabled) Tr.Debug(tc, "Consumer flags", new object[] { consumerFlags.ToString() });

              bool isMulticast = false;
              bool isReliableMulticast = false;
              // When both sides agree on multicast, the reply also carries the multicast IP
              // address, the data port and the RMM stream name, read in that order through one
              // pooled CommsString.
              if(multicastSupported && (consumerFlags & (short)ConsumerFlags.Multicast) != 0)
              {
                CommsString commsString = clientConversationState.GetCommsString();
                isMulticast = true;
                // ReliableMulticast (0x20) comes only from the reply; the request never sets it.
                isReliableMulticast = ((consumerFlags & (short)ConsumerFlags.ReliableMulticast) != 0);

                byte[] bytes = new byte[receiveBuffer.ReadShort()];
                receiveBuffer.Read(bytes);
                commsString.SetBytes(bytes);
                string multicastIpAddress = commsString.String;

                int multicastPort = receiveBuffer.ReadShort();
                // The port travels as a signed short, so values above 32767 arrive negative.
                // Adding 0x10000 restores them, for example -15536 + 65536 = 50000.
                if (multicastPort < 0)
                    multicastPort += 0x10000;

                bytes = new byte[receiveBuffer.ReadShort()];
                receiveBuffer.Read(bytes);
                commsString.SetBytes(bytes);
                string rmmStream = commsString.String;
                clientConversationState.ReleaseCommsString(commsString);

                if (tc.DebugEnabled) Tr.Debug(tc, "A multicast session will be used:",
                                              new Object[] { "Multicast IP Address: " + multicastIpAddress,
                                                             "Data port           : " + multicastPort,
                                                             "RMM Stream          : " + rmmStream,
                                                             "Use reliable RMM    : " + isReliableMulticast});

                // The receiver is obtained from the address, interface, stream, reliability and
                // port. The read-ahead proxy queue is then replaced by a multicast queue built
                // around it.
                IMulticastReceiver multicastReceiver = IBM.XMS.SIB.Comms.Multicast.MulticastReceiver.GetInstance(multicastIpAddress, 
                                                                                                      clientConversationState.MulticastInterface,
                                                                                                      rmmStream,
                                                                                                      isReliableMulticast, 
                                                                                                      multicastPort);
                // proxyQueueConversationGroup is non-null here, because multicast forced
                // read-ahead on, which fetched or created the group above.
                proxyQueue = proxyQueueConversationGroup.ConvertMulticastProxyQueue(proxyQueue, multicastReceiver);
              }
              else if(!multicastSupported && ((consumerFlags & (short)ConsumerFlags.Multicast) != 0))
              {
                if (tc.DebugEnabled) Tr.Debug(tc, "The server told us to go multicast even though we did not ask for it");
                // The reply asks for multicast on a session for which this side computed no
                // multicast support, and the session is refused with SIException.
                throw new SIException(nls_.FormatResString("SERVER_REQUESTED_MULTICAST_SICO1026", null, null));
              }
              else if(multicastSupported && ((consumerFlags & (short)ConsumerFlags.Multicast) == 0))
              {
                if (tc.DebugEnabled) Tr.Debug(tc, "The server does not support multicast");
                // Multicast was requested but the reply lacks the Multicast bit. The queue is
                // buried, and the exception text names this connection's ME.
                ClientConversationState ccs = (ClientConversationState)this.Conversation.Attachment;
                if (proxyQueue != null)
                {
                  ccs.ProxyQueueConversationGroup.Bury(proxyQueue);
                }
                throw new SIException(nls_.FormatResString("MULTICAST_NOT_AVAILABLE_SICO2031", 
                  ccs.ISICoreConnection.MEName, null ));
              }

              // The final argument is false here, whereas the durable variant passes true.
              consumerSessionProxy = new ConsumerSessionProxy(Conversation, this, rd.data, proxyQueue, unrecoverableReliability,
                                                              isMulticast, isReliableMulticast ,destinationAddress, msPId, false);
              
            }
            finally
            {
              rd.data.Release();
            }

            if (proxyQueue != null)
            {
              // The link is set after the reply buffer has been released. For a multicast session,
              // proxyQueue now refers to the converted queue.
              proxyQueue.ConsumerSession = consumerSessionProxy;
            }
          }
          finally
          {
            closeLock_.ReleaseReaderLock();
          }
        }
        catch (ThreadInterruptedException e)
        {
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CreateConsumerSession() ");
      return consumerSessionProxy;
    }



    /// <summary>
    /// Creates a bifurcated consumer session using the given consumer id
    /// </summary>
    /// <param name="id">The id of the consumer to bifurcate</param>
    /// <exception cref="SIResourceException">Thrown when a failure occurs on the server</exception>
    /// <exception cref="SISessionDroppedException">Thrown when the connection is lost</exception>
    /// <returns>the newly created bifurcated consumer session</returns>
    public virtual IBifurcatedConsumerSession CreateBifurcatedConsumerSession(long id)
    {
      // Asks the engine for a bifurcated session on the consumer with the given id. The request is
      // ten bytes, the short connection id and the long id, and a BifurcatedConsumerSessionProxy
      // is built from the reply. ThreadInterruptedException from the reader lock is not caught
      // here.
      if(tc.EntryEnabled) Tr.Entry(tc, "CreateBifurcatedConsumerSession", id.ToString());
    
      BifurcatedConsumerSessionProxy bifurcatedConsumerSessionProxy = null;

      lock (methodLock_)
      {
        closeLock_.AcquireReaderLock(Timeout.Infinite);
        try
        {
          CheckAlreadyClosed();

          IByteBuffer intentionBuffer = GetByteBuffer(10);
          intentionBuffer.WriteShort((short)ConnectionObjectId);
          intentionBuffer.WriteLong(id);
          intentionBuffer.Flip();

          ReplyData rd = RequestReplyExchange(intentionBuffer, JFAPSegmentType.CreateBifurcatedSession, MessagePriority.Medium, true);
          try
          {
            CheckCommandCompletionStatus(rd, JFAPSegmentType.CreateBifurcatedSessionReply);

            bifurcatedConsumerSessionProxy = new BifurcatedConsumerSessionProxy(Conversation, this, rd.data);
          }
          finally
          {
            rd.data.Release();
          }
        }
        finally
        {
          closeLock_.ReleaseReaderLock();
        }
      }
      
      if(tc.EntryEnabled) Tr.Exit(tc, "CreateBifurcatedConsumerSession", id.ToString());
      return bifurcatedConsumerSessionProxy;
    }

    /// <summary>
    /// Joins the reported major and minor versions with a dot, so a handshake of 6.2 shows as 6.0
    /// and 5.3 as 5.3.
    /// </summary>
    public string ApiLevelDescription 
    {
      get {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("{0}.{1}", ApiMajorVersion, ApiMinorVersion);
        return (sb.ToString());
      }
    }

    public long ApiMajorVersion
    {
      get {
        if(tc.EntryEnabled) Tr.Entry(tc, "ApiMajorVersion::get ");
        // Caps the handshake major version at 6. A handshake major of 5 is reported as 5, while 6,
        // 7 or higher are all reported as 6.
        CATHandshakeProperties catHp = (CATHandshakeProperties)((ClientLinkLevelState)Conversation.LinkLevelAttachment).HandshakeProperties;
         
        /* Ensure that the API major version we report can be understood
         * from a developers point of view.  We may choose to perform some
         * additional CAT layer of the protocol on login ie. 6.2 was still
         * reported as 6.1 to application layer
         */
        long major = 6;
        if (catHp.MajorVersion < 6)
        {
          major = catHp.MajorVersion;
        }
        if(tc.EntryEnabled) Tr.Exit(tc, "ApiMajorVersion::get ");
        return major;
      }
    }

    public long ApiMinorVersion
    {
      get {
        if(tc.EntryEnabled) Tr.Entry(tc, "ApiMinorVersion::get() ");

        // Below major 6 the handshake minor is passed through, and above 6 it is 0. At exactly 6
        // it is 0 unless the handshake minor is negative, in which case that value is passed
        // through. So 5.1 gives 1, 6.2 gives 0 and 7.4 gives 0.
        CATHandshakeProperties catHp = (CATHandshakeProperties)((ClientLinkLevelState)Conversation.LinkLevelAttachment).HandshakeProperties;
        /* Ensure that the API minor version we report can be understood
         * from a developers point of view.  We may choose to perform some
         * additional CAT layer of the protocol during login ie. 6.2 was still
         * reported as 6.1 to the application layer
         */
        long minor = 0;

        if (catHp.MajorVersion < 6)
        {
          minor = catHp.MinorVersion;
        }
        else if (catHp.MajorVersion > 6)
        {
          minor = 0;
        }
        else
        {
          // 6.x
          if (catHp.MinorVersion < 0)
          {
            minor = catHp.MinorVersion;
          }
          else
          {
            minor = 0;
          }
        }

        if(tc.EntryEnabled) Tr.Exit(tc, "ApiMinorVersion::get ");
        return minor;
      }
    }

    /// <summary>
    /// This simple method throws an exception when the connection object is used
    /// but it should not be. Now that a connection can be'closed' by another process
    /// multi-threaded code within this JVM can come crashing down because we
    /// have not synchronized our methods!
    /// 
    /// This should be remedied at some point, potentially we are running with
    /// no locks for overall access to an open connection to support concurrency
    /// </summary>
    /// <exception cref="SISessionUnavailableException"></exception>
    private void CheckAlreadyClosed()
    {
      // Throws SISessionUnavailableException with the CONNECTION_CLOSED_SICO1014 text when
      // IsClosed reports true. Most callers run it after taking the reader lock, so the answer
      // cannot change while they work.
      if (IsClosed)
      {
        throw new SISessionUnavailableException(nls_.FormatResString("CONNECTION_CLOSED_SICO1014"));
      }
    }

    /// <summary>
    /// Write-only. The next CreateUniqueId hands the stored id out once and then clears it. Setting
    /// it again replaces any id not yet used.
    /// </summary>
    public byte[] InitialUniqueId {
      set {
        if(tc.EntryEnabled) Tr.Entry(tc, "InitialUniqueId : set ");
        initialUniqueId_ = value;
        if(tc.EntryEnabled) Tr.Exit(tc, "InitialUniqueId : set ");
      }
    }

    /// <summary>
    /// Gets the proxy queue conversation hash group. This is loaded directly from the attachment associated to
    /// a conversation. This is because the attachment is specific to a connection whereas the underlying conversation
    /// might be shared between two proxies (e.g. when the connection is cloned).
    /// </summary>
    /// <returns></returns>
    private IProxyQueueConversationGroup ProxyQueueConversationGroup
    {
      // Creates the group on first use and stores it on the conversation state, so later browsers,
      // read-ahead consumers and Close all see the same group.
      get 
      {
        if(tc.EntryEnabled) Tr.Entry(tc, "ProxyQueueConversationGroup.get()");

        ClientConversationState cs = (ClientConversationState)Conversation.Attachment;
        IProxyQueueConversationGroup convGrp = cs.ProxyQueueConversationGroup;
        if (convGrp == null)
        {
          convGrp = ProxyQueueConversationGroupFactory.Instance.Create(Conversation);
          cs.ProxyQueueConversationGroup = convGrp;
        }

        if (tc.DebugEnabled) Tr.Debug(tc, "ProxyQueueConversationGroup.get(): Returning : " + convGrp);
        if(tc.EntryEnabled) Tr.Exit(tc, "ProxyQueueConversationGroup.get()");
        return convGrp;
      }
    }

    /// <summary>
    /// Plain setters. MEUuid and ResolvedUserId return these values, and CloneConnection copies
    /// them to the clone.
    /// </summary>
    internal void SetMeUuid(string meUuid) {
      this.meUuid_ = meUuid;
    }

    internal void SetResolvedUserId(string resolvedUserId) {
      this.resolvedUserId_ = resolvedUserId;
    }

    /// <summary>
    /// Converts an ISIDestinationAddress to bytes in an IByteBuffer.
    /// </summary>
    /// <param name="destinationAddress">The destination to convert</param>
    /// <returns>the destinationAddress as bytes in an IByteBuffer</returns>
    private IByteBuffer GetDestinationAddressAsBytes(ISIDestinationAddress destinationAddress)
    {
      // Encodes an address as a short location length, the location bytes, the destination name
      // and the bus name, and returns a flipped buffer that callers copy into a request and then
      // release. Any non-null address that is not an IJsDestinationAddress fails the cast. A null
      // address, or one without an ME, writes a location length of 0 and no location bytes. An
      // eight-byte ME uuid, for example, takes 2 + 8 bytes before the two strings.
      if(tc.EntryEnabled) Tr.Entry(tc, "GetDestinationAddressAsBytes()");

      IJsDestinationAddress destinationName = (IJsDestinationAddress)destinationAddress;

      ClientConversationState ccs = (ClientConversationState)Conversation.Attachment;
      CommsString destinationNameCS = ccs.GetCommsString();
      CommsString busNameCS = ccs.GetCommsString();

      byte[] tempLocation = null;
      if (destinationAddress != null)
      {
        destinationNameCS.String = destinationName.DestinationName;

        if (destinationName.ME != null)
        {
          tempLocation = destinationName.ME.ToByteArray();
        }
        busNameCS.SetString(destinationName.BusName);     
      }

      if (tempLocation == null)
      {
        tempLocation = new byte[0];
      }

      // The +2 is the short written for the location length.
      int allocationSize = destinationNameCS.EncodingLength + 
                               busNameCS.EncodingLength + 
                               tempLocation.Length + 2;

      IByteBuffer sendBuffer = GetByteBuffer(allocationSize);

      /* First put the temporary location */
      sendBuffer.WriteShort((short)tempLocation.Length);
      if (tempLocation.Length != 0)
      {
        sendBuffer.Write(tempLocation);
      }

      /* Destination name */
      destinationNameCS.Encode(sendBuffer);

      /* Bus name */
      busNameCS.Encode(sendBuffer);

      // Both pooled strings go back before returning; only the new buffer leaves this method.
      ccs.ReleaseCommsString(destinationNameCS);
      ccs.ReleaseCommsString(busNameCS);

      sendBuffer.Flip();

      if(tc.EntryEnabled) Tr.Exit(tc, "GetDestinationAddressAsBytes()");
      return sendBuffer;
    }


    /// <summary>
    /// Converts an ISelectionCriteria to bytes in an IByteBuffer.
    /// </summary>
    /// <param name="criteria">The selection criteria to convert</param>
    /// <returns>the selection criteria as bytes in an IByteBuffer</returns>
    private IByteBuffer GetSelectionCriteriaAsBytes(ISelectionCriteria criteria)
    {
      // Encodes criteria as a short selector domain followed by the discriminator and the selector
      // string. Null criteria give domain 0 and two CommsStrings that were never set. The returned
      // buffer is flipped, and callers copy it and then release it.
      if(tc.EntryEnabled) Tr.Entry(tc, "GetSelectionCriteriaAsBytes", criteria);

      ClientConversationState ccs = (ClientConversationState)Conversation.Attachment;
      CommsString discrimCS = ccs.GetCommsString();
      CommsString selectorCS = ccs.GetCommsString();

      short selectorDomain = 0;
      if (criteria != null)
      {
        discrimCS.SetString(criteria.Discriminator);
        selectorCS.SetString(criteria.SelectorString);
        selectorDomain = (short)criteria.SelectorDomain;
      }

      IByteBuffer sendBuffer = GetByteBuffer(2 + 
                                      discrimCS.EncodingLength +
                                      selectorCS.EncodingLength);

      sendBuffer.WriteShort(selectorDomain);
      discrimCS.Encode(sendBuffer);
      selectorCS.Encode(sendBuffer);
      sendBuffer.Flip();

      ccs.ReleaseCommsString(discrimCS);
      ccs.ReleaseCommsString(selectorCS);

      if(tc.EntryEnabled) Tr.Exit(tc, "GetSelectionCriteriaAsBytes");
      return sendBuffer;
    }

    /// <summary>
    /// Bit values sent as a short in consumer and durable-subscription requests, and read back from
    /// the create-consumer reply. Each member is a distinct bit, so combinations are ORed, for
    /// example ReadAhead | NoLocal = 0x0003.
    /// </summary>
    [Flags]
    protected enum ConsumerFlags : short 
    {
      None             = 0,
      ReadAhead        = 0x0001,
      NoLocal          = 0x0002,
      MultiConsumer    = 0x0004,
      Unicast          = 0x0008,
      Multicast        = 0x0010,
      ReliableMulticast= 0x0020,
      Bifurcatable     = 0x0040
    }
  }
}
