using System;
using System.Net.Sockets;

using IBM.XMS;
using IBM.XMS.Util;

using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// Provides Secure Sockets Layer services.
	/// </summary>
	class SSL
	{
	// Trace
		static TraceComponent tc = Tr.Register(typeof(SSL), "XmsSSL", "IBM.XMS.XMSCSMessages");

		/// <summary>
		/// Runs once, when the type is loaded; the identification string is logged only if debug
		/// tracing is on.
		/// </summary>
		static SSL()
		{
			if(tc.DebugEnabled)
			{
				Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Ssl/SSL.cs, netClient, nn00 1.11");
			}
		}

	// State
		SecHandle context;
		/// <summary>
		/// Filled by Crypt.GetClientCredentials at the start of each ClientHandshake and reused by
		/// every handshake loop call.
		/// </summary>
		SecHandle clientCred;

		/// <summary>
		/// Starting size of the handshake receive buffer; the loop doubles it whenever it fills
		/// before a record is complete.
		/// </summary>
		const int INIT_BUFFER_SIZE = 4096;

		/// <summary>
		/// Bytes that followed the final handshake record, copied into managed memory; empty when
		/// none arrived.
		/// </summary>
		ManagedSecBuffer extraData;
		/// <summary>
		/// Queried only after the handshake succeeds. EncryptMessage divides by cbMaximumMessage,
		/// so it must not run before ClientHandshake completes.
		/// </summary>
		SecPkgContext_StreamSizes streamSizes;

		Crypt crypt;
		SSLProperties sslProps;

	// Constructors
		internal SSL(SSLProperties sslProps)
		{
			this.crypt = new Crypt(this, sslProps);
			this.sslProps = sslProps;
		}

	/// <summary>
	///	Property to return the context of the SSL connection.
	/// </summary>
		internal SecHandle Context
		{
			// Returns a copy of the handle that refers to the same native context.
			get { return context; }
		}

		/// <summary>
		/// Decrypts the buffer supplied using the context.
		/// </summary>
		/// <param name="socket">the socket</param>
		/// <param name="buffer"> the message to be decrypted</param>
		/// <param name="offset">the starting index at which the buffer was passed</param>
		/// <param name="size">the number of bytes to be carried forward</param>
		/// <param name="extraData">any extra data that was not part of this decrypted message</param>
		/// <returns> number of bytes successfully decrypted</returns>
		public int DecryptMessage(Socket socket, byte[] buffer,ref int offset,int size, ref IByteBuffer extraData)
		{
			const uint SEC_E_OK = 0x00000000;
			const uint SEC_I_RENEGOTIATE = 0x00090321;
			// entry information.
			if(tc.EntryEnabled)
			{
				Tr.Entry(tc, "DecryptMessage");
			}
			// buffer information
			if(tc.DebugEnabled)
			{
				Tr.Debug(tc, "decrypt ", buffer, offset, size);
			}

			// Build descriptions to hold the encrypted data.
			SecBufferDesc message = new SecBufferDesc();
			message.ulVersion = SSPIConstants.SECBUFFER_VERSION;
			// Decryption happens in place: slot 0 holds the record, and slots 1 to 3 come back
			// typed as header, data, trailer or extra.
			message.cBuffers = 4;
			SecBuffer[] secBuffers = new SecBuffer[4];
			secBuffers[0].cbBuffer = (uint)size;
			secBuffers[0].bufferType = SSPIConstants.SECBUFFER_DATA;
			// The buffer stays pinned until gch.Free below, because the returned pointers point
			// inside it.
			GCHandle gch = PinnedArray(buffer, offset, ref secBuffers[0].pvBuffer);
			secBuffers[1].bufferType = SSPIConstants.SECBUFFER_EMPTY;
			secBuffers[2].bufferType = SSPIConstants.SECBUFFER_EMPTY;
			secBuffers[3].bufferType = SSPIConstants.SECBUFFER_EMPTY;
			GCHandle gchD = PinnedArray(secBuffers, 0, ref message.pBuffers);

			// Save pointer of the original data for later calculation of the offset.
			IntPtr oldSecBufferPtr = secBuffers[0].pvBuffer;

			if(tc.DebugEnabled)
			{
				Tr.Bytes(tc, buffer,offset,size,"Encrypted message received");
			}
			// Decrypt the message
			extraData = null;
			uint ret = SSPI.DecryptMessage(ref context, ref message, 0, IntPtr.Zero);
			if(tc.DebugEnabled)
			{
				Tr.Debug(tc, "DecryptMessage returned " + ret);
			}
			// distill extra data
			int returnSize = (int)ret;
			// On any status other than SEC_E_OK, returnSize keeps the status code cast to int.
			if (ret == SEC_E_OK)
			{
				int decryptedSize = 0;
				int decryptedOffset = 0;
				for(int i=1; i<4; i++) 
				{
					if(secBuffers[i].bufferType == SSPIConstants.SECBUFFER_DATA) 
					{
						// The plaintext lies inside the input, so its start is a pointer
						// difference. For example, data starting 5 bytes past oldSecBufferPtr
						// moves offset from 10 to 15.
						decryptedOffset = (int)(((IntPtr)secBuffers[i].pvBuffer).ToInt64() - oldSecBufferPtr.ToInt64());
						decryptedSize = (int)secBuffers[i].cbBuffer;
					}
					if(secBuffers[i].bufferType == SSPIConstants.SECBUFFER_EXTRA) 
					{
						// Extra bytes belong to the next record; they are copied out now, while
						// buffer is still pinned.
						extraData = ByteBufferFactory.Instance.Make((int)secBuffers[i].cbBuffer);
						Marshal.Copy(secBuffers[i].pvBuffer,extraData.ByteArray, 0,(int)secBuffers[i].cbBuffer);
						if(tc.DebugEnabled)
						{
							Tr.Debug(tc, "Received " + secBuffers[i].cbBuffer + " bytes of extra data");
						}
					}
				}
				// offset is passed by ref, so the caller learns where the plaintext begins; the
				// return value is its length.
				offset = offset + decryptedOffset;
				returnSize = decryptedSize;
				if(tc.DebugEnabled)
				{
                    Tr.Bytes(tc, buffer, offset, decryptedSize, "Decrypted message");
				}
			}

			// Cleanup
			gchD.Free();
			// Both handles are released before any renegotiation, so the recursive call pins the
			// buffers again.
			gch.Free();
			// If the server requested a renegotiation.
			if (ret == SEC_I_RENEGOTIATE)
			{
				if(tc.DebugEnabled)
				{
					Tr.Debug(tc, "Server has requested to renegotiate.");
				}
				// With doRead false, the first loop pass calls InitializeSecurityContextW without
				// reading the socket. Afterwards the same range is decrypted again.
				ClientHandshakeLoop(socket, context, false);
				return DecryptMessage(socket, buffer, ref offset, size, ref extraData);
			}
            // leaving routine
            if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "DecryptMessage");
			}
			return returnSize;
		}
    	

        /// <summary>
        /// Encrypts the buffer supplied using the context.
        /// </summary>
        /// <param name="buffer"> the message to be encrypted</param>
        /// <param name="offset">the starting index in the buffer</param>
        /// <param name="size">the number of bytes to be carried forward</param>
        /// <returns> the encrypted buffer</returns>
        public IByteBuffer[] EncryptMessage(byte[] buffer, int offset, int size)
        {
            // entry information.
            if(tc.EntryEnabled)
            {
                Tr.Entry(tc, "EncryptMessage");
            }
    	
            // Packet count: with cbMaximumMessage 16384, size 0 or 16384 gives 1 and 16385 gives
            // 2. Empty input still yields one packet.
            int packageCount = Math.Max(0, size - 1)/(int)streamSizes.cbMaximumMessage + 1;
    	
            int nextOffset = offset;
            int bytesRemaining = size;

            IByteBufferFactory bufferFactory = ByteBufferFactory.Instance;
    	
            // Three slots per packet, in the order header, payload, trailer.
            IByteBuffer[] returnBuffers = new IByteBuffer[3 * packageCount];
    	
            for(int currentPacket=0; currentPacket<packageCount; currentPacket++)
            {
                // Only the last packet can be shorter than cbMaximumMessage.
                int bytesInPacket = Math.Min(bytesRemaining, (int)streamSizes.cbMaximumMessage);

                byte[] encryptHeader = new byte[streamSizes.cbHeader];
                byte[] encryptTrail = new byte[streamSizes.cbTrailer];

                SecBufferDesc message = new SecBufferDesc();
                SecBuffer[] secBuffers = new SecBuffer[4];

                // Prepare to make the call
                // header
                GCHandle gch = PinnedArray(encryptHeader, 0, ref secBuffers[0].pvBuffer);
                secBuffers[0].cbBuffer = streamSizes.cbHeader;
                secBuffers[0].bufferType = SSPIConstants.SECBUFFER_STREAM_HEADER;
                // payload
                GCHandle gch2 = PinnedArray(buffer, nextOffset, ref secBuffers[1].pvBuffer);
                // The payload is encrypted in place inside the caller's buffer at nextOffset.
                secBuffers[1].cbBuffer = (uint)bytesInPacket;
                secBuffers[1].bufferType = SSPIConstants.SECBUFFER_DATA;
                // trailer
                GCHandle gch3 = PinnedArray(encryptTrail, 0, ref secBuffers[2].pvBuffer);
                secBuffers[2].cbBuffer = streamSizes.cbTrailer;
                secBuffers[2].bufferType = SSPIConstants.SECBUFFER_STREAM_TRAILER;
                secBuffers[3].bufferType = SSPIConstants.SECBUFFER_EMPTY;
                message.ulVersion = SSPIConstants.SECBUFFER_VERSION;
                message.cBuffers = 4;
                message.pBuffers = IntPtr.Zero;
                // Assign.
                GCHandle gchD = PinnedArray(secBuffers, 0, ref message.pBuffers);


                // Encrypt the previously sent data.
                uint ret = SSPI.EncryptMessage(ref context, 0, ref message, 0);
                if(tc.DebugEnabled)
                {
                    Tr.Debug(tc, "EncryptMessage returned " + ret);
                }
                // Create buffer answers
                int index = currentPacket * 3;
                // Lengths are read from the buffers after the call, which reflect what was
                // actually written.
                returnBuffers[index + 0] = bufferFactory.Make(encryptHeader,0,(int)secBuffers[0].cbBuffer);
                // The payload entry is built from the caller's buffer, which now holds the
                // encrypted bytes.
                returnBuffers[index + 1] = bufferFactory.Make(buffer,nextOffset,(int)secBuffers[1].cbBuffer);
                returnBuffers[index + 2] = bufferFactory.Make(encryptTrail,0,(int)secBuffers[2].cbBuffer);
    			
                // Cleanup.
                gchD.Free();
                // Handles are freed only after the pointed-to data has been read back.
                gch.Free();
                gch2.Free();
                gch3.Free();

                // next packet
                nextOffset += bytesInPacket;
                bytesRemaining -= bytesInPacket;

            }

            // leaving routine
            if(tc.EntryEnabled)
            {
                Tr.Exit(tc, "EncryptMessage");
            }

            return returnBuffers;
        }
    

		/// <summary>
		///  Performs the handshake on the client end.
		/// </summary>
		/// <param name="socket">the Socket</param>
		public void ClientHandshake(Socket socket)
		{
        	const uint SEC_E_ALGORITHM_MISMATCH = 0x80090331;
			// entry information.
			if(tc.EntryEnabled)
			{
				Tr.Entry(tc, "ClientHandshake");
			}

			// Build local output information
			// SEC_E_ALGORITHM_MISMATCH - The client and server could not negotiate a set of acceptable security settings for the communication.
			// ISC_RET_SEQUENCE_DETECT + ISC_RET_REPLAY_DETECT + ISC_REQ_CONFIDENTIALITY + ISC_RET_EXTENDED_ERROR + ISC_REQ_ALLOCATE_MEMORY + ISC_RET_STREAM
			uint outFlags = 0x0000C11C;
			uint retFlags = 0;
			int timestamp = 0;
			// Credentials are fetched again for every handshake.
			crypt.GetClientCredentials(ref clientCred);
			

			// Make the call

			SecBufferDesc desc = new SecBufferDesc();
			SecBuffer buffer = new SecBuffer();
			// Each handshake starts from a fresh context handle, which the first call fills in.
			context = new SecHandle();
            buffer.cbBuffer = 0;
			buffer.bufferType = SSPIConstants.SECBUFFER_TOKEN;
			buffer.pvBuffer = IntPtr.Zero;		
            // This is native memory; PtrToStructure below reads it back and frees it, so the two
            // calls must stay paired.
            IntPtr pBuffer = StructureToPtr(buffer);
            desc.ulVersion = SSPIConstants.SECBUFFER_VERSION;
            desc.cBuffers = 1;
            desc.pBuffers = pBuffer;
            SecHandle credHandle = clientCred;
			// The first call has no input token and names the server; its output is the opening
			// handshake message.
			uint ret = (uint) SSPI.InitializeSecurityContextW(
				ref credHandle, 
				IntPtr.Zero, 
				sslProps.ServerName,
                outFlags,
				0,
				SSPIConstants.SECURITY_NATIVE_DREP,
				IntPtr.Zero,
				0,
				ref context, 
                ref desc,
				ref retFlags, 
				ref timestamp
				);
            // Native code fills the buffer behind the pointer, marshal it back
            buffer = (SecBuffer) PtrToStructure(pBuffer,buffer);
			if(tc.DebugEnabled)
			{
				Tr.Debug(tc,"InitializeSecurityContextW returned " + ret );
			}
			// Route exceptions
			if (ret == SEC_E_ALGORITHM_MISMATCH)
			{
				throw ExceptionHelper.Create(typeof(XMSException), "SSL_ALGORITHM_NOT_POSSIBLE_XMSCS00085", new object[]{ret}, tc.NLSHelper, this);
			}
			else if ((int)ret < 0)
			{
				// Any status with the high bit set is negative as int and is treated as failure;
				// the mismatch code above gets its own message.
				throw ExceptionHelper.Create(typeof(XMSException), "SSL_INIT_CONTEXT_FAILED_XMSCS00084", new object[]{ret}, tc.NLSHelper, this);
			}

			// Check token validity and send.
			if (buffer.cbBuffer !=0 && buffer.pvBuffer != IntPtr.Zero) 
			{ 
				// The output token was allocated by the security package, so it is released with
				// FreeContextBuffer once sent.
				byte[] message = new byte[buffer.cbBuffer];
				Marshal.Copy(buffer.pvBuffer,message,0,(int)buffer.cbBuffer);
				int bytes = socket.Send(message);
				if(bytes <= 0)
				{
					throw ExceptionHelper.Create(typeof(XMSException), "SEND_DATA_FAILED_XMSCS0080", new object[]{bytes}, tc.NLSHelper, this);
				}
				SSPI.FreeContextBuffer(buffer.pvBuffer);
				buffer.pvBuffer = IntPtr.Zero;
			}
			
			// Finish negotiations.

			ClientHandshakeLoop(socket,context,true);
			// Certificate checks run only after the loop has completed the handshake.
			crypt.ValidateServerCertificate(sslProps.ServerName);
			// leaving routine
			if(tc.EntryEnabled)
			{
				Tr.Exit(tc, "ClientHandshake");
			}
		}


		/// <summary>
		/// Drives InitializeSecurityContextW until it stops asking for more. Here context is the
		/// parameter, which shadows the field. When doRead is false, the first pass skips the
		/// socket read.
		/// </summary>
		private void ClientHandshakeLoop(Socket socket, SecHandle context, bool doRead)
		{
			const uint SEC_E_OK = 0x00000000;
			const uint SEC_I_CONTINUE_NEEDED = 0x00090312;
			const uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318;
			const uint SEC_I_INCOMPLETE_CREDENTIALS = 0x00090320;
			// ISC_RET_SEQUENCE_DETECT + ISC_RET_REPLAY_DETECT + ISC_REQ_CONFIDENTIALITY + ISC_RET_EXTENDED_ERROR + ISC_REQ_ALLOCATE_MEMORY + ISC_RET_STREAM
			uint outFlags = 0x0000C11C;

			// entry information.
			if(tc.EntryEnabled)
			{
				Tr.Entry(tc, "ClientHandshakeLoop");
			}

			// Make initial buffers.
			uint ret;
			byte[] receiveBuffer = new byte[INIT_BUFFER_SIZE];
			int received = 0;
			int transferred = 0;
            uint retFlags = 0;
            int timestamp = 0;
			// SEC_I_CONTINUE_NEEDED - The function completed successfully, and the output buffer contains the next token needed to continue the negotiation. 
			ret = SEC_I_CONTINUE_NEEDED;

			// Loop until ret is no longer an "ok" value.
			while( ret == SEC_I_CONTINUE_NEEDED || ret == SEC_E_INCOMPLETE_MESSAGE || ret == SEC_I_INCOMPLETE_CREDENTIALS)
			{
				// Reads when nothing is buffered or the last record was incomplete; leftover extra
				// data is processed first without a read.
				if(received == 0 || ret == SEC_E_INCOMPLETE_MESSAGE)
				{
					if(doRead){
						if(tc.DebugEnabled)
						{
							Tr.Debug(tc, "Wait for server handshake");
						}
						// A full buffer holding an incomplete record doubles in size, for example
						// 4096 to 8192, so the next receive has room.
						if (received == receiveBuffer.Length)
						{
							Array.Resize(ref receiveBuffer, receiveBuffer.Length * 2);
						}
						// New bytes are appended after those already held, so a partial record is
						// completed in place.
						transferred = socket.Receive(receiveBuffer, received, receiveBuffer.Length-received, SocketFlags.None);
						
						// A return of zero means the peer closed the connection during
						// negotiation.
						if (transferred <= 0)
						{
							throw ExceptionHelper.Create(typeof(XMSException), "RECEIVE_ERROR_DURING_NEGOTIATION_XMSCS0082", new object[]{transferred}, tc.NLSHelper, this);
						}
						received += transferred;
					}
					doRead = true;
				}

				// Convert the received buffer to an unmanaged one
				IntPtr inPtr = IntPtr.Zero;

				SecBufferDesc message = new SecBufferDesc();
				SecBuffer[] SecBuffers = new SecBuffer[2];
                // The array is pinned before its entries are filled; the pinned address stays
                // valid while fields change.
                GCHandle gchD = PinnedArray(SecBuffers, 0, ref inPtr);
                
                // Slot 0 is the input token. Slot 1 may come back as SECBUFFER_EXTRA, counting the
                // unconsumed bytes at the tail of receiveBuffer.
                GCHandle gch = PinnedArray(receiveBuffer, 0, ref SecBuffers[0].pvBuffer);
				SecBuffers[0].cbBuffer = (uint)received;
				SecBuffers[0].bufferType = SSPIConstants.SECBUFFER_TOKEN;

				SecBuffers[1].pvBuffer = IntPtr.Zero;
				SecBuffers[1].cbBuffer = 0;
				SecBuffers[1].bufferType = SSPIConstants.SECBUFFER_EMPTY;

				message.cBuffers = 2;

				message.pBuffers = inPtr;
				message.ulVersion = SSPIConstants.SECBUFFER_VERSION;

				// Set up the remaining stuff.
                SecBuffer buffer = new SecBuffer();

                buffer.cbBuffer = 0;
                buffer.bufferType = SSPIConstants.SECBUFFER_TOKEN;
                buffer.pvBuffer = IntPtr.Zero;
                                
                SecBufferDesc desc = new SecBufferDesc();
                
                IntPtr pBuffer = StructureToPtr(buffer);
                                
                desc.ulVersion = SSPIConstants.SECBUFFER_VERSION;
                desc.cBuffers = 1;
                desc.pBuffers = pBuffer;

				// Continuation calls pass the existing context and no server name.
				ret = SSPI.InitializeSecurityContextW(
					ref clientCred, 
					ref context,
					null,
                    outFlags,
					0,
					SSPIConstants.SECURITY_NATIVE_DREP,
					ref message, 
					0,
					IntPtr.Zero,
                    ref desc, 
					ref retFlags, 
					ref timestamp
					);
                // Native code fills the buffer behind the pointer, marshal it back
                buffer = (SecBuffer) PtrToStructure(pBuffer,buffer);
                if(tc.DebugEnabled)
				{
					Tr.Debug(tc, "Initialize security context returned " + ret);
				}
				// Input handles are freed right after the call; SecBuffers stays readable as
				// managed data.
				gchD.Free();
				gch.Free();
	
	
				// Check token validity and send.
				if ((ret == SEC_E_OK || ret == SEC_I_CONTINUE_NEEDED || (retFlags & SSPIConstants.ISC_RET_EXTENDED_ERROR) != 0)
					&& buffer.cbBuffer != 0 && buffer.pvBuffer  != IntPtr.Zero) 
				{
					// A token is sent on success, on continue, or when extended error is flagged,
					// so an error token still reaches the server.
					byte[] message2 = new byte[buffer.cbBuffer];
                    Marshal.Copy(buffer.pvBuffer,message2,0,(int)buffer.cbBuffer);
					transferred = socket.Send(message2);
					if(transferred <=0)
					{
						throw ExceptionHelper.Create(typeof(XMSException), "SEND_DATA_FAILED_XMSCS0080", new object[]{transferred}, tc.NLSHelper, this);
					}
					if(tc.DebugEnabled)
					{
						Tr.Debug(tc, transferred + " bytes of handshake data sent\n");
					}
					// Free output buffer
					SSPI.FreeContextBuffer(buffer.pvBuffer);
					buffer.pvBuffer = IntPtr.Zero;
				}

				// Check other return types
				if(ret == SEC_E_INCOMPLETE_MESSAGE)
				{
					// Carry on, we've already allocated enough room.
					continue;
				}
				else if(ret == SEC_E_OK)
				{
					if(tc.DebugEnabled)
					{
						Tr.Debug(tc, "Handshake successful");
					}
					// Bytes after the final record are kept for the first decrypt. With 1000 bytes
					// received and 40 extra, they start at 960.
					if(SecBuffers[1].bufferType == SSPIConstants.SECBUFFER_EXTRA){
						byte[] extraDataBuffer = new byte[(int)SecBuffers[1].cbBuffer];
						Array.Copy(receiveBuffer, received - (int)SecBuffers[1].cbBuffer, extraDataBuffer, 0, (int)SecBuffers[1].cbBuffer);
						extraData.cbBuffer = SecBuffers[1].cbBuffer;
						extraData.bufferType = SSPIConstants.SECBUFFER_TOKEN;
						extraData.pvBuffer = extraDataBuffer;
					}
					else
					{
						// Make sure there is none
						extraData.cbBuffer = 0;
						extraData.bufferType = SSPIConstants.SECBUFFER_EMPTY;
						extraData.pvBuffer = null;
					}
					// Store away sream sizes
					streamSizes = new SecPkgContext_StreamSizes();
                    IntPtr pStreamSizes = StructureToPtr(streamSizes);
					// These sizes bound every later EncryptMessage call.
					ret = SSPI.QueryContextAttributes(ref context,SSPIConstants.SECPKG_ATTR_STREAM_SIZES,pStreamSizes);
                    streamSizes = (SecPkgContext_StreamSizes) PtrToStructure(pStreamSizes,streamSizes);
					break;
				}
				else if ( ret == SEC_I_INCOMPLETE_CREDENTIALS)
				{
					throw ExceptionHelper.Create(typeof(XMSException), "CLIENT_AUTH_FAILED_XMSCS00083", null, tc.NLSHelper, this);
				}
				else if ((int)ret < 0)
				{
					throw ExceptionHelper.Create(typeof(XMSException), "SSL_NEGOTIATION_FAILED_XMSCS0081", new object[]{ret}, tc.NLSHelper, this);
				}
				// Do we have extra data?
				if(SecBuffers[1].bufferType == SSPIConstants.SECBUFFER_EXTRA) 
				{
					// The extra data is at the end of the received data.
					if(tc.DebugEnabled)
					{
						Tr.Debug(tc, "Save extra data");
					}
					// The unconsumed tail moves to the front and becomes the whole buffer. Because
					// received is then nonzero, the next pass uses it without reading.
					Array.Copy(receiveBuffer, received - (int)SecBuffers[1].cbBuffer, receiveBuffer, 0, (int)SecBuffers[1].cbBuffer);
					received = (int)SecBuffers[1].cbBuffer;
				}
				else
				{
					// Everything was consumed, so the next pass reads from the socket.
					received = 0;
				}
			}
			// leaving routine
			if(tc.EntryEnabled)
			{
				Tr.Exit(tc, "ClientHandshakeLoop");
			}
		}

	/// <summary>
	/// Closes the SSL connection.
	/// </summary>
		internal void DeleteContext()
		{
			// entry information.
			if(tc.EntryEnabled)
			{
				Tr.Entry(tc, "DeleteContext");
			}
			// Releases the native context; copies of the handle, including those returned by
			// Context, must not be used afterwards.
			SSPI.DeleteSecurityContext(ref context);
			// leaving routine
			if(tc.EntryEnabled)
			{
				Tr.Exit(tc, "DeleteContext");
			}
		}


        /// <summary>
        /// This transforms a structure into a pointer, you are responsible for freeing the pointer.
        /// </summary>
        /// <param name="structure"> the structure to be converted</param>
        /// <returns>allocated pointer for the structure</returns>
        internal IntPtr StructureToPtr(Object structure)
        {
            // Memory comes from AllocHGlobal; the caller must pass it to PtrToStructure or free it
            // with FreeHGlobal.
            IntPtr ptrToStruct = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(structure.GetType()));
            System.Runtime.InteropServices.Marshal.StructureToPtr(structure,ptrToStruct,true /*delete old*/);
            return ptrToStruct;
        }

        /// <summary>
        /// This reads a structure back from a pointer and frees the pointer.
        /// </summary>
        /// <param name="structPtr"> the pointer to the structure to be converted</param>
        /// <param name="oldStructure"> the old structure - used for hints</param>
        /// <returns>the structure read from the pointer</returns>
        internal Object PtrToStructure(IntPtr structPtr, Object oldStructure)
        {
            // The old value only supplies the type; structPtr is invalid once this returns.
            Object newStructure = System.Runtime.InteropServices.Marshal.PtrToStructure(structPtr,oldStructure.GetType());
            System.Runtime.InteropServices.Marshal.FreeHGlobal(structPtr);
            return newStructure;
        }

        /// <summary>
        /// The array stays pinned until the returned handle is freed, and arrPtr is valid only that
        /// long. offset is an element index, not a byte count.
        /// </summary>
        internal GCHandle PinnedArray(Array arr, int offset, ref IntPtr arrPtr)
        {
          GCHandle gch = GCHandle.Alloc(arr,GCHandleType.Pinned);
          arrPtr = Marshal.UnsafeAddrOfPinnedArrayElement(arr,offset);
          return gch;
        }
    }
}
