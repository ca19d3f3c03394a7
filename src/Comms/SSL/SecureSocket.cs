using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.IO;

using IBM.XMS.Util;
using IBM.XMS;

namespace IBM.XMS.Comms.SSL
{
    public class SecureSocket : System.Net.Sockets.Socket
    {
        #region Private Fields

        private static TraceComponent tc = Tr.Register(typeof(SecureSocket),
                                                       "XmsSSL",
                                                       "IBM.XMS.XMSCSMessages");

        private SecureProtocolType secureProtocolType;
        private SSLProperties sslProps = null;
        private SSL sslWrapper = null;

        private IByteBuffer receivedBuffer = null;
        private IByteBuffer partialReceivedBuffer = null;

        private Queue pendingReceives = new Queue();
        private AsyncResult activeReceive = null;

        private bool isClosed = false;

        /// <summary>
        /// Buffer size to use on reads
        /// </summary>
        private static readonly int BUFFER_SIZE = SSLConfig.BufferSize;

        #endregion Private Fields

        #region Constructors
        static SecureSocket()
        {
            if (tc.DebugEnabled)
                Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Ssl/SecureSocket.cs, netClient, nn00 1.13");
        }

        /// <summary>
        /// Create a secure socket.
        /// Socket is initialised to Plain text mode.
        /// </summary>
        /// <param name="addressFamily">One of the System.Net.Sockets.AddressFamily values</param>
        /// <param name="socketType"> One of the System.Net.SocketType values</param>
        /// <param name="protocolType">One of the System.Net.Socket.ProtocolType values</param>
        public SecureSocket(AddressFamily addressFamily,
                            SocketType socketType,
                            ProtocolType protocolType) : this(addressFamily,
                                                              socketType,
                                                              protocolType,
                                                              null)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "SecureSocket");

            if (tc.EntryEnabled)
                Tr.Exit(tc, "SecureSocket");
        }

        /// <summary>
        /// Create a secure socket with conenction properties.
        /// Note that Socket is initialised to Plain text mode,
        /// but that providing client certificate information may
        /// initiate authentication of the client by the server.
        /// </summary>
        /// <param name="addressFamily">One of the System.Net.AddressFamily values.</param>
        /// <param name="socketType">One of the System.Net.Sockets.SocketType values.</param>
        /// <param name="protocolType">One of the System.Net.Sockets.ProtocolType values.</param>
        /// <param name="cfgProps">Provides key ring information required for SSL communication.</param>
        public SecureSocket(AddressFamily addressFamily,
                            SocketType socketType,
                            ProtocolType protocolType,
                            Hashtable cfgProps) : base(addressFamily,
                                                       socketType,
                                                       protocolType)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "SecureSocket");

            if (!SSLConfig.SecureSocketsEnabled)
            {
                throw ExceptionHelper.Create(typeof(System.NotSupportedException),
                                             "SSL_NOT_SUPPORTED_XMSCS0042",
                                             null,
                                             tc.NLSHelper,
                                             this);
            }

            SSLProperties sslProperties = new SSLProperties();

            sslProperties.SecureProtocol = SecureProtocolType.Tls;
            if (cfgProps != null)
            {
                sslProperties.CipherSpec = (String)cfgProps["XMSC_WPM_SSL_CIPHER_SUITE"];
                sslProperties.ClientCertFriendlyName = (String)cfgProps["XMSC_WPM_SSL_KEYRING_LABEL"];
            }

            if (tc.DebugEnabled)
                Tr.Debug(tc, "CipherSpec: " + sslProperties.CipherSpec);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "ClientCertFriendlyName: " + sslProperties.ClientCertFriendlyName);

            sslProps = sslProperties;
            sslWrapper = new SSL(sslProperties);
            secureProtocolType = sslProperties.SecureProtocol;

            if (tc.EntryEnabled)
                Tr.Exit(tc, "SecureSocket");
        }
        #endregion Constructors

        #region Socket Method overrides/overloads
        /// <summary>
        /// Begins an asynchronous operation to accept an incoming connection attempt.
        /// </summary>
        /// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
        /// <param name="state">A user-defined object containing information about the accept operation.</param>
        /// <returns>An System.IAsyncResult that references the asynchronous creation of the socket.</returns>
        public IAsyncResult BeginAccept(AsyncCallback callback,
                                        object state)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "BeginAccept");

            IAsyncResult asyncResult;

            // Straight TCP/IP. Just call the base socket implementation.
            if (secureProtocolType == SecureProtocolType.None)
                asyncResult = base.BeginAccept(callback, state);
            else
            {
                Tr.Error(tc, "TODO: Secure accept not implemented since it is not required for clients.");

                asyncResult = new AsyncResult(callback, state);
                base.BeginAccept(new AsyncCallback(OnAccept), asyncResult);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "BeginAccept");

            return asyncResult;
        }

        void OnAccept(IAsyncResult result)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "OnAccept");

            AsyncResult asyncResult = (AsyncResult)result.AsyncState;
            asyncResult.AcceptedSocket = base.EndAccept(result);
            asyncResult.Set();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "OnAccept");
        }

        /// <summary>
        /// Asynchronously accepts an incoming connection attempt 
        /// and creates a new System.Net.Sockets.Socket to handle
        /// remote host communication.
        /// </summary>
        /// <param name="_asyncResult">An IAsyncResult that stores state information and
        /// any user defined data for this asynchronous operation.
        /// </param>
        /// <returns>A Socket object to handle communication with the remote host.</returns>
        public Socket EndAccept(IAsyncResult _asyncResult)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "EndAccept");

            Socket acceptedSocket;

            // Straight TCP/IP. Just call the base socket implementation.
            if (secureProtocolType == SecureProtocolType.None)
                acceptedSocket = base.EndAccept(_asyncResult);
            else
            {
                AsyncResult asyncResult = (AsyncResult)_asyncResult;
                if (asyncResult == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: asyncResult");

                    throw new ArgumentNullException("asyncResult");
                }

                if (!asyncResult.IsCompleted)
                    asyncResult.WaitOne();

                if (asyncResult.Exception != null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing: asyncResult.Exception: " + asyncResult.Exception.Message);

                    throw asyncResult.Exception;
                }

                acceptedSocket = asyncResult.AcceptedSocket;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "EndAccept");

            return acceptedSocket;
        }

        /// <summary>
        /// Asynchronously establishes a connection to a remote host.
        ///</summary>
        /// <param name="remoteEP">An EndPoint that represents the remote host.</param>
        /// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
        /// <param name="state">A user-defined object containing information about the connect operation.</param>
        /// <returns>An IAsyncResult that references the asynchronous connection.</returns>
        public IAsyncResult BeginConnect(EndPoint remoteEP,
                                         AsyncCallback callback,
                                         Object state)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "BeginConnect");

            IAsyncResult asyncResult;

            // Straight TCP/IP. Just call the base socket implementation.
            if (secureProtocolType == SecureProtocolType.None)
                asyncResult = base.BeginConnect(remoteEP, callback, state);
            else
            {
                if (remoteEP == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: remoteEP");

                    throw new ArgumentNullException("remoteEP");
                }

                // Use the end point IP address for SSL server name verification.
                if (sslProps.ServerName == null)
                {
                    sslProps.ServerName = ((IPEndPoint)remoteEP).Address.ToString();
                }

                asyncResult = new AsyncResult(callback, state);
                base.BeginConnect(remoteEP, new AsyncCallback(OnConnect), asyncResult);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "BeginConnect");

            return asyncResult;
        }

        void OnConnect(IAsyncResult result)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "OnConnect");

            AsyncResult asyncResult = (AsyncResult)result.AsyncState;

            try
            {
                base.EndConnect(result);
                sslWrapper.ClientHandshake(this);
            }
            catch (Exception e)
            {
                asyncResult.Exception = e;
            }

            asyncResult.Set();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "OnConnect");
        }

        /// <summary>
        /// Ends a pending asynchronous connection request.
        /// </summary>
        /// <param name="_asyncResult">The IAsyncResult that stores state information and any user defined data for this asynchronous operation.</param>
        public void EndConnect(IAsyncResult _asyncResult)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "EndConnect");

            // TCP/IP
            if (secureProtocolType == SecureProtocolType.None)
                base.EndConnect(_asyncResult);
            else
            {
                AsyncResult asyncResult = (AsyncResult)_asyncResult;
                if (asyncResult == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: asyncResult");
                    throw new ArgumentNullException("asyncResult");
                }

                if (!asyncResult.IsCompleted)
                    asyncResult.WaitOne();

                if (asyncResult.Exception != null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing: asyncResult.Exception: " + asyncResult.Exception.Message);
                    throw asyncResult.Exception;
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "EndConnect");
        }

        /// <summary>
        /// Establishes a connection to a remote host.
        /// </summary>
        /// <param name="remoteEP">An EndPoint that represents the remote host.</param>
        public void Connect(EndPoint remoteEP)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Connect");

            EndConnect(BeginConnect(remoteEP, null, null));

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Connect");
        }

        /// <summary>
        /// Begins to asynchronously receive data from a connected Socket object.
        /// </summary>
        /// <param name="buffer">The buffer to use for receive operations.</param>
        /// <param name="offset">The offset within the supplied buffer.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
        /// <param name="state">A user-defined object containing information about the receive operation.</param>
        /// <returns>An IAsyncResult that references the asynchronous read.</returns>
        public IAsyncResult BeginReceive(byte[] buffer,
                                         int offset,
                                         int size,
                                         SocketFlags socketFlags,
                                         AsyncCallback callback,
                                         object state)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "BeginReceive");

            IAsyncResult asyncResult;

            // Straight TCP/IP. Just call the base socket implementation.
            if (secureProtocolType == SecureProtocolType.None)
                asyncResult = base.BeginReceive(buffer,
                                                offset,
                                                size,
                                                socketFlags,
                                                callback,
                                                state);
            else
            {
                if (buffer == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: buffer");
                    throw new ArgumentNullException("buffer");
                }

                // Check buffer offset legal.
                if (offset < 0 || offset > buffer.Length)
                {
                    throw ExceptionHelper.Create(typeof(ArgumentOutOfRangeException),
                                                 "VALUE_OUT_OF_RANGE_CWSCS0040",
                                                 new object[] { "offset", offset, 0, buffer.Length },
                                                 tc.NLSHelper,
                                                 this);
                }

                // Check length legal.
                if (size < 0 || size > (buffer.Length - offset))
                {
                    throw ExceptionHelper.Create(typeof(ArgumentOutOfRangeException),
                                                 "VALUE_OUT_OF_RANGE_CWSCS0040",
                                                 new object[] { "size", size, 0, (buffer.Length - offset) },
                                                 tc.NLSHelper,
                                                 this);
                }

                asyncResult = new AsyncResult(callback, state);
                AsyncResult receiveResult = (AsyncResult)asyncResult;
                receiveResult.ReceiveFlags = socketFlags;
                receiveResult.CallersReceiveBuffer = ByteBufferFactory.Instance.Make(buffer, offset, size);

                lock (this)
                {
                    // If no active read, perform this one.
                    if (activeReceive == null)
                    {
                        activeReceive = receiveResult;
                        try
                        {
                            DoReceive(receiveResult);
                        }
                        catch (Exception)
                        {
                            activeReceive = null;
                            throw;
                        }
                    }
                    // else add this read for later processing.
                    else
                    {
                        pendingReceives.Enqueue(receiveResult);
                        return receiveResult;
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "BeginReceive");

            return asyncResult;
        }

        void DoReceive(AsyncResult receiveResult)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DoReceive");

            // Remaining space in the buffer
            int callerBufferLen = receiveResult.CallersReceiveBuffer.NumberRemaining;
            byte[] callerBufferArray = receiveResult.CallersReceiveBuffer.ByteArray;
            int position = receiveResult.CallersReceiveBuffer.Position;

            // If we have any bytes left over from a prvious receieve  decypt before physcial receive
            if ((receivedBuffer != null) &&
                (receivedBuffer.NumberRemaining > 0))
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, receivedBuffer.NumberRemaining.ToString() + " bytes of decrypted data left over from previous receive");

                // Copy as much decrypted data as will fit into the buffer.
                int numBytesReceived = (receivedBuffer.NumberRemaining > callerBufferLen ? callerBufferLen : receivedBuffer.NumberRemaining);
                int numBytesCopied = receivedBuffer.NumberRemaining - numBytesReceived;

                Array.Copy(receivedBuffer.ByteArray,
                           receivedBuffer.Position,
                           callerBufferArray,
                           position,
                           numBytesReceived);

                if (numBytesCopied == 0)
                    receivedBuffer.Empty();
                else
                    receivedBuffer.Position += numBytesReceived;

                receiveResult.BytesReceived = numBytesReceived;

                StartNextReceive();
                receiveResult.Set();
            }

            // If we have some encrypted bytes left over from a previous receive append them to our message buffer.
            else if ((partialReceivedBuffer != null) &&
                     (partialReceivedBuffer.NumberRemaining > 0))
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, partialReceivedBuffer.NumberRemaining.ToString() + " bytes of encrypted data left over from previous receive");

                receiveResult.ReceiveBuffer = AllocateBuffer(partialReceivedBuffer, BUFFER_SIZE);
                receiveResult.BytesReceived = partialReceivedBuffer.NumberRemaining;

                partialReceivedBuffer = null;

                // Start the receive to continue the message. 
                base.BeginReceive(receiveResult.ReceiveBuffer.ByteArray,
                                  receiveResult.BytesReceived,
                                  receiveResult.ReceiveBuffer.NumberRemaining - receiveResult.BytesReceived,
                                  receiveResult.ReceiveFlags,
                                  new AsyncCallback(OnReceive),
                                  receiveResult);
            }

            // Otherwise no leftover bytes.
            else
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "No data left over from previous receives");

                receiveResult.ReceiveBuffer = receiveResult.CallersReceiveBuffer;

                // Start the receive for the first encrypted message.
                base.BeginReceive(callerBufferArray,
                                  position,
                                  callerBufferLen,
                                  receiveResult.ReceiveFlags,
                                  new AsyncCallback(OnReceive),
                                  receiveResult);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "DoReceive");
        }

        void StartNextReceive()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "StartNextReceive");

            lock (this)
            {
                if (pendingReceives != null &&
                    pendingReceives.Count > 0)
                {
                    AsyncResult nextRead = (AsyncResult)pendingReceives.Dequeue();
                    activeReceive = nextRead;
                    try
                    {
                        DoReceive(nextRead);
                    }
                    catch (Exception e)
                    {
                        nextRead.Exception = e;
                        StartNextReceive();
                        nextRead.Set();
                    }
                }
                else
                    activeReceive = null;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "StartNextReceive");
        }

        void OnReceive(IAsyncResult result)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "OnReceive");

            AsyncResult receiveResult = (AsyncResult)result.AsyncState;
            try
            {
                int bytesReceived = base.EndReceive(result);

                int decryptResult = 0;
                int decryptPosition = receiveResult.ReceiveBuffer.Position;

                // BytesReceived may be 0 at this point if the closing message has been received.
                if (bytesReceived > 0 ||
                    (bytesReceived == 0 && receiveResult.BytesReceived > 0))
                {
                    // Bytes received will be > 0 if some data was left over from a previous receive.
                    receiveResult.BytesReceived += bytesReceived;

                    // Decrypt the bytes we have. If we received less than the size of a SSL record,
                    // this will return an incomplete message result to indicate it needs more data to decrypt.
                    decryptResult = sslWrapper.DecryptMessage(this,
                                                              receiveResult.ReceiveBuffer.ByteArray,
                                                              ref decryptPosition,
                                                              receiveResult.BytesReceived,
                                                              ref partialReceivedBuffer);
                }

                // If SSL doesn't have enough data to decrypt, we need to do another receive.
                if (decryptResult == -2146893032)
                {
                    // since after the incomplete message we will need more space for the complete SSL record allocate buffer
                    // if it is completely full. The next receive will then read the remaining data for the rcord.
                    if (receiveResult.BytesReceived == receiveResult.ReceiveBuffer.NumberRemaining)
                    {
                        receiveResult.ReceiveBuffer = AllocateBuffer(receiveResult.ReceiveBuffer, 0);
                    }

                    base.BeginReceive(receiveResult.ReceiveBuffer.ByteArray,
                                      receiveResult.ReceiveBuffer.Position + receiveResult.BytesReceived,
                                      receiveResult.ReceiveBuffer.NumberRemaining - receiveResult.BytesReceived,
                                      receiveResult.ReceiveFlags,
                                      new AsyncCallback(OnReceive),
                                      receiveResult);
                }

                // There were other errors
                else if (decryptResult < 0)
                {
                    throw ExceptionHelper.Create(typeof(XMSException),
                                                 "ERROR_DECRYPT_MSG_XMSCS0041",
                                                 new object[] { decryptResult },
                                                 tc.NLSHelper,
                                                 this);
                }

                // Otherwise decryptResult >= 0.
                // We've decrypted some bytes. We may not be able to give all these decrypted bytes to the callers buffer.
                else
                {
                    // Number of bytes decrypted.
                    int byteslen = decryptResult;

                    if (byteslen > 0)
                    {
                        // Copy as much data as we can into the callers buffer
                        int numBytesGiven = (receiveResult.CallersReceiveBuffer.NumberRemaining > byteslen ? byteslen : receiveResult.CallersReceiveBuffer.NumberRemaining);
                        int numBytesCopiedToCaller = byteslen - numBytesGiven;

                        Array.Copy(receiveResult.ReceiveBuffer.ByteArray,
                                   decryptPosition,
                                   receiveResult.CallersReceiveBuffer.ByteArray,
                                   receiveResult.CallersReceiveBuffer.Position,
                                   numBytesGiven);

                        receiveResult.BytesReceived = numBytesGiven;

                        // If we had extra bytes from this particular decrypt, set them as 'Receieved but not yet decyrpted' so
                        // they will be taken from here the next time a receive method is invoked.
                        if (numBytesCopiedToCaller > 0)
                        {
                            receiveResult.ReceiveBuffer.Position = decryptPosition + numBytesGiven;

                            // If we didn't have to allocate the buffer, the callers buffer is big enough to
                            // hold the encrypted record, and we have some spare bytes.
                            // Allocate a buffer and and copy these bytes into it, so we can use them in the
                            // next receive without ovewriting the callers buffer.
                            if (receiveResult.CallersReceiveBuffer == receiveResult.ReceiveBuffer)
                            {
                                receivedBuffer = AllocateBuffer(receiveResult.ReceiveBuffer, numBytesCopiedToCaller);
                            }
                            // Otherwise we already have a received buffer with the spare bytes and we can use it in the next receive without
                            // ovewriting the callers buffer.
                            else
                            {
                                receivedBuffer = receiveResult.ReceiveBuffer;
                            }

                            receivedBuffer.Limit = receivedBuffer.Position + numBytesCopiedToCaller;
                        }
                    }

                    // Read operation is complete.
                    StartNextReceive();
                    receiveResult.Set();
                }
            }
            catch (Exception e)
            {
                receiveResult.Exception = e;
                StartNextReceive();
                receiveResult.Set();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "OnReceive");
        }

        IByteBuffer AllocateBuffer(IByteBuffer buf,
                                   int minSize)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "AllocateBuffer");

            int size = minSize > BUFFER_SIZE ? minSize : BUFFER_SIZE;

            IByteBuffer retbuf = buf;
            if (buf == null)
            {
                retbuf = ByteBufferFactory.Instance.Make(size);
            }
            else
            {
                retbuf = ByteBufferFactory.Instance.Make(buf.NumberRemaining + size);

                // Copy any existing encrypted bytes to the new buffer.
                if (buf.NumberRemaining > 0)
                {
                    Array.Copy(buf.ByteArray,
                               buf.Position,
                               retbuf.ByteArray,
                               0,
                               buf.NumberRemaining);
                }

                retbuf.Position = 0;
                retbuf.Limit = buf.NumberRemaining + size;
            }
            if (tc.EntryEnabled)
                Tr.Exit(tc, "AllocateBuffer");

            return retbuf;
        }

        /// <summary>
        /// Ends a pending asynchronous read.
        /// </summary>
        /// <param name="_asyncResult">The IAsyncResult that stores state information and any user defined data for this asynchronous operation.</param>
        /// <returns>The number of bytes read.</returns>
        public int EndReceive(IAsyncResult _asyncResult)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "EndReceive");

            int numBytesRead;

            // TCP/IP
            if (secureProtocolType == SecureProtocolType.None)
                numBytesRead = base.EndReceive(_asyncResult);
            else
            {
                AsyncResult asyncResult = (AsyncResult)_asyncResult;

                if (asyncResult == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: asyncResult");
                    throw new ArgumentNullException("asyncResult");
                }

                if (!asyncResult.IsCompleted)
                    asyncResult.WaitOne();

                if (asyncResult.Exception != null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing: asyncResult.Exception: " + asyncResult.Exception.Message);
                    throw asyncResult.Exception;
                }

                numBytesRead = asyncResult.BytesReceived;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "EndReceive");

            return numBytesRead;
        }

        /// <summary>
        /// Receives data from a bound Socket into a receive buffer.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <returns>The number of bytes received.</returns>
        public int Receive(byte[] buffer)
        {
            return Receive(buffer, 0, buffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Receives the specified number of bytes from a bound Socket into the specified offset position
        /// of the receive buffer, using the specified SocketFlags.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="socketFlags">Specified using a bitwise combination of the SocketFlags values</param>
        /// <returns>The number of bytes received.</returns>
        public int Receive(byte[] buffer, SocketFlags socketFlags)
        {
            return Receive(buffer, 0, buffer.Length, socketFlags);
        }

        /// <summary>
        /// Receives the specified number of bytes from a bound Socket into the specified offset position
        /// of the receive buffer, using the specified SocketFlags.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="socketFlags">Specified using a bitwise combination of the SocketFlags values</param>
        /// <returns>The number of bytes received.</returns>
        public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return Receive(buffer, 0, size, socketFlags);
        }

        /// <summary>
        /// Receives the specified number of bytes from a bound Socket into the specified offset position
        /// of the receive buffer, using the specified SocketFlags.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="offset">The offset within the supplied buffer.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="socketFlags">Specified using a bitwise combination of the SocketFlags values</param>
        /// <returns>The number of bytes received.</returns>
        public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Receive");

            int bytesRead = EndReceive(BeginReceive(buffer, offset, size, socketFlags, null, null));

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Receive");

            return bytesRead;
        }

        /// <summary>
        /// Begins to asynchronously send data to a connected Socket object.
        /// </summary>
        /// <param name="buffer">The buffer to use for receive operations.</param>
        /// <param name="offset">The offset within the supplied buffer.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
        /// <param name="state">A user-defined object containing information about the receive operation.</param>
        /// <returns>An IAsyncResult that references the asynchronous send.</returns>
        public IAsyncResult BeginSend(byte[] buffer,
                                      int offset,
                                      int size,
                                      SocketFlags socketFlags,
                                      AsyncCallback callback,
                                      object state)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "BeginSend");

            IAsyncResult asyncResult;

            // Straight TCP/IP. Just call the base socket implementation.
            if (secureProtocolType == SecureProtocolType.None)
                asyncResult = base.BeginSend(buffer,
                                             offset,
                                             size,
                                             socketFlags,
                                             callback,
                                             state);
            else
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                // Check buffer offset legal.
                if (offset < 0 || offset > buffer.Length)
                {
                    throw ExceptionHelper.Create(typeof(ArgumentOutOfRangeException),
                                                 "VALUE_OUT_OF_RANGE_CWSCS0040",
                                                 new object[] { "offset", offset, 0, buffer.Length },
                                                 tc.NLSHelper,
                                                 this);
                }

                // Check length legal.
                if (size < 0 || size > (buffer.Length - offset))
                {
                    throw ExceptionHelper.Create(typeof(ArgumentOutOfRangeException),
                                                 "VALUE_OUT_OF_RANGE_CWSCS0040",
                                                 new object[] { "size", size, 0, (buffer.Length - offset) },
                                                 tc.NLSHelper,
                                                 this);
                }

                asyncResult = new AsyncResult(callback, state);
                AsyncResult sendResult = (AsyncResult)asyncResult;

                try
                {
                    byte[] writeBuffer = new byte[size];
                    Array.Copy(buffer, offset, writeBuffer, 0, size);

                    IByteBuffer[] encryptedBuffers = sslWrapper.EncryptMessage(writeBuffer,
                                                                               0,
                                                                               size);

                    sendResult.SendCount = encryptedBuffers.Length;
                    sendResult.BytesTotalUserDataToSend = size;

                    for (int i = 0; i < encryptedBuffers.Length; i++)
                        base.BeginSend(encryptedBuffers[i].ByteArray,
                                       encryptedBuffers[i].Position,
                                       encryptedBuffers[i].NumberRemaining,
                                       socketFlags,
                                       new AsyncCallback(OnSend),
                                       sendResult);
                }
                catch (Exception e)
                {
                    FFDCFilter.ProcessException(e, "IBM.XMS.Comms.SSL.SecureSocket.OnSend", "XMS_SSL_3");
                    sendResult.Exception = e;
                    sendResult.Set();
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "BeginSend");

            return asyncResult;
        }

        void OnSend(IAsyncResult result)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "OnSend");

            AsyncResult sendResult = (AsyncResult)result.AsyncState;

            try
            {
                //
                // Total SSL bytes sent.
                //
                sendResult.BytesSent += base.EndSend(result);

                // If last task, set the async object
                sendResult.SendCount -= 1;
                if (sendResult.SendCount == 0)
                    sendResult.Set();
            }
            catch (Exception e)
            {
                sendResult.Exception = e;
                sendResult.Set();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "OnSend");
        }

        /// <summary>
        /// Ends a pending asynchronous send.
        /// </summary>
        /// <param name="_asyncResult">The IAsyncResult that stores state information and any user defined data for this asynchronous operation.</param>
        /// <returns>The number of bytes sent.</returns>
        public int EndSend(IAsyncResult _asyncResult)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "EndSend");

            int numBytesSent;

            // TCP/IP
            if (secureProtocolType == SecureProtocolType.None)
                numBytesSent = base.EndSend(_asyncResult);
            else
            {
                AsyncResult asyncResult = (AsyncResult)_asyncResult;

                if (asyncResult == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing ArgumentNullException: asyncResult");

                    throw new ArgumentNullException("asyncResult");
                }

                if (!asyncResult.IsCompleted)
                    asyncResult.WaitOne();

                if (asyncResult.Exception != null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Throwing: asyncResult.Exception: " + asyncResult.Exception.Message);

                    throw asyncResult.Exception;
                }

                // The number of user data bytes is returned rather than the
                // number of encrypted bytes sent.
                numBytesSent = asyncResult.BytesTotalUserDataToSend;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "EndSend");

            return numBytesSent;
        }
        #endregion

        #region Method overrides/overloads
        /// <summary>
        /// Sends data to a connected Socket.
        /// </summary>
        /// <param name="buffer">The buffer to use for send operations.</param>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public int Send(byte[] buffer)
        {
            return Send(buffer, 0, buffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Sends data to a connected Socket.
        /// </summary>
        /// <param name="buffer">The buffer to use for send operations.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public int Send(byte[] buffer, SocketFlags socketFlags)
        {
            return Send(buffer, 0, buffer.Length, socketFlags);
        }

        /// <summary>
        /// Sends data to a connected Socket.
        /// </summary>
        /// <param name="buffer">The buffer to use for send operations.</param>
        /// <param name="size">The number of bytes to send to the socket.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public int Send(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return Send(buffer, 0, size, socketFlags);
        }

        /// <summary>
        /// Sends data to a connected Socket.
        /// </summary>
        /// <param name="buffer">The buffer to use for send operations.</param>
        /// <param name="offset">The offset within the supplied buffer.</param>
        /// <param name="size">The number of bytes to send to the socket.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Send");

            int bytesSent = EndSend(BeginSend(buffer, offset, size, socketFlags, null, null));

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Send");

            return bytesSent;
        }

        /// <summary>
        /// Closes the Socket connection.
        /// </summary>
        public void Close()
        {
            bool doClose = false;

            lock (this)
            {
                if (!isClosed)
                    doClose = true;
                isClosed = true;
            }

            if (doClose)
            {
                // Close the handles associated with the SSL wrapper.
                sslWrapper.DeleteContext();

                // Close the connection.
                base.Close();
            }
        }

        /// <summary>
        /// Release the resources used by the instance of the Socket class.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources;
        /// false to release unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (sslWrapper != null)
            {
                bool doClose = false;

                lock (this)
                {
                    if (!isClosed)
                        doClose = true;
                    isClosed = true;
                }

                // Close the handles associated with the SSL wrapper.
                if (doClose)
                    sslWrapper.DeleteContext();
            }

            // Close the connection.
            base.Dispose(disposing);
        }
        #endregion
    }
}
