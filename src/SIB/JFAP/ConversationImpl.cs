using System;
using System.Text;
using System.Collections;
using System.Threading;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Comms;
using IBM.XMS.SIB.JFAP.Packets;

namespace IBM.XMS.SIB.JFAP
{
  /// <summary>
  /// Provides an implementation of the IConversation interface.
  /// </summary>
  internal sealed class ConversationImpl : IConversation, IDisposable, IConversationReceiveListener, IReceiveListener, ISendListener
  {
    /// <summary>
    /// A number uniquely assigned to this conversation.
    /// </summary>
    private ushort id_;

    /// <summary>
    /// The conversation is tied to this JFAP connection.
    /// </summary>
    private JFAPConnection conn_;

    /// <summary>
    /// Whether this is the first conversation established. This
    /// value is set in the constructor and is read-only after.
    /// </summary>
    private bool first_;

    /// <summary>
    /// A table keeping track of all request numbers.
    /// </summary>
    private RequestTable reqTable_;

    /// <summary>
    /// The default receive listener. If there is no receive
    /// listener registered for a given request number it will
    /// contact the receive listener registered here.
    /// </summary>
    private IConversationReceiveListener defRecvListener_;

    /// <summary>
    /// Stores opaque data.
    /// </summary>
    private object attachment_;

    /// <summary>
    /// Whether this object has been disposed.
    /// </summary>
    private int disposed_;


    /// <summary>
    /// Dispose this object. Closes the conversation on the underlying
    /// JFAP connection the first time it is called.
    /// </summary>
    /// <param name="disposing">Dispose managed resources</param>
    /// <remarks>
    /// The conversation <b>cannot</b> be closed while holding the
    /// conversation level lock, since kicking the conversation off the
    /// JFAPConnection requires the link level lock and the conversation level
    /// lock. If this happened there would be a deadlock situation.
    /// </remarks>
    private void Dispose(bool disposing)
    {
      // Interlocked.Increment makes only the first Dispose do the close, even when threads race.
      // Later calls only raise the counter, which ThrowIfDisposed treats as disposed when
      // non-zero.
      if (Interlocked.Increment(ref disposed_) == 1)
      {
        if (disposing)
        {
          // With disposing false the conversation is only marked disposed and is not removed from
          // the connection.
          conn_.CloseConversation(id_);
        }
      }
    } // Dispose(bool)


    /// <summary>
    /// Internal helper method to check whether this conversation has
    /// already been disposed off and can no longer be used. Throws an (ODE)
    /// exception if that is the case.
    /// </summary>
    private void ThrowIfDisposed()
    {
      if (disposed_ != 0)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ThrowIfDisposed(): Object disposed, throwing exception.");
        }
        throw new ObjectDisposedException(GetType().FullName);
      }
    }


    /// <summary>
    /// The current state of this conversation.
    /// </summary>
    private ConversationState state_ = ConversationState.Open;

    /// <summary>
    /// An object used as a lock for syncronizing state changes, and to be able to
    /// ensure that no reads/writes start or finish while the state of the
    /// conversation is changed.
    /// </summary>
    private object stateChangeMonitor_ = new Object();

    /// <summary>
    /// Initialize a new JFAP conversation object.
    /// </summary>
    /// <param name="convId">The assigned conversation id.</param>
    /// <param name="firstConv">If and only if this is the first conversation.</param>
    /// <param name="connection">The JFAP connection underlying this conversation.</param>
    /// <param name="defaultReceiveListener">The default receive listener.</param>
    public ConversationImpl(
              ushort convId,
              bool firstConv,
              JFAPConnection connection,
              IConversationReceiveListener defaultReceiveListener)
    {
      // Id 0 is rejected, so valid ids run from 1 to 65535.
      if (convId == 0)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ConversationImpl::ctor: convId == 0!");
        }
        throw new ArgumentOutOfRangeException("convId", 0, "Conversation id must be greater than 0");
      }

      if (connection == null)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ConversationImpl::ctor: connection == null!");
        }
        throw new ArgumentNullException("connection");
      }

      conn_ = connection;
      id_ = convId;
      first_ = firstConv;
      reqTable_ = new RequestTable();
      defRecvListener_ = defaultReceiveListener;

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ConversationImpl::ctor: " +
                     "Conversation Id " + id_.ToString() +
                     " First = " + first_.ToString() +
                     " Connection = " + (conn_ != null ? conn_.ToString() : null));
      }
    } // ConversationImpl(ushort, bool, JFAPConnection, IConversationReceiveListener)


    /// <summary>
    /// Perform a string conversion
    /// </summary>
    /// <returns>A string representation of this object</returns>
    public override String ToString()
    {
      ThrowIfDisposed();

      StringBuilder sb = new StringBuilder(base.ToString());
      sb.AppendFormat("\nId = {0}\nFirst = {1}\n"
                      + "Connection: {2}\n\n"
                      + "Request Table: {3}\n",
                      id_, first_,
                      conn_,
                      reqTable_);

      return sb.ToString();
    } // ToString()


    /// <summary>
    /// Returns true if this is the first successful handshake after
    /// opening a connection.
    /// </summary>
    public bool First
    {
      get { ThrowIfDisposed(); return first_; }
    }


    /// <summary>
    /// Opaque data.
    /// </summary>
    public Object Attachment
    {
      get { ThrowIfDisposed(); return attachment_; }
      set { ThrowIfDisposed(); attachment_ = value; }
    }


    /// <summary>
    /// Opaque data.
    /// </summary>
    public Object LinkLevelAttachment
    {
      // Stored on the connection, so every conversation sharing the link sees and replaces the
      // same value.
      get { ThrowIfDisposed(); return conn_.Attachment; }
      set { ThrowIfDisposed(); conn_.Attachment = value; }
    }


    /// <summary>
    /// An object maintaining information about this conversation.
    /// </summary>
    public IConversationMetaData MetaData
    {
      // Unlike the other members this does not check disposal, so metadata stays readable after
      // Dispose.
      get { return conn_.MetaData; }
    }


    /// <summary>
    /// Returns this conversation's unique conversation id. Each conversation
    /// shares a 2 byte number space in a JFAP connection with all other
    /// conversations, and this number is referred to as the 'id' of the conversation.
    /// </summary>
    /// <returns>The 2 byte conversation id assigned to this conversation.</returns>
    public int Id
    {
      get { ThrowIfDisposed(); return id_; }
    }


    /// <summary>
    /// Gets or sets the link level heartbeat interval.
    /// </summary>
    public int HeartbeatInterval
    {
      // Both properties are link level. Setting either one changes it for every conversation
      // sharing conn_.
      set { ThrowIfDisposed(); conn_.HeartbeatInterval = value; }
      get { ThrowIfDisposed(); return conn_.HeartbeatInterval; }
    }


    /// <summary>
    /// Gets or sets the link level max transmission size.
    /// </summary>
    public int MaxTransmissionSize
    {
      set { ThrowIfDisposed(); conn_.MaxTransmissionSize = value; }
      get { ThrowIfDisposed(); return conn_.MaxTransmissionSize; }
    }


    /// <summary>
    /// Returns a list of conversations sharing the same connection as this one.
    /// </summary>
    public IConversation[] ConversationsSharingSameLink
    {
      get { ThrowIfDisposed(); return conn_.Conversations; }
    }


    /// <summary>
    /// Mark this conversation as handshake complete.
    /// </summary>
    public void HandshakeComplete()
    {
      // Only the first conversation sets the connection-wide event that later conversations wait
      // on in Connect. It is set before the state check, so those waiters are released even when
      // this conversation is already closed and the method throws.
      if (first_)
      {
        conn_.handshakeComplete_.Set();
      }
      lock (stateChangeMonitor_)
      {
        if (state_ != ConversationState.Open)
        {
          throw new SIConnectionLostException();
        }
      }
      ThrowIfDisposed();
    } // HandshakeComplete()


    /// <summary>
    /// Initiates an orderly close of the underlying JFAP conversation by
    /// sending a logical close request (as opposed to hand shaking) to the
    /// peer and waiting for the peer's response.
    /// </summary>
    public void Close()
    {
      // The close request is sent only from Open. In any other state Close does nothing, so
      // repeated calls send one request.
      lock (stateChangeMonitor_)
      {
        if (state_ == ConversationState.Open)
        {
          SendLogicalClose(true);
          // The state moves to AwaitingPeer even if the send failed; SendLogicalClose has already
          // invalidated the connection in that case.
          state_ = ConversationState.AwaitingPeer;
        }
      }
    } // Close()


    /// <summary>
    /// Used to mark a conversation as defunt. This method is called by the
    /// JFAP connection owning this conversation when the link goes down,
    /// its close method is invoked or when this conversation is being
    /// disposed.
    /// </summary>
    /// <param name="exception">The exception, if any, caused the invalidation.</param>
    public void Invalidate(Exception exception)
    {
      bool invalidate = false;
      SIConnectionLostException cle = null;
      lock (stateChangeMonitor_)
      {
        // The conversation is removed from the connection only on the first transition to Closed.
        // A repeated Invalidate skips the removal but still wakes all listeners again.
        if (state_ != ConversationState.Closed)
        {
          conn_.RemoveConversationById(id_);
        }
        invalidate = true;
        state_ = ConversationState.Closed;
      }

      if (invalidate)
      {
        // A connection-lost exception is passed through as is. Any other exception, including
        // null, becomes the inner cause of a new one.
        if (exception is SIConnectionLostException)
        {
          cle = (SIConnectionLostException)exception;
        }
        else
        {
          cle = new SIConnectionLostException("CONVERSATIONIMPL_INVALIDATE_SICJ0045", exception);
        }
      }
      if (cle == null)
      {
        cle = new SIConnectionLostException();
      }

      // Listeners are woken after releasing stateChangeMonitor_, and the default listener is
      // always told, even with no pending requests.
      WakeupAllWithException(cle, true);
    } // Invalidate(Exception)


    /// <summary>
    /// Process a logical close request (i.e. this method is called as a result
    /// of receiving a logical close request from the peer). Depending on the
    /// state of the JFAP conversation, different processing takes place.
    /// Logic table is as follows:
    /// 
    /// -------------------------
    /// | State        | Action |
    /// -------------------------
    /// | OPEN         | Closed |
    /// -------------------------
    /// | AWAITINGPEER | Close  |
    /// -------------------------
    /// | PARALLELCLOSE| Error  |
    /// -------------------------
    /// | CLOSED       | Error  |
    /// -------------------------
    /// </summary>
    private void ProcessLogicalCloseRequest()
    {
      bool notifyListeners = false;
      bool invalidateConnection = false;
      lock (stateChangeMonitor_)
      {
        // The peer closed first, so reply with a response, drop the conversation from the
        // connection and mark it Closed.
        if (state_ == ConversationState.Open)
        {
          SendLogicalClose(false);
          notifyListeners = true;
          conn_.CloseConversation(id_);
          state_ = ConversationState.Closed;
        }
        else if (state_ == ConversationState.AwaitingPeer)
        {
          // Both sides sent requests. Answer the peer's request, then wait for the response to
          // ours in ParallelClose.
          SendLogicalClose(false);
          state_ = ConversationState.ParallelClose;
        }
        else if (state_ == ConversationState.ParallelClose)
        {
          // A second request in ParallelClose or Closed breaks the close sequence, so the whole
          // connection is invalidated.
          invalidateConnection = true;
        }
        else if (state_ == ConversationState.Closed)
        {
          invalidateConnection = true;
        }
      }

      // Listeners are woken and the connection invalidated only after leaving stateChangeMonitor_.
      // Both call out into other objects, and the connection's own locks could deadlock against
      // this one.
      if (notifyListeners)
      {
        WakeupAllWithException(new SIConnectionLostException("Peer initiated connection close while conversations still active"), false);
      }
      if (invalidateConnection)
      {
        conn_.Invalidate(false, new SIConnectionLostException("Connection closed as part of processing a logical close request"));
      }
    } // ProcessLogicalCloseRequest()


    /// <summary>
    /// Process a logical close response (i.e. this method is called as a result
    /// of receiving a logical close response from the peer. Depending on the
    /// state of the JFAP conversation, different processing takes place.
    /// Logic table is as follows:
    /// 
    /// -------------------------
    /// | State        | Action |
    /// -------------------------
    /// | OPEN         | Error  |
    /// -------------------------
    /// | AWAITINGPEER | Closed |
    /// -------------------------
    /// | PARALLELCLOSE| Closed |
    /// -------------------------
    /// | CLOSED       | Error  |
    /// -------------------------
    /// </summary>
    private void ProcessLogicalCloseResponse()
    {
      bool notifyListeners = false;
      bool invalidateConnection = false;
      lock (stateChangeMonitor_)
      {
        // A response while Open or already Closed was never asked for, so the connection is
        // invalidated.
        if ((state_ == ConversationState.Open) ||
            (state_ == ConversationState.Closed))
        {
          invalidateConnection = true;
        }
        else if ((state_ == ConversationState.AwaitingPeer) ||
                 (state_ == ConversationState.ParallelClose))
        {
          // A response in AwaitingPeer or ParallelClose completes the close sequence from either
          // state.
          notifyListeners = true;
          state_ = ConversationState.Closed;
          conn_.CloseConversation(id_);
        }
      }

      if (notifyListeners)
      {
        WakeupAllWithException(new SIConnectionLostException("Connection lost after peer responded to a logical close request before all conversations were closed"), false);
      }
      if (invalidateConnection)
      {
        conn_.Invalidate(false, new SIConnectionLostException("Connection invalidated after peer responded to a logical close request"));
      }
    } // ProcessLogicalCloseResponse()


    /// <summary>
    /// Send a logical close request or response to the peer conversation.
    /// </summary>
    /// <param name="request">If this call is a logical close request.</param>
    private void SendLogicalClose(Boolean request)
    {
      // The payload is a single byte: 0 marks a request and 1 marks a response.
      IByteBuffer lclose = ByteBufferFactory.Instance.Make(1);
      if (request)
      {
        lclose.Write((Byte)0);
      }
      else
      {
        lclose.Write((Byte)1);
      }
      lclose.Flip();
      try
      {
        IByteBuffer[] bbHolder = new IByteBuffer[1];
        bbHolder[0] = lclose;
        // Sent at lowest priority with this conversation's id and no request-table entry, because
        // no reply listener is registered for it.
        conn_.Send(bbHolder,
                   IoPriority.Lowest,
                   false,
                   false,
                   (JFAPSegmentType)SegmentType.LOGICAL_CLOSE,
                   id_,
                   this,
                   null,
                   false,
                   false,
                   null);
        }
      catch (SIConnectionLostException ex)
      {
        // A failed send does not propagate to the caller. The whole connection is invalidated
        // instead, which also closes this conversation.
        conn_.Invalidate(false, ex);
      }
    } // SendLogicalClose(Boolean)


    /// <summary>
    /// Clone this conversation and associate a different default receive
    /// listener with the clone.
    /// </summary>
    /// <param name="defRecvListener">The default receive listener.</param>
    /// <returns>An initialized IConversation object.</returns>
    public IConversation Clone(IConversationReceiveListener defRecvListener)
    {
      ThrowIfDisposed();
      // The new conversation shares conn_ with this one but gets its own id and request table.
      return conn_.NewConversation(defRecvListener);
    }


    /// <summary>
    /// Returns whether the parameter conversation shares the same
    /// underlying physical connection as this conversation.
    /// </summary>
    /// <param name="conv">The other conversation.</param>
    /// <returns>True if and only if the conversations share the same link.</returns>
    public bool SharesSameLinkAs(IConversation conv)
    {
      ThrowIfDisposed();
      if (conv == null)
      {
        return false;
      }

      ConversationImpl c = conv as ConversationImpl;
      if (c == null)
      {
        return false;
      }

      // Link identity is object identity of the JFAPConnection. Null or a different IConversation
      // type always gives false.
      return (c.conn_ == conn_);
    }


    /// <summary>
    /// Register the default receive listener. Overrides the one
    /// created during cloning.
    /// </summary>
    /// <param name="defReceiveListener">The default receive listener.</param>
    public void RegisterDefaultReceiveListener(
                    IConversationReceiveListener defReceiveListener)
    {
      ThrowIfDisposed();
      defRecvListener_ = defReceiveListener;
    } // RegisterDefaultReceiveListener(IConversationReceiveListener)


    /// <summary>
    /// Has conversation been activated?
    /// </summary>
    private int activated_;


    /// <summary>
    /// Gains access to the JFAP protocol engine. This method must be
    /// called before invoking any of the Send methods of this class.
    /// </summary>
    public void Activate()
    {
      ThrowIfDisposed();
      // CompareExchange lets exactly one caller register the callbacks. Later calls only log, so
      // Activate can be called repeatedly.
      if (Interlocked.CompareExchange(ref activated_, 1, 0) == 0)
      {
        conn_.RegisterConversationCallbacks(id_, this, this);
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Activate() Conversation " + id_.ToString() + "activated.", "ConversationImpl");
        }
      }
      else
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Activate() Conversation " + id_.ToString() + "ALREADY activated.", "ConversationImpl");
        }
      }
    } // Activate()


    /// <summary>
    /// Initiate an asynchronous send through this conversation.
    /// A JFAP segment is created, populated with the contents of
    /// <c>data[]</c>, and handed to the conversation's connection-level
    /// sender. Whether any resulting Connection Lost exception is
    /// reported via the send listener, the receive listener, or
    /// the default receive listener depends on three factors:
    /// the loss occurs before the send listener is invoked, after
    /// the send listener has been invoked but before the receive
    /// listener is invoked, or after the receive listener is
    /// invoked; and the value of <c>requestNumber</c> on entry:
    /// nonzero with and without an exchange.
    /// 
    /// Request numbers whose value is zero indicate a send without
    /// receive (a one-way message). And 'zero' request numbers are
    /// not entered in the conversation's request table. (see
    /// method <c>send()</c>)
    ///
    /// If loss occurs prior to the send listener being invoked,
    /// the send listener will be invoked with state, which will be
    /// supplied as the send listener parameter in that invocation.
    /// If the request number is zero (send without receive) no
    /// receive-side event is reported.
    /// 
    /// If loss occurs after the send listener has been invoked
    /// but before the receive listener has been invoked the
    /// receive listener is invoked with its registered state (see
    /// the receive overload of this method).
    ///
    /// If loss occurs after both the send listener and receive
    /// listener have been invoked, the default receive listener
    /// (registered when the conversation associated with this
    /// object was created) is invoked. Since the receive listener
    /// already received its state, the (default) receive listener
    /// parameter supplied in this invocation is null.
    /// 
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Used to identify the payload on the
    /// receive side.</param>
    /// <param name="priority">The priority of this write.</param>
    /// <param name="pooledBufferHint">If true, the first byte buffer
    /// in the segment is to be recycled.</param>
    /// <param name="recvListener">The receive listener to use, if
    /// regular receive is intended (exchange). Supply null for
    /// a simple send.</param>
    /// <param name="sendListener">The optional send listener.</param>
    /// <param name="state">Opaque data to be supplied to the listeners.</param>
    /// <exception cref="IBM.XMS.Core.SIConnectionLostException">
    /// Thrown to indicate connection lost from the underlying connection.
    /// </exception>
    public void Send(IByteBuffer data,
                     JFAPSegmentType segmentType,
                     ushort requestNumber,
                     IoPriority priority,
                     bool pooledBufferHint,
                     IReceiveListener recvListener,
                     ISendListener sendListener,
                     Object state)
    {
      // This overload takes stateChangeMonitor_ and the array overload takes it again. Monitor
      // locks are reentrant, so the nested lock does not block.
      lock (stateChangeMonitor_)
      {
        if (state_ != ConversationState.Open)
        {
          throw new JFapConversationClosedException();
        }

        Send(new IByteBuffer[] { data },
             segmentType,
             requestNumber,
             priority,
             pooledBufferHint,
             recvListener,
             sendListener,
             state);
      }
    }

    /// <summary>
    /// Initiate an asynchronous send through this conversation.
    /// A JFAP segment is created, populated with the contents of
    /// <c>data[]</c>, and handed to the conversation's connection-level
    /// sender. Whether any resulting Connection Lost exception is
    /// reported via the send listener, the receive listener, or
    /// the default receive listener depends on three factors:
    /// the loss occurs before the send listener is invoked, after
    /// the send listener has been invoked but before the receive
    /// listener is invoked, or after the receive listener is
    /// invoked; and the value of <c>requestNumber</c> on entry:
    /// nonzero with and without an exchange.
    /// 
    /// Request numbers whose value is zero indicate a send without
    /// receive (a one-way message). And 'zero' request numbers are
    /// not entered in the conversation's request table. (see
    /// method <c>send()</c>)
    ///
    /// If loss occurs prior to the send listener being invoked,
    /// the send listener will be invoked with state, which will be
    /// supplied as the send listener parameter in that invocation.
    /// If the request number is zero (send without receive) no
    /// receive-side event is reported.
    /// 
    /// If loss occurs after the send listener has been invoked
    /// but before the receive listener has been invoked the
    /// receive listener is invoked with its registered state (see
    /// the receive overload of this method).
    ///
    /// If loss occurs after both the send listener and receive
    /// listener have been invoked, the default receive listener
    /// (registered when the conversation associated with this
    /// object was created) is invoked. Since the receive listener
    /// already received its state, the (default) receive listener
    /// parameter supplied in this invocation is null.
    /// 
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Used to identify the payload on the
    /// receive side.</param>
    /// <param name="priority">The priority of this write.</param>
    /// <param name="pooledBufferHint">If true, the first byte buffer
    /// in the segment is to be recycled.</param>
    /// <param name="recvListener">The receive listener to use, if
    /// regular receive is intended (exchange). Supply null for
    /// a simple send.</param>
    /// <param name="sendListener">The optional send listener.</param>
    /// <param name="state">Opaque data to be supplied to the listeners.</param>
    /// <exception cref="IBM.XMS.Core.SIConnectionLostException">
    /// Thrown to indicate connection lost from the underlying connection.
    /// </exception>
    public void Send(IByteBuffer[] data,
                     JFAPSegmentType segmentType,
                     ushort requestNumber,
                     IoPriority priority,
                     bool pooledBufferHint,
                     IReceiveListener recvListener,
                     ISendListener sendListener,
                     Object state)
    {
      ThrowIfDisposed();
      // Send is refused until Activate has registered this conversation's callbacks with the
      // connection.
      if (activated_ == 0)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Send(): Conversation not activated!", "ConversationImpl");
        }
        throw new SISessionUnavailableException("Conversation disabled.");
      }

      if (data == null)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Send(): data == null", "ConversationImpl");
        }
        throw new ArgumentNullException("data");
      }

      if (data.Length == 0)
      {
        throw new ArgumentOutOfRangeException("data", 0, "data.Length <= 0");
      }

      // don't expect to see request numbers repeated
      // in highly asynchronous environments.
      if (reqTable_.Lookup(requestNumber) != null)
      {
        // A number still pending in the table is refused rather than replacing the earlier
        // listener, which would lose its reply.
        throw new SIConnectionLostException();
      }

      // Request number 0 means one-way, so it cannot carry a receive listener. A nonzero number
      // without a listener is also sent with no table entry.
      if (requestNumber == 0)
      {
        if (recvListener != null)
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, String.Format("ConversationImpl::send() : Invalid combination: "
                                       + "requestNumber = {0}, recvListener = {1}",
                                       requestNumber, recvListener));
          }
          throw new InvalidOperationException("requestNumber == 0 && recvListener != null");
        }
      }

      bool addToRequestTable = false;

      lock (stateChangeMonitor_)
      {
        if (state_ != ConversationState.Open)
        {
          throw new JFapConversationClosedException();
        }

        // Only exchanges get a table entry. OnNewData matches the reply to it by requestNumber.
        if (recvListener != null)
        {
          reqTable_.Add(requestNumber, recvListener, sendListener, state);
          addToRequestTable = true;
        }

        // The hand-off happens inside stateChangeMonitor_, so Invalidate cannot close the
        // conversation between the state check and the send.
        conn_.Send(data,
                   priority,
                   pooledBufferHint,
                   addToRequestTable,
                   segmentType,
                   requestNumber,
                   this,
                   sendListener,
                   false,
                   false,
                   state);
      }
    } // Send(IByteBuffer[], JFAPSegmentType, ushort, IoPriority, bool, IReceiveListener, ISendListener, Object)

    /// <summary>
    /// Initiate an asynchronous request-reply exchange through this
    /// conversation. A JFAP segment is created, populated with the contents of
    /// <c>data</c>, tagged with the <c>requestNumber</c>, and handed to the conversation's
    /// connection-level sender. The calling thread then blocks until the
    /// the response arrives. If connection is lost during this blocking period,
    /// the method will throw a <c>SIConnectionLostException</c>. Normal termination of
    /// the method indicates that a reply was received. The caller can inspect the
    /// reply data as follows:
    /// <code>
    /// ReplyData r = RequestReplyExchange(a, b, c, d, e);
    /// r.segmentType  == ? check data input type ?
    /// r.requestNumber == the value passed in "requestNumber" on entry.
    /// r.priority == of incoming data.
    /// r.data[] == array of byte buffers containing reponse data.
    /// </code>
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Used to identify the payload on the
    /// receive side.</param>
    /// <param name="priority">The priority of this write.</param>
    /// <param name="pooledBufferHint">If true, the first byte buffer
    /// in the segment is to be recycled.</param>
    /// <returns>A holder object (<c>ReplyData)</c> containing the
    /// incoming data stream in its <c>byte[]</c> parameter.</returns>
    /// <exception cref="IBM.XMS.Core.SIConnectionLostException">
    /// Thrown to indicate connection lost from the underlying connection.
    /// </exception>
    public ReplyData RequestReplyExchange(IByteBuffer data,
                                          JFAPSegmentType segmentType,
                                          ushort requestNumber,
                                          IoPriority priority,
                                          bool pooledBufferHint)
    {
      return RequestReplyExchange(new IByteBuffer[] { data },
                                  segmentType,
                                  requestNumber,
                                  priority,
                                  pooledBufferHint);
    } // RequestReplyExchange(IByteBuffer, JFAPSegmentType, ushort, IoPriority, bool)

    /// <summary>
    /// Initiate an asynchronous request-reply exchange through this
    /// conversation. A JFAP segment is created, populated with the contents of
    /// <c>data</c>, tagged with the <c>requestNumber</c>, and handed to the conversation's
    /// connection-level sender. The calling thread then blocks until the
    /// the response arrives. If connection is lost during this blocking period,
    /// the method will throw a <c>SIConnectionLostException</c>. Normal termination of
    /// the method indicates that a reply was received. The caller can inspect the
    /// reply data as follows:
    /// <code>
    /// ReplyData r = RequestReplyExchange(a, b, c, d, e);
    /// r.segmentType  == ? check data input type ?
    /// r.requestNumber == the value passed in "requestNumber" on entry.
    /// r.priority == of incoming data.
    /// r.data[] == array of byte buffers containing reponse data.
    /// </code>
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Used to identify the payload on the
    /// receive side.</param>
    /// <param name="priority">The priority of this write.</param>
    /// <param name="pooledBufferHint">If true, the first byte buffer
    /// in the segment is to be recycled.</param>
    /// <returns>A holder object (<c>ReplyData</c>) containing the
    /// incoming data stream in its <c>byte[][]</c> parameter. Note
    /// that this byte[][] may contain a "reply" as subdivided in
    /// the JFAP layer below. If PO, when sending POJ and receiving
    /// POR, the subdivided POR values will be found in data[].</returns>
    /// <exception cref="IBM.XMS.Core.SIConnectionLostException">
    /// Thrown to indicate connection lost from the underlying connection.
    /// </exception>
    public ReplyData RequestReplyExchange(IByteBuffer[] data,
                                          JFAPSegmentType segmentType,
                                          ushort requestNumber,
                                          IoPriority priority,
                                          bool pooledBufferHint)
    {
      ThrowIfDisposed();
      if (activated_ == 0)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "RequestReplyExchange(): Conversation not activated!", "ConversationImpl");
        }
        throw new SISessionUnavailableException("Conversation disabled.");
      }

      // create an event and a listener. thread will
      // wait for reply to arrive. as a side effect
      // this method forces synchronous behavior.
      // the reply is packed in a holder class for
      // return.
      ManualResetEvent completionEvent = new ManualResetEvent(false);
      // Request number 0 here would make Send throw, because a receive listener is always
      // supplied.
      ExchangeReceiveListener recvLis = new ExchangeReceiveListener(requestNumber, completionEvent);
      // No send listener or state is passed. If the link drops, WakeupAllWithException reaches
      // recvLis through the request table.
      Send(data, segmentType, requestNumber, priority, pooledBufferHint, recvLis, null, null);

      // We will block until the client receives back a reply or until a connection-lost
      // event occurs on this conversation.
      completionEvent.WaitOne();

      // The wait above has no timeout, so this line is reached only after recvLis signalled either
      // a reply or an error.
      if (recvLis.Success)
      {
        return recvLis.Reply;
      }
      else
      {
        throw recvLis.Exception;
      }
    } // RequestReplyExchange(IByteBuffer[], JFAPSegmentType, ushort, IoPriority, bool)


    /// <summary>
    /// Close this conversation.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    } // Dispose()


    /// <summary>
    /// Whether this conversation is closed (i.e. invalidated).
    /// </summary>
    public bool IsClosed
    {
      // AwaitingPeer and ParallelClose also count as closed. state_ is read without the lock.
      get { return (!(state_ == ConversationState.Open)); }
    }


    /// <summary>
    /// Conversation level connection closed listener.
    /// </summary>
    public IConnectionClosedListener ConnectionClosedListener
    {
      set { conn_.ConnectionClosedListener = value; }
    }


    //-----------------------------------------------------------------------
    // Send listener interface methods
    //-----------------------------------------------------------------------
    /// <summary>
    /// Called by the connection after the client's data is pushed to the wire.
    /// </summary>
    /// <param name="bytesTransferred">The number of bytes sent.</param>
    /// <param name="segmentType">The segment type.</param>
    /// <param name="requestNumber">The request number.</param>
    /// <param name="priority">The write priority.</param>
    /// <param name="conversation">The conversation used to send.</param>
    /// <param name="pooledBufferHint">If the first buffer should be recycled.</param>
    /// <param name="state">State passed into Send call</param>
    void ISendListener.OnSendComplete(int bytesTransferred,
                                      JFAPSegmentType segmentType,
                                      ushort requestNumber,
                                      IoPriority priority,
                                      IConversation conversation,
                                      bool pooledBufferHint,
                                      Object state)
    {
      ThrowIfDisposed();
      Request request = (Request)state;
      if (request != null)
      {
        // Exceptions from the caller's send listener are sent to FFDC and swallowed, so they never
        // reach the connection's sending thread.
        try
        {
          ISendListener sendListener = request.SendListener;
          if (sendListener != null)
          {
            sendListener.OnSendComplete(bytesTransferred,
                                        segmentType,
                                        requestNumber,
                                        priority,
                                        this,
                                        pooledBufferHint,
                                        request.State);
          }
        }
        catch (Exception e)
        {
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.OnSendComplete", "XMS_JFAP_14", this);
        }
      }
    } // OnSendComplete(...)


    /// <summary>
    /// In the event that the connection is lost while the connection object
    /// is busily sending, the sender will call this method.
    /// 
    /// Note: this OnError() call will not be received if the send was part of a multiple
    /// send request, even if the send that generated th error is the last part of the
    /// request.
    /// </summary>
    /// <param name="exception">The exception: Connection Lost Exception.</param>
    /// <param name="segmentType">The segment type.</param>
    /// <param name="requestNumber">The request number passed in the Send call.</param>
    /// <param name="priority">The write priority passed in Send call.</param>
    /// <param name="conversation">The conversation passed in Send call.</param>
    /// <param name="state">The state passed into Send call.</param>
    void ISendListener.OnError(SIConnectionLostException exception,
                               JFAPSegmentType segmentType,
                               ushort requestNumber,
                               IoPriority priority,
                               IConversation conversation,
                               Object state)
    {
      ThrowIfDisposed();
      Request request = (Request)state;
      if (request != null)
      {
        try
        {
          ISendListener sendListener = request.SendListener;
          if (sendListener != null)
          {
            sendListener.OnError(exception,
                                 segmentType,
                                 requestNumber,
                                 priority,
                                 this,
                                 request.State);
          }
        }
        catch (Exception e)
        {
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.OnError", "XMS_JFAP_11", this);
        }
      }
    } // OnError(...)


    //-----------------------------------------------------------------------
    // Receive listener interface methods
    //-----------------------------------------------------------------------
    /// <summary>
    /// New payload received from the connection.
    /// </summary>
    /// <param name="data">The data received.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Request number (corellation id) of
    /// the exchange.</param>
    /// <param name="priority">I/O priority for this data.</param>
    /// <param name="conversation">The conversation.</param>
    /// <param name="pooledBufferHint">If true, lower layers pool this data.</param>
    /// <param name="partOfExchange">If true, indicates that subdivided data is still
    /// arriving and that this payload is one such fragment.</param>
    /// <param name="state">Opaque state.</param>
    void IReceiveListener.OnNewData(
                             IByteBuffer data,
                             JFAPSegmentType segmentType,
                             ushort requestNumber,
                             IoPriority priority,
                             IConversation conversation,
                             bool pooledBufferHint,
                             bool partOfExchange,
                             Object state)
    {
      ThrowIfDisposed();
      // The table entry is removed on first delivery, so each request number routes only one
      // payload to its listener. Later data with that number goes to the default listener.
      IRequestTableEntry reqEntry = reqTable_.Lookup(requestNumber);
      IReceiveListener rl = null;
      Object requestState = null;
      if (reqEntry != null)
      {
        rl = reqEntry.ReceiveListener;
        requestState = reqEntry.State;
        reqTable_.Remove(requestNumber);
      }
      if (rl != null)
      {
        try
        {
          rl.OnNewData(data,
                       segmentType,
                       requestNumber,
                       priority,
                       this,
                       pooledBufferHint,
                       partOfExchange,
                       requestState);
        }
        catch (Exception e)
        {
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.OnNewData", "XMS_JFAP_13", this);
        }
      }
      else
      {
        // Data not matching a pending request goes to the default listener with null state. Its
        // exceptions are not caught here.
        IConversationReceiveListener cRecvListener = defRecvListener_;
        if (cRecvListener != null)
        {
          cRecvListener.OnNewData(data,
                                  segmentType,
                                  requestNumber,
                                  priority,
                                  this,
                                  pooledBufferHint,
                                  partOfExchange,
                                  null);
        }
      }
    } // OnNewData(...)


    /// <summary>
    /// Connection lost.
    /// </summary>
    /// <param name="exception">An explanation for the loss.</param>
    /// <param name="segmentType">Segment type number.</param>
    /// <param name="requestNumber">Request number (correlation id) of this
    /// conversation.</param>
    /// <param name="priority">I/O priority (not necessarily meaningful).</param>
    /// <param name="conversation">The conversation.</param>
    /// <param name="state">Opaque state.</param>
    void IReceiveListener.OnError(
              SIConnectionLostException exception,
              JFAPSegmentType segmentType,
              ushort requestNumber,
              IoPriority priority,
              IConversation conversation,
              Object state)
    {
      ThrowIfDisposed();
      // An error for a pending request consumes its entry as well. Errors for unknown numbers go
      // to the default listener with null state.
      IRequestTableEntry ri = reqTable_.Lookup(requestNumber);
      if (ri != null)
      {
        IReceiveListener  recvListener = ri.ReceiveListener;
        Object riState = ri.State;
        reqTable_.Remove(requestNumber);
        try
        {
          recvListener.OnError(exception,
                               segmentType,
                               requestNumber,
                               priority,
                               this,
                               riState);
        }
        catch (Exception e)
        {
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.OnError", "XMS_JFAP_12", this);
        }
      }
      else
      {
        IConversationReceiveListener cRecvListener = defRecvListener_;
        if (cRecvListener != null)
        {
          cRecvListener.OnError(exception,
                                segmentType,
                                requestNumber,
                                priority,
                                this,
                                null);
        }
      }
    } // OnError(...)


    //---------------------------------------------------------------------
    // ConversationReceiveListener methods.
    //---------------------------------------------------------------------
    /// <summary>
    /// Propagate this BEC request to the underlying volatile conversation's
    /// receive listener. This is done to allow the volatile conversation
    /// to process the BEC as well.
    /// </summary>
    /// <returns>A byte buffer containing the response, or null.</returns>
    IByteBuffer IConversationReceiveListener.OnBadEyeCatcherReceived()
    {
      ThrowIfDisposed();

      IConversationReceiveListener cRecvListener = defRecvListener_;
      if (cRecvListener != null)
      {
        // A bad eye catcher is left entirely to the default listener. Null is returned when none
        // is registered.
        return cRecvListener.OnBadEyeCatcherReceived();
      }
      return null;
    } // OnBadEyeCatcherReceived()


    //---------------------------------------------------------------------
    // Non-interface methods.
    //---------------------------------------------------------------------
    /// <summary>
    /// Notify all potential callers of an exception situation (connection-lost
    /// or otherwise) on this conversation.
    /// </summary>
    /// <param name="ex">The exception to report.</param>
    /// <param name="deliverToDefaultListener">If the exception is to be reported
    /// via the conversation-level receive listener</param>
    internal void WakeupAllWithException(SIConnectionLostException ex,
                                         Boolean deliverToDefaultListener)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "WakeupAllWithException()");
      try
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "WakeupAllWithException(): ex = " + ex.ToString());
          Tr.Debug(tc, "WakeupAllWithException(): deliverToDefaultListener = " + deliverToDefaultListener.ToString());
        }
        bool reqTableDeliveredTo = false;

        // wake up anyone in the request table
        lock (reqTable_)
        {
          // The request table is locked for the whole walk and cleared afterwards, so each pending
          // request is failed once and none remain.
          IEnumerator idIter = reqTable_.GetIdEnumerator();

          while (idIter.MoveNext())
          {
            ushort requestNumber = (ushort)idIter.Current;
            IRequestTableEntry reqTableEntry = reqTable_.Lookup(requestNumber);
            if (reqTableEntry != null)
            {
              IReceiveListener listener = reqTableEntry.ReceiveListener;
              if (listener != null)
              {
                reqTableDeliveredTo = true;
                if (tc.DebugEnabled)
                {
                  Tr.Debug(tc, "WakeupAllWithException(): waking " + listener);
                }
                try
                {
                  // Failures in a listener are logged and swallowed so one faulty listener does
                  // not stop the rest being woken.
                  listener.OnError(ex,
                                   JFAPSegmentType.Unknown,
                                   requestNumber,
                                   IoPriority.Lowest,
                                   this,
                                   null);
                }
                                catch (Exception e)
                {
                  FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.WakeupAllWithException", "XMS_JFAP_15", this);
                  if (tc.DebugEnabled)
                  {
                    Tr.Debug(tc, "WakeupAllWithException(): Exception thrown in receive listener OnError() method.");
                    Tr.Debug(tc, "WakeupAllWithException(): Exception : " + e.ToString());
                  }
                }
              }
              // A request can have both a receive and a send listener, and both are told of the
              // error.
              ISendListener sendListener = reqTableEntry.SendListener;
              if (sendListener != null)
              {
                reqTableDeliveredTo = true;
                if (tc.DebugEnabled)
                {
                  Tr.Debug(tc, "WakeupAllWithException(): waking " + sendListener);
                }
                try
                {
                  sendListener.OnError(ex,
                                       JFAPSegmentType.Unknown,
                                       requestNumber,
                                       IoPriority.Lowest,
                                       this,
                                       null);
                }
                catch (Exception e)
                {
                  FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.WakeupAllWithException", "XMS_JFAP_16", this);
                  if (tc.DebugEnabled)
                  {
                    Tr.Debug(tc, "WakeupAllWithException(): Exception thrown in send listener OnError() method.");
                    Tr.Debug(tc, "WakeupAllWithException(): Exception : " + e.ToString());
                  }
                }
              }
            }
          }
          reqTable_.Clear();
        }// end lock

        // The default listener is told whenever any pending request was failed, or when the caller
        // asks for it.
        if (reqTableDeliveredTo || deliverToDefaultListener)
        {
          IConversationReceiveListener convListener = defRecvListener_;
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "WakeupAllWithException(): notifying conversation receive listener " + convListener);
          }
          try
          {
            convListener.OnError(ex,
                                 JFAPSegmentType.Unknown,
                                 65535,
                                 IoPriority.Lowest,
                                 this,
                                 null);
          }
          catch (Exception e)
          {
            FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.ConversationImpl.WakeupAllWithException", "XMS_JFAP_17", this);
            if (tc.DebugEnabled)
            {
              Tr.Debug(tc, "WakeupAllWithException(): Exception thrown in conversation receive listener OnError() method.");
              Tr.Debug(tc, "WakeupAllWithException(): Exception : " + e.ToString());
            }
          }
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "WakeupAllWithException()");
      }
    } // WakeupAllWithException(SIConnectionLostException, boolean)


    /// <summary>
    /// Inform the protocol engine that a handshake has failed.
    /// </summary>
    public void HandshakeFailed()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "HandshakeFailed");
      // Only reports that the conversation is already closed. An open conversation is left
      // unchanged.
      lock (stateChangeMonitor_)
      {
        if (state_ != ConversationState.Open)
        {
          throw new SIConnectionDroppedException("CONVERSATIONIMPL_CLOSED_SICJ0047", null);
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "HandshakeFailed");
    } // HandshakeFailed()


    //------------------------------------------------------------------------
    // TRACE setup
    //------------------------------------------------------------------------
    /// <summary>
    /// Attach to the tracing service.
    /// </summary>
    private static TraceComponent tc = Tr.Register(typeof(ConversationImpl), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");


    /// <summary>
    /// The state of a conversation.
    /// </summary>
    private enum ConversationState
    {
      /// <summary>
      /// Conversation is open, not shaking.
      /// </summary>
      Open                 = 1,

      /// <summary>
      /// We have sent a logical close request and are awaiting the peer's response.
      /// </summary>
      AwaitingPeer         = 2,

      /// <summary>
      /// Same as AwaitingPeer, but we have asynchronously received an LC request as well.
      /// </summary>
      ParallelClose        = 3,

      /// <summary>
      /// Conversation is closed.
      /// </summary>
      Closed               = 4
    }
  }
}
