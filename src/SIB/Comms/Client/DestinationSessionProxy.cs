using System;
using System.Linq;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// 
    /// This class implements the Dest Session mappings for
    /// a Proxy
    /// </summary>
    abstract class DestinationSessionProxy :
        Proxy, IDestinationSession
    {


        // TraceComponent for log trace 
        private static readonly TraceComponent tc = Tr.Register(typeof(DestinationSessionProxy),
                                                        "XmsSibComms",
                                                        "IBM.XMS.CWSICMessages");

        // NLS support
        private static readonly NLSHelper nls = tc.NLSHelper;

        // The destination address of the subscription this session is for
        private ISIDestinationAddress destinationAddress_;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="conversation">The conversation the proxy is to push 
        ///	messages on to.</param>
        /// <param name="connectionProxy">The known Connection Proxy for this connection </param> 
        /// <exception cref="SIResourceException">when anything goes wrong.</exception>
        public DestinationSessionProxy(IConversation conversation, ConnectionProxy connectionProxy)
            : base(conversation, connectionProxy)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ctor()");

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ctor()");
        }


        ///////////////////////////////////////////////////////////////////////
        ////  METHODS FROM JMS INTERFACE 
        //////////////////////////////////////////////////////////////////////
        #region Methods from JMS Interface

        /// <summary>
        /// Gets the associated ConnectionProxy
        ///  
        /// Retrieves the connection associated with this session. 
        /// This may not be the same Connection object that was 
        /// used to create this session  i.e it would be different
        /// for incomming conversations on our given server
        /// </summary>   
        /// <returns>ISICoreConnection the Connection for this session</returns> 
        public ISICoreConnection Connection
        {
            get
            {
                try
                {
                    if (tc.EntryEnabled)
                        Tr.Entry(tc, "Connection.get_()");

                    // Throws SISessionUnavailableException once closed. The finally block still
                    // writes the exit trace.
                    CheckAlreadyClosed();
                    return ConnectionProxy;
                }
                finally
                {
                    if (tc.EntryEnabled)
                        Tr.Exit(tc, "Connection.get_()");

                }
            }
        }

        ///Closes the session. 
        ///
        ///Since a provider normally allocates significant resources outside the 
        ///process on behalf of a destination session, clients should close them when 
        ///they are not needed. 
        abstract public void Close();

        /// <summary>
        /// Gets the destination address of the subscription to this session's Id. This is decided 
        /// when the connection was initiated at the server
        /// </summary>  
        /// <returns>ISIDestinationAddress the destination for this session</returns>
        public ISIDestinationAddress DestinationAddress
        {
            // Not guarded by CheckAlreadyClosed, so it can be read after Close. It returns null
            // until InflateData or SetDestinationAddress assigns a value.
            get { return destinationAddress_; }
        }
        #endregion

        /// <summary>
        /// Checks to see if the session has been closed - throws a 
        /// 'SISessionUnavailableException' if it has
        /// </summary>
        /// <exception cref="SISessionUnavailableException">This is thrown when the
        /// session has already been closed.</exception>
        protected void CheckAlreadyClosed()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "CheckAlreadyClosed()");

            // When this throws, no exit trace is written for this method.
            if (IsClosed)
            {
                throw new SISessionUnavailableException(
                                     nls.FormatResString("SESSION_CLOSED_SICO1013"));
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "CheckAlreadyClosed()");
        }


        /// <summary>
        /// Stores the value as given, null included, with no closed check.
        /// </summary>
        protected void SetDestinationAddress(ISIDestinationAddress destinationAddress)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "SetDestinationAddress()");

            destinationAddress_ = destinationAddress;

            if (tc.EntryEnabled)
                Tr.Exit(tc, "SetDestinationAddress()");
        }


        /// <summary>
        /// Reads the session reply in wire order: a short proxy Id, then optionally a short
        /// subscription Id length and its bytes, the bus name and the destination name. Reordering
        /// these reads would misparse every later field.
        /// </summary>
        protected void InflateData(IByteBuffer buffer)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "InflateData()");

            SetProxyId(buffer.ReadShort());
            if (tc.DebugEnabled)
                Tr.Debug(tc, "InflateData(): Session Id = " + ProxyId);


            // When the reply ends after the proxy Id, the destination address is left unchanged,
            // and DestinationAddress stays null if nothing set it earlier.
            if (buffer.Remaining)
            {   // we should actually always have this part but might be we are not handling the Exception that may come from 
                // back end for creation of the session 

                // Get the subscription Id
                SIBUuid8 subscriptionId = null;

                // get the length of the subscription Id
                // 0 = null.
                short subscriptionIdLength = buffer.ReadShort();
                // A length of 0 means no subscription Id, so the address is built with a null
                // subscription Id.
                if (subscriptionIdLength != 0)
                {
                    byte[] subscriptionIdBytes = new byte[subscriptionIdLength];
                    buffer.Read(subscriptionIdBytes);
                    subscriptionId = new SIBUuid8(subscriptionIdBytes);
                }

                // Get the condition state off the conversation
                ClientConversationState convState =
                     (ClientConversationState)Conversation.Attachment;


                // Get the busname and destination
                CommsString busName = convState.GetCommsString();
                CommsString destination = convState.GetCommsString();

                // The comms strings are borrowed from the conversation state, so the finally block
                // returns them even if decoding throws.
                try
                {
                    busName.Decode(buffer);
                    destination.Decode(buffer);

                    // A null bus name skips setting the address, so any previous value is kept.
                    if (!busName.IsNull)
                    {
                        // Create a destination address
                        IJsDestinationAddress destinationAddress = null;
                        // A failure here is only traced, so the proxy is still created.
                        // SetDestinationAddress then stores null.
                        try
                        {
                            // We shouldn't fail this Proxy if we fail to create a destination address.
                            destinationAddress =
                                 ((JsDestinationAddressFactory)
                                        SIDestinationAddressFactory.Instance)
                                    .CreateJsDestinationAddress(
                                         busName.String, false,// we do not have a temp destination.
                                         subscriptionId, destination.String);
                        }
                        catch (Exception e)
                        {
                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "InflateData(): " +
                                    "Caught exception : " + e);
                        }

                        // Logged after the try so the trace also shows a null address when
                        // creation failed.
                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "InflateData(): " +
                                  "Destination address = " + destinationAddress);

                        SetDestinationAddress(destinationAddress);
                    }
                }
                finally
                {
                    // Release the comms strings
                    convState.ReleaseCommsString(busName);
                    convState.ReleaseCommsString(destination);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "InflateData()");
        }

    }      
}
