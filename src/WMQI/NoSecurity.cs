using System;
using System.Threading;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// A security implementation for the WMQI client that performs only
	/// the basic handshake, passing the user id and password.
	/// </summary>
	internal class NoSecurity : Security
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(NoSecurity), "XmsWmqi", "IBM.XMS.CWSWIMessages");
		private static readonly NLSHelper nls = tc.NLSHelper;
		private static readonly byte[] HELLO = { 0x00, 0x01, 0xde, 0xed, 0x58, 0x48, 0x00, 0x02, 0x00, 0x63, 0x00, 0x43 };
		private static readonly byte[] REPLY = { 0x00, 0x01, 0xde, 0xed, 0x00, 0x55 };
		private const int HELLO_REPLY_1 = 0x1deed;
		private IByteBufferFactory bufferFactory = ByteBufferFactory.Instance;

		internal NoSecurity() { /* Default, empty constructor */ }

		/// <summary>
		/// Reads one length-prefixed string: a 2-byte length, then that many bytes. When length
		/// plus prefix exceeds the buffer's capacity, a new buffer is made and the length written
		/// back into it, so the decode from position 0 still sees the prefix. The caller's buffer
		/// is not replaced.
		/// </summary>
		private String ReceiveString(IConversation conversation, IByteBuffer buf)
		{
			buf.Position = 0;
			buf.Limit = 2;
			conversation.Receive(buf, 0, 2);
			short rl = buf.ReadShort();

			if (rl + 2 > buf.Capacity)
			{
				buf = bufferFactory.Make(rl + 2);
				buf.WriteShort(rl);
			}
			buf.Limit = rl + 2;
			conversation.Receive(buf, 2, rl);
			buf.Rewind();
			CommsString response = new CommsString(buf);
			return response.String;
		}

		public void AuthTimeout(object conversation) 
		{
			((IConversation)conversation).Close();
		}

		/// <summary>
		/// Authorize as a valid user.
		/// </summary>
		public int Authorize(IConversation conversation, Credentials credentials, long timeout)
		{
			if ( tc.EntryEnabled ) Tr.Entry(tc, "Authorize");

			// Close the conversation if this processing takes too long.
			Timer timer = new Timer(new TimerCallback(AuthTimeout), conversation, timeout, Timeout.Infinite);

			// Send the initial message and verify the response
			IByteBuffer dest1Buf = bufferFactory.Make(6);
			conversation.RequestReplyExchange(
				bufferFactory.Make(HELLO), dest1Buf);
			int fmid = dest1Buf.ReadInt();

			if(fmid != HELLO_REPLY_1)
			{
				throw new SINotAuthorizedException(nls.FormatResString("NOT_AUTH_CWSWI0070", new Object[] { HELLO_REPLY_1, fmid }));
			}

			short format = dest1Buf.ReadShort();

			//'c' or 'C'
			if(format != 0x63 && format != 0x43)
			{
				throw new SINotAuthorizedException(nls.FormatResString("NOT_AUTH_CWSWI0070", new Object[] { "C", format } ));
			}

			// Build the reply message with the credentials and send it
			CommsString u = new CommsString(credentials.UserId);
			CommsString p = new CommsString(credentials.Password);
			CommsString ver = new CommsString("[release=1.2]");

			IByteBuffer dest2Buf = bufferFactory.Make(REPLY.Length +
				u.EncodingLength + p.EncodingLength +
				ver.EncodingLength);
			dest2Buf.Write(REPLY);
			u.Encode(dest2Buf);
			p.Encode(dest2Buf);
			ver.Encode(dest2Buf);
			// Flip sets the limit to the bytes written and the position to zero, so the whole
			// reply is sent.
			dest2Buf.Flip();
			// Rewound so the second reply is read from the start of the same six bytes.
			dest1Buf.Rewind();
			conversation.RequestReplyExchange(dest2Buf, dest1Buf);

			// Verify the response
			fmid = dest1Buf.ReadInt();
			if(fmid != HELLO_REPLY_1)
			{
				throw new SINotAuthorizedException(nls.FormatResString("NOT_AUTH_CWSWI0070", new Object[] { HELLO_REPLY_1, fmid }));
			}

			format = dest1Buf.ReadShort();

			//'o' or 'O'
			if(format != 0x6f && format != 0x4f)
			{
				throw new SINotAuthorizedException(nls.FormatResString("NOT_AUTH_CWSWI0070", new Object[] { "C", format} ));
			}
			// Both replies are verified, so the timeout no longer applies.
			timer.Dispose();

			// Major is packed in the high 16 bits and minor in the low: 0x10000 is 1.0, and
			// "[release=1.2]" gives (1 << 16) | 2 = 0x10002.
			int remoteApiVersion = 0x10000;
 
			// Only the lowercase reply carries version strings; the uppercase one keeps 1.0.
			if (format == 0x6f)
			{
				// Skip the first string; the second one carries the remote release.
				ReceiveString(conversation, dest2Buf);
				String remoteVersion = ReceiveString(conversation, dest2Buf);
				int r1 = remoteVersion.IndexOf("[release=");
				if (r1 < 0) return 0x10000; // if not found, return what we know it as
				r1 += ("[release=").Length;
				// The major number must end at '.' and the minor at ']', and the text between must
				// parse as an int.
				int r2 = remoteVersion.IndexOf('.',r1);
				int rmaj = System.Convert.ToInt32(remoteVersion.Substring (r1, r2-r1));
				r1 = r2+1;
				r2 = remoteVersion.IndexOf (']', r1);
				int rmin = System.Convert.ToInt32(remoteVersion.Substring (r1, r2-r1));
				remoteApiVersion = (rmaj << 16) | rmin;
			}
			if ( tc.EntryEnabled ) Tr.Exit(tc, "Authorize", remoteApiVersion);
			return remoteApiVersion;
		}
	} // End internal class NoSecurity

} // End namespace IBM.XMS.WMQI
