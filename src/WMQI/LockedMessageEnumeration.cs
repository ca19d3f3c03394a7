/*
 * Presents one message as a locked-message cursor holding at most one entry. messageRead acts as
 * the cursor: NextLocked returns the message once, and ResetCursor allows it to be read again.
 * After either delete nulls the message, NextLocked returns null.
 */
using IBM.XMS.Core;

namespace IBM.XMS.WMQI
{
	internal class LockedMessageEnumeration : ILockedMessageEnumeration
	{
		IConsumerSession consumerSession;
		RTTMessage message;
		bool messageRead = false;

		internal LockedMessageEnumeration(IConsumerSession consumerSession, RTTMessage message)
		{
			this.consumerSession = consumerSession;
			this.message = message;
		}

		//Interface Methods
		public void DeleteCurrent(ISITransaction transaction)
		{
			message = null;
		}

		public void UnlockCurrent()
		{
		}

		public void DeleteSeen(ISITransaction transaction)
		{
			if (messageRead)
			{
				message = null;
			}
		}

		//Interface Properties
		public int RemainingMessageCount
		{
			get { return (messageRead ? 0 : 1); }
		}

		public bool HasNext
		{
			get { return (!messageRead); }
		}

		public IConsumerSession ConsumerSession
		{
			get { return consumerSession; }
		}

		public void ResetCursor()
		{
			messageRead = false;
		}

		public ISIBusMessage NextLocked()
		{
			RTTMessage returnMessage = null;

			if (!messageRead)
			{
				messageRead = true;
				returnMessage = message;
			}

			// The underlying bus message is unwrapped from the RTTMessage, and null is returned if
			// already read or deleted.
			return returnMessage == null ? null : returnMessage.wmqiMessage;
		}
	}
}
