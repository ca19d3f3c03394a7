using System;
using System.Collections;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Match;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Keeps the registered subscriptions and matches incoming messages
	/// against their parsed topics and selectors.
	/// </summary>
	internal class MinimalMatchMaker
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(MinimalMatchMaker), "XmsWmqi", "IBM.XMS.CWSWIMessages");
		private static readonly NLSHelper nls = tc.NLSHelper;
		/// <summary>
		/// Each instance should have its own MatchSpace.
		/// </summary>
		private IMatchSpace matchSpace;

		/// <summary>
		/// The registered subscriptions; also used to synchronize matching.
		/// </summary>
		private ArrayList consumers = new ArrayList();

		/// <summary>
		/// The root of the identifier tree, the "topic" identifier.
		/// </summary>
		private Identifier rootId;

		/// <summary>
		/// Resolver used when resolving parsed selectors.
		/// </summary>
		private IResolver defaultResolver;

		/// <summary>
		/// Position assigner used when resolving parsed selectors.
		/// </summary>
		private IPositionAssigner positionAssigner;
		private Matching matching = Matching.Instance;

		/// <summary>
		/// Constructor
		/// </summary>
		public MinimalMatchMaker()
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "MinimalMatchMaker");

			// Set up identifier tree root node.
			rootId = matching.CreateIdentifier("topic");
			rootId.Type = 3;        // the default type is 0, which is ANY
			matchSpace = matching.CreateMatchSpace(rootId, /*enableTransform*/ true);

			defaultResolver = matching.CreateMinimalResolver();
			positionAssigner = matching.CreatePositionAssigner();
			defaultResolver.Resolve(rootId, positionAssigner);

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "MinimalMatchMaker");
		}

		/// <summary>
		/// Add a subscription to the MatchSpace trees
		/// </summary>
		/// <param name="topic"></param>
		/// <param name="selector"></param>
		/// <param name="consumer"></param>
		private void AddSubscription(Object[][] topic, ISelector selector, SubscriptionInfo consumer)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "AddSubscription");

			lock (consumers)
			{
				consumer.parsedTopic = topic;
				consumer.parsedSelector = selector;
				consumers.Add(consumer);
			}

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "AddSubscription");
		}

		/// <summary>
		/// Removes the first entry that is this same reference; an unknown consumer is ignored.
		/// </summary>
		public virtual void RemoveSubscription(SubscriptionInfo consumer)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "RemoveSubscription");

			lock (consumers)
			{
				for (int i = 0; i < consumers.Count; i++)
				{
					if ( consumer == consumers[i] )
					{
						consumers.RemoveAt(i);
						break;
					}
				}
			}

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "RemoveSubscription");
		}

		/// <summary>
		/// A null or blank selector means the subscription matches on topic alone. A syntax error
		/// throws before anything is registered.
		/// </summary>
		public virtual void AddMatchTarget(String topicName, String selector, SubscriptionInfo consumer)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "AddMatchTarget", topicName, selector);

			try {
				matchSpace.CheckTopicSyntax(topicName);
			}
			catch(Exception)
			{
				throw new SIDiscriminatorSyntaxException ( nls.FormatResString("TOPIC_INVALID_CWSWI0061", new Object[] { topicName }));
			}

			// Parse the topic
			Object[][] parsedTopic = TopicHandler.ParsePattern(topicName, '+', '#');

			ITransformer transformer = Matching.Transformer;
			ISelector parsedSelector = null;
			
			// Parsing and resolving share the resolver and position assigner, so they run under
			// this lock, separate from the consumers lock.
			lock (this)
			{
				// Parse the selector
				if ((selector != null) && (selector.Trim().Length != 0))
				{
					parsedSelector = matching.PrimeMatchParser(null, selector, false).Selector;
					// If the selector is invalid, throw an exception
					if (parsedSelector.Type == 2)
					{
						throw new SISelectorSyntaxException ( nls.FormatResString("SELECTOR_INVALID_CWSWI0060", new Object[] { selector }));
					}

					// Select the correct Id objects based on either across or within
					parsedSelector = transformer.Resolve(parsedSelector, defaultResolver, positionAssigner);
					// If the selector is invalid, throw an exception
					if (parsedSelector.Type == 2)
					{
						throw new SISelectorSyntaxException ( nls.FormatResString("SELECTOR_INVALID_CWSWI0060", new Object[] { selector }));
					}
				}
			}
			// Add it
			AddSubscription(parsedTopic, parsedSelector, consumer);

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "AddMatchTarget");
		}

		/// <summary>
		/// Returns the discriminator for every identifier it is asked about.
		/// </summary>
		private class DiscriminatorKey : IMatchSpaceKey
		{
			private string discriminator;

			public DiscriminatorKey(String discriminator)
			{
				this.discriminator = discriminator;
			}

			public Object GetIdentifierValue(Identifier id, bool ignoreType)
			{
				// This only interested in the discriminator
				return discriminator;
			}
		}


		/// <summary>
		/// Checks one subscription. A null selector result counts as no match, and a badly
		/// formatted message throws, whereas MatchAndDeliver treats it as no match.
		/// </summary>
		public virtual Boolean DoesThisMatch(ClientConnectionImpl con, SubscriptionInfo subInfo, RTTMessage msg)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "DoesThisMatch");

			lock (consumers)
			{
				// Start by checking the topic
				Object[][] pattern = subInfo.parsedTopic;
				IEvalCache cache = matching.CreateEvalCache();
				
				Boolean result = TopicHandler.TopicMatch(pattern, msg.wmqiMessage.Discriminator, '/');
				
				// If the topic matches, evaluate the selector
				ISelector selector = (ISelector) subInfo.parsedSelector;

				if ((selector != null) && (result == true))
				{
					try
					{
						object evalResult = Matching.Evaluator.Eval(selector, msg, cache, false); // false - don't need to do an initial cache reset
						if (evalResult == null)
						{
							result = false;
						}
						else
						{
							result = (bool)evalResult;
						}
					}
					catch (BadMessageFormatMatchingException qfe)
					{
						throw new SISelectorSyntaxException ( nls.FormatResString("SELECTOR_INVALID_CWSWI0060", new Object[] { qfe.Message }));
					}
				}

				if ( tc.EntryEnabled ) Tr.Exit ( tc, "DoesThisMatch", result);
				return result;
			}
		}

		/// <summary>
		/// Delivers to every matching subscription in registration order. DeliverUntargeted runs
		/// while the consumers lock is held, so adding or removing a subscription waits until
		/// delivery ends.
		/// </summary>
		public virtual void MatchAndDeliver(ClientConnectionImpl con, Boolean persistent, long pubendId, long timestamp, RTTMessage msg)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "MatchAndDeliver");
			lock (consumers)
			{
				// One evaluation cache serves every subscription for this message, and Eval is
				// told not to reset it.
				IEvalCache cache = matching.CreateEvalCache();

				for (int i = 0; i < consumers.Count; i++)
				{
					SubscriptionInfo subInfo = (SubscriptionInfo) consumers[i];
					Boolean result = TopicHandler.TopicMatch(subInfo.parsedTopic, msg.wmqiMessage.Discriminator, '/');

					// If the topic matches, evaluate the selector
					if (result == true)
					{
						ISelector selector = (ISelector) subInfo.parsedSelector;

						if (selector != null)
						{
							try
							{
								object evalResult = Matching.Evaluator.Eval(selector, msg, cache, false); // false - don't need to do an initial cache reset
								if (evalResult == null)
								{
									result = false;
								}
								else
								{
									result = (bool)evalResult;
								}
							}
							catch (BadMessageFormatMatchingException)
							{
								// A badly formatted message only skips this subscription; the loop
								// goes on to the others.
								result = false;
							}
						}
					}

					if (result == true)
					{
						con.DeliverUntargeted(subInfo, msg);
					}
				}
				if ( tc.EntryEnabled ) Tr.Exit ( tc, "MatchAndDeliver");
			}
		}
	} // End internal class MinimalMatchMaker

} // End namespace IBM.XMS.WMQI
