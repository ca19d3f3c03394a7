using System;
using System.Net;
using System.Net.Sockets;

using IBM.XMS;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;
using IBM.XMS.Comms;
using IBM.XMS.Core;

using IBM.XMS.SIB.Comms.Client.ProxyQueue;


namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// <para>
    /// Used by a client to connect to a messaging engine or server. A
    /// <c>ClientSideConnection</c> is created and handed to a 
    /// <c>ClientConnectionFactory</c> which creates a connection object, pre-e
    /// quipped with a <c>ClientSideConnection</c> instance. This <c>ClientSide
    /// Connection</c> instance is used solely by that connection object.
    /// </para>
    /// </summary>
    internal class ClientSideConnection : JFAPClientCommunicator, IClientConnection, ICommsConnection, IConnectionClosedListener
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ClientSideConnection), "XmsSibComms", "IBM.XMS.CWSICMessages");
        private static readonly NLSHelper nls = tc.NLSHelper;

        /// <summary>
        /// Set from the server's handshake capabilities during Connect. It stays false when the
        /// capability bits are absent.
        /// </summary>
        protected bool supportsNonJavaBootstrap_;
        private string connectionInfo_ = "Unknown";

        #region Public methods

        #region Constructors

        public ClientSideConnection()
        {
        }
        #endregion Constructors

        #region IBM.XMS.SIB.Comms.Client.ClientConnection implementation

        /// <summary>
        /// Initiates a connection from the client to a server. This
        /// involves opening up a conversation, negotiation of
        /// version/capabilities, and the component handshake.
        /// </summary>
        /// <param name="cp">The client's local connection properties.</param>
        /// <param name="cch">The client's local handshake properties.</param>
        /// <param name="siProps">The core connection properties.</param>

        public void Connect(ConnectionProperties cp,
                            IClientComponentHandshake cch,
                            SICoreConnectionProperties siProps)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Connect() ");

            // Both arguments are checked before any network work. A null siProps is not checked
            // here; it fails later, after the conversation is open.
            if (cp == null)
                throw new ArgumentNullException("cp");

            if (cch == null)
                throw new ArgumentNullException("cch");

            // Declared outside the try so the finally block can mark the handshake complete on
            // failure too, once a conversation exists.
            IConversation initialConversation = null;

            try
            {
                initialConversation =
                ClientConversationFactory.Instance.Connect(cp.EndPoint,
                new ProxyReceiveListener(), cp.Transport, siProps);

                string serviceUtilPort = ConfigFileDefs.GetServiceUtilPort();

                // Conversation has to be set before CreateConversationState runs. The cast of its
                // Attachment to ClientConversationState further down depends on that state having
                // been attached.
                Conversation = initialConversation;

                CreateConversationState(); // jfap

                CommsConnection = this;

                ClientConversationState convState_ = (ClientConversationState)initialConversation.Attachment;

                // set flags to control what connections we'll accept
                SubscriptionProtocol subscriptionProtocol = siProps.SubscriptionProtocol;
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Subscription protocol:", subscriptionProtocol);
                // Any protocol value not listed here leaves the state's defaults in place: unicast
                // on, multicast off.
                switch (subscriptionProtocol)
                {
                    case SubscriptionProtocol.Multicast:
                        convState_.MulticastEnabled = true;
                        convState_.UnicastEnabled = false;
                        break;
                    case SubscriptionProtocol.Unicast:
                        convState_.MulticastEnabled = false;
                        convState_.UnicastEnabled = true;
                        break;
                    case SubscriptionProtocol.UnicastAndMulticast:
                        convState_.MulticastEnabled = true;
                        convState_.UnicastEnabled = true;
                        break;
                }

                // now set the multicast interface if set
                string multicastInterface = siProps.MulticastInterface;
                // A null interface keeps the state's existing value rather than clearing it.
                if (multicastInterface != null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Multicast interface:", multicastInterface);
                    convState_.MulticastInterface = multicastInterface;
                }

                // Read outside the first-conversation block because both the MFP major version and
                // the capability test below need it.
                CATHandshakeProperties chp = (CATHandshakeProperties)((ClientLinkLevelState)Conversation.LinkLevelAttachment).HandshakeProperties;

                // Only the first conversation on a link registers for close notification and runs
                // the comms and MFP handshakes. Later conversations on the same link skip both.
                if (initialConversation.First)
                {
                    initialConversation.ConnectionClosedListener = this;

                    // Now our first conversation is up and running, we shall set up
                    // comm handshaking for this link
                    InitiateCommsHandshaking();
                    
                    // Perform the MFP Handshake
                    int majorVersion = chp.MajorVersion;
                    try
                    {
                        // Any failure getting or running the MFP handshake becomes
                        // SIConnectionLostException. The outer catch below then replaces it with
                        // the CONNECT_FAILED message, so the original appears only in the FFDC
                        // record and the formatted text.
                        ICompHandshake compHandshake = CompHandshakeFactory.GetInstance(ConnectionType.WPM);
                        compHandshake.CompStartHandshake(this, majorVersion);
                    }
                    catch (Exception e)
                    {
                        FFDCFilter.ProcessException(
                            e,
                            "IBM.XMS.SIB.Comms.Client.ClientSideConnection.Connect", 
                            "XMS_SIBCOMMS_7", 
                            this);
                        if (tc.DebugEnabled) 
                            Tr.Debug(
                                tc, 
                                "Connect(): MFP unable to create ICompHandshake Singleton " + e);
                        throw new SIConnectionLostException(
                            nls.FormatResString("MFP_HANDSHAKE_FAILED_SICO1005", e),
                            e);
                    }
                }

                // Check whether the server supports the non-Java bootstrap
                if ((chp.Capabilities & CapabilityDefs.CAPABILITIY_REQUIRES_NONJAVA_BOOTSTRAP) == CapabilityDefs.CAPABILITIY_REQUIRES_NONJAVA_BOOTSTRAP)
                {
                    // The flag is set only when every bit of the capability constant is present in
                    // the server's capabilities.
                    SupportsNonJavaBootstrap = true;
                }
            }
            catch (SIConnectionLostException e)
            {
                // Only SIConnectionLostException is rewrapped here. Any other exception from the
                // factory or the handshakes reaches the caller unchanged, after the finally block
                // has run.
                FFDCFilter.ProcessException(
                    e,
                    "IBM.XMS.SIB.Comms.Client.ClientSideConnection.Connect", "XMS_SIBCOMMS_8", this);
                if (tc.DebugEnabled)
                    Tr.Debug(
                        tc,
                        "Connection() : Exception caught trying to make initial connection:"+e);

                throw new SIConnectionLostException(
                    nls.FormatResString("CONNECT_FAILED_SICO1001", e, connectionInfo_));
            }
            finally {
                // The conversation is marked handshake-complete whether the steps above succeeded
                // or threw.
                if (initialConversation != null) {
                    initialConversation.HandshakeComplete();
                }
            }

            // The component handshake runs last, after the link is marked complete. A false result
            // is reported as a lost connection with no message text.
            if (!cch.Connect(this))
            {

                throw new SIConnectionLostException();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Connect() ");
        }

        /// <returns>A string describing the endpoint of the connection.</returns>

        public string ConnectionInfo
        {
            get { return connectionInfo_; }
        }


        /// <summary>
        /// Sends one Auth segment laid out as: short 9, encoded user name, short 10, encoded
        /// password. No reply is awaited.
        /// </summary>
        private void SendUserIdentity(String username, String password)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Connect() ");

            ClientConversationState convState = (ClientConversationState)(Conversation.Attachment);

            // Send an outgoing authentication message
            CommsString usernameCS = convState.GetCommsString();
            CommsString passwordCS = convState.GetCommsString();
            usernameCS.String = username;
            passwordCS.String = password;

            // The 4 bytes cover the two shorts written ahead of each encoded string.
            IByteBuffer sendBuffer = GetByteBuffer(4             +
                                          usernameCS.EncodingLength +
                                          passwordCS.EncodingLength);
 
            sendBuffer.WriteShort((short)9);

            usernameCS.Encode(sendBuffer);

            sendBuffer.WriteShort((short)10);
            passwordCS.Encode(sendBuffer);

            sendBuffer.Flip();

            IByteBuffer[] data = new IByteBuffer[] { sendBuffer };
            
            Send(data, JFAPSegmentType.Auth, MessagePriority.Medium, true);

            // We are finished with the comms strings, so we can return them to the
            // pool...

            convState.ReleaseCommsString(usernameCS);
            // The pooled strings go back only after Send has returned.
            convState.ReleaseCommsString(passwordCS);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Connect() ");
        }

        /// <summary>
        /// Returns the <c>ISICoreConnection</c> associated with this
        /// <c>ClientConnection</c>. Setting it is not allowed.
        /// </summary>
        public IBM.XMS.Core.ISICoreConnection CoreConnection
        {
            get
            {
                if (tc.DebugEnabled)
                    Tr.Entry(tc, "CoreConnection::set ");

                // Reads through the conversation attachment, so the value is whatever the state
                // currently holds rather than a copy cached here.
                ClientConversationState convState = (ClientConversationState)(Conversation.Attachment);

                if (tc.DebugEnabled)
                    Tr.Exit(tc, "CoreConnection::set ");

                return convState.ISICoreConnection;
            }
            set
            {
                if (tc.DebugEnabled)
                    Tr.Entry(tc, "CoreConnection::get ");

                if (tc.DebugEnabled)
                    Tr.Exit(tc, "CoreConnection::get ");

                // Setting is rejected on every call. The core connection is only ever assigned on
                // the conversation state.
                throw new System.InvalidOperationException(nls.FormatResString("METHOD_CALL_NOT_ALLOWED_SICO8003", "CoreConnection.set_"));
            }
        }

        /// <summary>
        /// Carries out a trm/topology handshake with the server. The rcvr/sender must be initialized for
        /// this to work.
        /// </summary>
        public byte[] TrmHandshakeExchange(byte[] TRMData)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "TrmHandshakeExchange ");

            // Handshake exchange: the reply must be a TopologyInformation segment. An SIException
            // from the completion check becomes SIConnectionLostException.
            IByteBuffer bbSend = WrapInByteBuffer(TRMData);

            // RequestReplyExchange sits outside the try. If it throws there is no reply buffer,
            // and nothing needs releasing.
            ReplyData reply = RequestReplyExchange(bbSend, JFAPSegmentType.TopologyBrowse,
                 MessagePriority.Medium, true);

            IByteBuffer bbReceive = reply.data;
            byte[] returnData;

            try
            {
                CheckCommandCompletionStatus(reply, JFAPSegmentType.TopologyInformation);
                // The bytes are copied into a new array before the finally block releases the
                // reply buffer, so the returned data outlives that buffer.
                int numBytes = bbReceive.NumberRemaining;
                returnData = new byte[numBytes];
                bbReceive.Read(returnData, 0, numBytes);
            }
            catch (SIException e)
            {
                throw new SIConnectionLostException(e);
            }
            finally
            {
                // Release the received message
                bbReceive.Release();

                if (tc.EntryEnabled)
                    Tr.Exit(tc, "TrmHandshakeExchange ");
            }
            return returnData;
        }

        public byte[] MfpHandshakeExchange(byte[] MFPData)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "MfpHandshakeExchange()");

            // Follows the same pattern as TrmHandshakeExchange, except the reply must be a
            // MessageFormatInformation segment.
            IByteBuffer bbSend = WrapInByteBuffer(MFPData);
            ReplyData reply = RequestReplyExchange(bbSend, JFAPSegmentType.MessageFormatBrowse,
                 MessagePriority.Medium, true);

            IByteBuffer bbReceive = reply.data;
            byte[] returnData;

            try
            {
                CheckCommandCompletionStatus(reply, JFAPSegmentType.MessageFormatInformation);
                // NumberRemaining is read twice, and both reads give the same count because
                // nothing consumes the buffer in between.
                returnData = new byte[bbReceive.NumberRemaining];
                bbReceive.Read(returnData, 0, bbReceive.NumberRemaining);
            }
            catch (SIException e)
            {
                throw new SIConnectionLostException(e);
            }
            finally
            {
                // Release the received message
                bbReceive.Release();
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "MfpHandshakeExchange()");
            }
            return returnData;
        }

        /// <summary>
        /// Sends the MFP Schema to the server one way
        /// </summary>
        public void SendMFPSchema(byte[] schemaData)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "SendMFPSchema()");
            try
            {
                // One-way send at Highest priority. No reply is read, so a server-side rejection
                // does not surface here.
                Send(WrapInByteBuffer(schemaData),
                                           JFAPSegmentType.MessageFormatCreate,
                                           MessagePriority.Highest, true);
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "SendMFPSchema()");
            }
        }


        /// <summary>
        /// <para>
        /// Closes a connection by closing its conversation.
        /// </para>
        /// </summary>

        public void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close ");

            try
            {
                // Taking a local copy means the null test and the Close call act on the same
                // conversation. With no conversation, Close does nothing.
                IConversation conv = Conversation;
                if(conv != null)
                    conv.Close();

            }

            catch (SIConnectionLostException e)
            {

                // Bit odd but throw it away...

                FFDCFilter.ProcessException(
                e,
                "IBM.XMS.SIB.Comms.Client.ClientSideConnection.Close", "XMS_SIBCOMMS_6", this);
                // A lost connection during close is recorded and swallowed, so this Close never
                // throws SIConnectionLostException.
                if (tc.DebugEnabled)
                    Tr.Debug(
                        tc,
                        "Close(): Unable to close connection: "+e);
            }
            

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close ");
        }

        /// <summary>
        /// Gets the link level attachment of the <c>Conversation</c> that this
        /// <c>ClientConnection</c> is associated with.
        /// </summary>

        public Object UniqueLinkObject
        {
            get { return Conversation.LinkLevelAttachment; }
        }

        /// <summary>
        /// Returns a new object containing all the connection details. CAN NOT
        /// return null.
        /// </summary>
        /// <returns>A <code>ConnectionMetaData</code> object containing all meta
        /// data associated with this <code>ClientConnection</code></returns>

        public Object MetaData
        {
            get
            {
                ConnectionMetaDataImpl md = null;
                ClientLinkLevelState linkLevelState = (ClientLinkLevelState)Conversation.LinkLevelAttachment;

                // Get Meta data from the conversation:
                md = new ConnectionMetaDataImpl(Conversation.MetaData, (CATHandshakeProperties)linkLevelState.HandshakeProperties);
              
                // Each call builds a new wrapper. The wrapper holds references to the conversation
                // metadata and handshake properties, and does not copy them.
                return md;
            }
        }

        public bool SupportsNonJavaBootstrap
        {
            set { supportsNonJavaBootstrap_ = value; }
            get { return supportsNonJavaBootstrap_; }
        }
        

        #endregion

        /// <returns>A string representation of this ClientSideConnection</returns>
        override public String ToString()
        {
            // The hash code tells instances apart in traces that share the same connection info.
            return "ClientSideConnection@" + this.GetHashCode() + ": " + connectionInfo_;
        }
        #endregion Public methods


        /// <summary>
        /// Registered in Connect for the first conversation on a link only. Every exception from
        /// CompClose is swallowed, so the close notification never throws.
        /// </summary>
        public void ConnectionClosed(object linkLevelAttachment)
        {
            try
            {
                ICompHandshake compHandshake = CompHandshakeFactory.GetInstance(ConnectionType.WPM);
                compHandshake.CompClose(this);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Sends a RequestSchema Command to the Server and Returns the schema requested in the form of 
        /// a byte array Reply
        /// </summary>

        public byte[] RequestMFPSchemata(byte[] schemaData)
        {

            if (tc.EntryEnabled)
                Tr.Entry(tc, "RequestMFPSchemata", schemaData);

            // Stays null when anything below fails. Callers must be ready for a null schema.
            byte[] returnData = null;
            IByteBuffer byteBufSend = WrapInByteBuffer(schemaData);
            //Send the Request Schema to the server
            try
            {
                // Every exception from the exchange, the completion check or the read is recorded
                // through FFDC and swallowed by the outer catch.
                ReplyData reply = RequestReplyExchange(byteBufSend, JFAPSegmentType.RequestSchema, MessagePriority.Highest, true);
                IByteBuffer byteBufRcv;

                try
                {
                    CheckCommandCompletionStatus(reply, JFAPSegmentType.RequestSchemaReply);
                    byteBufRcv = reply.data;
                    returnData = byteBufRcv.ByteArray;
                }
                finally
                {
                    // The reply buffer is released whether or not the completion check passes.
                    reply.data.Release();
                }
            }
            catch (Exception e)
            {
                FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.RequestMFPSchemata", "XMS_SIBCOMMS_26", this);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RequestMFPSchemata", returnData);

            return returnData;

        }
    }
}
