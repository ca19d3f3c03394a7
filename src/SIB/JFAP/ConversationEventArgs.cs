/*
 * Event data carrying the conversation that a JFAP event concerns.
 */
using System;

namespace IBM.XMS.SIB.JFAP
{
	internal class ConversationEventArgs : EventArgs 
	{
		public readonly IConversation conversation;
		public ConversationEventArgs(IConversation conversation) : base()
		{
			this.conversation = conversation;
		}
	}
}
