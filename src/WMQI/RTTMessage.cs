using System;
using IBM.XMS.Match;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Core;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Carries an incoming message through matching, with the connection, consumer and subscription
	/// it is routed to.
	/// </summary>
	internal class RTTMessage : IMatchSpaceKey
	{
		internal IWmqiMessage wmqiMessage; // The underlying message..
		internal ISICoreConnection connection; // Connection this is delivered to.
		internal ConsumerSession consumer; // Consumer session it is routed to.
		internal Boolean disposable = false; // Can release the buffer.
		internal SubscriptionInfo subInfo; // Who to send it to.
		internal Boolean targetted = false; // Is it a targeted [no-selector] message?

		/// <summary>
		/// Wraps an incoming message for matching.
		/// </summary>
		/// <param name="wmqiMessage">The underlying message.</param>

		internal RTTMessage(IWmqiMessage wmqiMessage)
		{
			this.wmqiMessage = wmqiMessage;
		}

		/// <summary>
		/// Get the value of the user property requested.
		/// Implements the IMatchSpaceKey interface.
		/// </summary>
		/// <param name="id">The comms id object to restrict values.</param>
		/// <param name="ignoreType">If true, ignore the id type.</param>
		public Object GetIdentifierValue(Identifier id, Boolean ignoreType)
		{
			// Must check if we have a Jms message.
			if (!(wmqiMessage is IJsJmsMessage))
			{
				// Messages that are not JMS messages have no user properties to match.
				return null;
			}

			// Look for the property by value, first - then check the type
			IJsJmsMessage jsJmsMessage = (IJsJmsMessage)wmqiMessage;
			String idName = id.Name;
			Object result;
			result = jsJmsMessage.GetUserProperty(idName);
			// With ignoreType the raw value is returned, and an absent property stays null without
			// a type check.
			if (result != null && (!ignoreType))
				result = TypeCheck(result, id.Type);
			return result;
		}

		/// <summary>
		/// Returns the value when it fits the identifier type, otherwise null, so a property of the
		/// wrong type acts as absent.
		/// </summary>
		private Object TypeCheck(Object value, int type)
		{
			
			switch (type)
			{
				case 0:
					/* ANY */
					return value;
				case -6:
					/* BOOLEAN */
					if (!(value is Boolean))
						return null;
					break;
				case -5:
					/* STRING */
					if (!(value is String))
						return null;
					break;
				// Any other type id accepts every value type that is IConvertible, Boolean
				// included, without telling numeric types apart.
				default:
					if (!(value is ValueType) || !(value is IConvertible))
						return null;
					break;
			}
			return value;
		}

	} // End of internal class RTTMessage
} // End of namespace IBM.XMS.WMQI
