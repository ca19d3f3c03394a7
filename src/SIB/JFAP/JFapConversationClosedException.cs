/*
 * Conversation-closed error derived from SIConnectionDroppedException; its constructors only
 * forward the message and inner exception.
 */
using System;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
{
	internal class JFapConversationClosedException : SIConnectionDroppedException
	{
		public JFapConversationClosedException()
		{
		}

		public JFapConversationClosedException(String msg) : base(msg) 
		{
		}

		public JFapConversationClosedException(Exception t) : base(t)
		{
		}

		public JFapConversationClosedException(String msg, Exception t) : base(msg, t)
		{
		}
	}
}
