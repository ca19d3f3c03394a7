// Stand-in for a SIB messaging engine: the JMS message selectors of its consumers, parsed and evaluated
// against the messages' user properties with the library's IBM.XMS.Match.
using System;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Match;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.WMQI;

namespace IBM.XMS.Stubs
{
    internal static class Selection
    {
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
        // The message's user properties come through RTTMessage, the library's match-space key of a JMS message.
        public static bool Accepts(ISelector selector, IJsMessage message)
        {
            return selector == null || true.Equals(Matching.Evaluator.Eval(selector, new RTTMessage(message as IWmqiMessage),
                                                                           Matching.Instance.CreateEvalCache(), false));
        }
    }
}
