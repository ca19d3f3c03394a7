// Stand-in for a SIB messaging engine: the JMS message selectors of its consumers, parsed and evaluated
// against the messages' user properties with the library's IBM.XMS.Match.
using System;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Match;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.Stubs
{
    internal sealed class Selection : IMatchSpaceKey
    {
        private readonly IJsJmsMessage message_;

        private Selection(IJsJmsMessage message)
        {
            message_ = message;
        }

        public object GetIdentifierValue(Identifier id, bool ignoreType)
        {
            return message_ == null ? null : message_.GetUserProperty(id.Name);
        }

        // The parsed selector of a consumer's criteria, or null when it has none.
        public static ISelector Parse(string selector)
        {
            if (selector == null || selector.Trim().Length == 0)
            {
                return null;
            }
            ISelector parsed = Matching.Instance.PrimeMatchParser(null, selector, false).Selector;
            if (parsed.Type == SelectorConstants.INVALID)
            {
                throw new EngineException(CompletionCode.SelectorSyntaxException, "SELECTOR_INVALID: " + selector);
            }
            return parsed;
        }

        // Whether a message is for a consumer with the selector: a selector that is false or unknown keeps it away.
        public static bool Accepts(ISelector selector, IJsMessage message)
        {
            return selector == null || true.Equals(Matching.Evaluator.Eval(selector, new Selection(message as IJsJmsMessage),
                                                                           Matching.Instance.CreateEvalCache(), false));
        }
    }
}
