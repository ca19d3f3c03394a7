/*
 * Checks the selector language of the matching engine, first in isolation and then through a queue
 * consumer. Parse resolves a root identifier named topic with a minimal resolver and a position
 * assigner, parses the selector, and resolves the parsed tree with those same two objects. Eval
 * then runs Matching.Evaluator against a Properties object that serves named values. A result is
 * true, false or null, where null means unknown, and the assertions compare against those three
 * outcomes. The last test sends five messages to a queue through a selecting consumer and checks
 * that the rest stay for a consumer without a selector.
 */
using System;
using System.Collections.Generic;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Match;
using Xunit;

namespace IBM.XMS.Tests
{
    // Message selectors and topic syntax through Matching.Instance, driven the way MinimalMatchMaker drives it;
    // then a selecting SIB consumer against the messaging-engine stand-in.
    public class MatchTests
    {
        /// <summary>
        /// Shared singleton. Every helper below builds its identifiers, resolvers and caches from
        /// it, so all tests go through the same Matching instance.
        /// </summary>
        private static readonly Matching matching = Matching.Instance;

        // A message's properties; records the type each identifier was asked with.
        private sealed class Properties : IMatchSpaceKey
        {
            /// <summary>
            /// Maps a property name to its value. A name with no entry comes back as null, which
            /// the evaluator treats as an absent property.
            /// </summary>
            private readonly Dictionary<string, object> values_ = new Dictionary<string, object>();
            /// <summary>
            /// Filled as a side effect of evaluation: each identifier the evaluator reads writes
            /// its resolved type here, keyed by name, and the last write wins.
            /// </summary>
            public readonly Dictionary<string, int> Types = new Dictionary<string, int>();

            /// <summary>
            /// Takes names and values in turn, so { "a", 2, "b", 1 } gives a=2 and b=1. A repeated
            /// name keeps its last value, and an array of odd length fails on the missing value.
            /// </summary>
            public Properties(object[] nameValues)
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    values_[(string)nameValues[i]] = nameValues[i + 1];
                }
            }

            /// <summary>
            /// ignoreType is ignored and the raw value is returned, so type mismatches are left to
            /// the evaluator, which yields null for them (see n &gt; 3 with "5").
            /// </summary>
            public object GetIdentifierValue(Identifier id, bool ignoreType)
            {
                Types[id.Name] = id.Type;
                object value;
                values_.TryGetValue(id.Name, out value);
                return value;
            }
        }

        /// <summary>
        /// The topic root identifier is typed TOPIC and resolved against the position assigner
        /// before the selector is parsed. The same resolver and assigner then resolve the
        /// selector's own identifiers.
        /// </summary>
        private static ISelector Parse(string selector)
        {
            Identifier rootId = matching.CreateIdentifier("topic");
            rootId.Type = SelectorConstants.TOPIC;
            IResolver resolver = matching.CreateMinimalResolver();
            IPositionAssigner positionAssigner = matching.CreatePositionAssigner();
            resolver.Resolve(rootId, positionAssigner);
            // The parser reports a syntax error by returning a selector of type INVALID rather
            // than by throwing, which InvalidSelectorsParseToTypeInvalid relies on.
            ISelector parsed = matching.PrimeMatchParser(null, selector, false).Selector;
            // An INVALID tree is returned unresolved, so the transformer never sees a malformed
            // tree and callers can still check Type.
            return parsed.Type == SelectorConstants.INVALID ? parsed : Matching.Transformer.Resolve(parsed, resolver, positionAssigner);
        }

        private static object Eval(string selector, Properties message)
        {
            ISelector parsed = Parse(selector);
            // Fails the test on a syntax error, so every Eval call below also asserts that its
            // selector parses.
            Assert.NotEqual(SelectorConstants.INVALID, parsed.Type);
            // Each call gets a fresh eval cache, so no evaluation shares cached state with
            // another.
            return Matching.Evaluator.Eval(parsed, message, matching.CreateEvalCache(), false);
        }

        /// <summary>
        /// Shortcut for names and values given in turn; any property not given is absent.
        /// </summary>
        private static object Eval(string selector, params object[] nameValues)
        {
            return Eval(selector, new Properties(nameValues));
        }

        [Fact]
        public void ComparisonAndArithmetic()
        {
            // Worked example: 10*2+1 = 21 > 20 is true, while 9.5*2+1 = 20 > 20 is false, so int
            // and double operands both take part in the arithmetic.
            Assert.Equal(true, Eval("price * 2 + 1 > 20", "price", 10));
            Assert.Equal(false, Eval("price * 2 + 1 > 20", "price", 9.5));
            // Checks precedence, where multiplication comes before addition unless parenthesised,
            // and unary minus on a short value: -5 = 0 - 5.
            Assert.Equal(true, Eval("1 + 2 * 3 = 7 AND (1 + 2) * 3 = 9 AND -a = 0 - 5", "a", (short)5));
            // a is the long 5. a / 2 = 2 shows integer division when both operands are integers,
            // while a / 2.0 = 2.5 switches to floating point.
            Assert.Equal(true, Eval("a / 2 = 2 AND a / 2.0 = 2.5 AND a <> 4L AND a >= 5 AND a <= 5.0 AND a < 6", "a", 5L));
            Assert.Equal(true, Eval("x = 1.5F AND x > 1E0 AND x < .2e1", "x", 1.5f));
            Assert.Equal(true, Eval("s = 'it''s' AND s <> 'its' AND b = TRUE AND b <> false", "s", "it's", "b", true));
            // Values of another type than the selector needs, and integer division by zero, are unknown.
            Assert.Null(Eval("n > 3", "n", "5"));
            // A numeric property compared with a string literal is a type mismatch and gives null,
            // not false.
            Assert.Null(Eval("n = 'x'", "n", 5));
            // 5 / 0 yields unknown instead of an exception, so the whole comparison is null.
            Assert.Null(Eval("n / 0 = 1", "n", 5));

            // The identifiers get the types RTTMessage checks the property values against.
            Properties message = new Properties(new object[] { "flag", true });
            // Only flag has a value, but n, s and any are each still looked up during evaluation,
            // so every identifier ends up in Types.
            Eval("flag AND n > 1 OR s = 'x' OR any IS NULL", message);
            Assert.Equal(SelectorConstants.BOOLEAN, message.Types["flag"]);
            Assert.Equal(SelectorConstants.NUMERIC, message.Types["n"]);
            Assert.Equal(SelectorConstants.STRING, message.Types["s"]);
            // Under IS NULL the identifier carries no type requirement, so it stays UNKNOWN.
            Assert.Equal(SelectorConstants.UNKNOWN, message.Types["any"]);
        }

        [Fact]
        public void AndOrNotWithNulls()
        {
            // Three-valued AND: with a=2 and b absent, true AND unknown is null; with a=0, false
            // AND unknown is false.
            Assert.Null(Eval("a > 1 AND b > 1", "a", 2));
            Assert.Equal(false, Eval("a > 1 AND b > 1", "a", 0));
            Assert.Equal(true, Eval("a > 1 OR b > 1", "a", 2));
            // Three-valued OR: with a=0 and b absent, false OR unknown stays null; with b=1 both
            // sides are false, so the result is false.
            Assert.Null(Eval("a > 1 OR b > 1", "a", 0));
            Assert.Equal(false, Eval("a > 1 OR b > 1", "a", 0, "b", 1));
            // NOT of an unknown comparison is still unknown.
            Assert.Null(Eval("NOT (b > 1)"));
            // NOT applies to the whole comparison a > 1, which is true for a=0, and NOT flag is
            // true for flag false. Keywords are accepted in lower case.
            Assert.Equal(true, Eval("NOT a > 1 and not flag", "a", 0, "flag", false));
        }

        [Fact]
        public void BetweenInLikeWithEscape()
        {
            // 30 lies inside 18..65 and 70 outside it. With age absent, NOT BETWEEN is unknown
            // rather than true.
            Assert.Equal(true, Eval("age BETWEEN 18 AND 65", "age", 30));
            Assert.Equal(false, Eval("age BETWEEN 18 AND 65", "age", 70));
            Assert.Equal(true, Eval("age NOT BETWEEN 18 AND 65", "age", 70));
            Assert.Null(Eval("age NOT BETWEEN 18 AND 65"));

            // IN compares against a list of string literals. With c absent, NOT IN is unknown.
            Assert.Equal(true, Eval("c IN ('red', 'green')", "c", "green"));
            Assert.Equal(false, Eval("c IN ('red', 'green')", "c", "blue"));
            Assert.Equal(true, Eval("c NOT IN ('red')", "c", "blue"));
            Assert.Null(Eval("c NOT IN ('red')"));

            // % matches any run of characters and _ exactly one. Johnny is Jo + "hn" + n + y; Jon
            // fails because after Jo and n nothing is left for _.
            Assert.Equal(true, Eval("name LIKE 'Jo%n_'", "name", "Johnny"));
            Assert.Equal(false, Eval("name LIKE 'Jo%n_'", "name", "Jon"));
            // A dot is a literal character in LIKE, so abc does not match a.c.
            Assert.Equal(true, Eval("name NOT LIKE 'a.c'", "name", "abc"));
            // The C# literal puts a single backslash into the selector. With ESCAPE '\' the
            // escaped underscore is a literal _, so A_1 matches and AB1 does not.
            Assert.Equal(true, Eval("code LIKE 'A\\_%' ESCAPE '\\'", "code", "A_1"));
            Assert.Equal(false, Eval("code LIKE 'A\\_%' ESCAPE '\\'", "code", "AB1"));
            // escape is accepted in lower case; !% stands for a literal percent sign.
            Assert.Equal(true, Eval("code LIKE '100!%' escape '!'", "code", "100%"));
            // Even a pattern that matches anything gives unknown for an absent property.
            Assert.Null(Eval("code LIKE '%'"));
        }

        [Fact]
        public void IsNull()
        {
            // Unlike the other operators, IS NULL yields true, not null, for an absent property.
            Assert.Equal(true, Eval("a IS NULL"));
            Assert.Equal(false, Eval("a IS NULL", "a", 1));
            Assert.Equal(true, Eval("a IS NOT NULL AND b is not null", "a", 1, "b", "x"));
        }

        [Fact]
        public void InvalidSelectorsParseToTypeInvalid()
        {
            // Each of these is expected to come back INVALID: incomplete expressions, an
            // unterminated literal, numeric IN items, a two-character or dangling escape, one
            // identifier used as both number and string, ordering of strings, a top level that is
            // not boolean, an unknown operator, an unclosed parenthesis, and a boolean compared
            // with a number.
            foreach (string selector in new string[] {
                "a >", "a = 'x", "a BETWEEN 1", "a IN (1, 2)", "a LIKE 'x' ESCAPE 'ab'", "a LIKE 'x!' ESCAPE '!'",
                "a > 1 AND a = 'x'", "'a' < 'b'", "a + 1", "NOT 5", "a NOT 5", "a # 1", "(a", "TRUE = 1", "NULL" })
            {
                Assert.Equal(SelectorConstants.INVALID, Parse(selector).Type);
            }
        }

        [Fact]
        public void BadTopicSyntax()
        {
            // The root identifier is not resolved here; CheckTopicSyntax only validates topic
            // strings and throws InvalidTopicSyntaxException for bad ones.
            Identifier rootId = matching.CreateIdentifier("topic");
            IMatchSpace matchSpace = matching.CreateMatchSpace(rootId, true);
            // A single-level + and a trailing # are both accepted.
            matchSpace.CheckTopicSyntax("a/+/c");
            matchSpace.CheckTopicSyntax("a/#");
            // Rejected topics: an empty level, a leading separator, a # that is not last, an empty
            // string and null.
            foreach (string topic in new string[] { "a//b", "/a", "a/#/b/#", "", null })
            {
                Assert.Throws<InvalidTopicSyntaxException>(() => matchSpace.CheckTopicSyntax(topic));
            }

            // The topic-like operator is evaluated with no eval cache; Properties serves the topic
            // value under the root identifier's name.
            IOperator topicLike = matching.CreateTopicLikeOperator(rootId, "a/+/c");
            // + stands for the one level b, so a/b/c matches, while a/b/d differs in its last
            // level.
            Assert.Equal(true, Matching.Evaluator.Eval(topicLike, new Properties(new object[] { "topic", "a/b/c" }), null, false));
            Assert.Equal(false, Matching.Evaluator.Eval(topicLike, new Properties(new object[] { "topic", "a/b/d" }), null, false));
        }

        /// <summary>
        /// Builds JMS-domain criteria with no topic and the given selector.
        /// </summary>
        private static ISelectionCriteria Criteria(string selector)
        {
            return SelectionCriteriaFactory.Instance.CreateSelectionCriteria(null, selector, SelectorDomain.JMS);
        }

        [Fact]
        public void SibConsumerWithASelectorGetsOnlyTheMatchingMessages()
        {
            SibJobsTests.Within(engine =>
            {
                ISICoreConnection conn = SibJobsTests.Connect(SibJobsTests.EndPoint(engine.Port));
                ISIDestinationAddress queue = SibJobsTests.Queue("Q.SELECT");
                IProducerSession producer = conn.CreateProducerSession(queue, CoreDestinationType.Queue, null, null);
                // Worked through the selector color = 'red' AND weight > 5: m0 (red, 7) and m4
                // (red, 6) match. m1 is blue, m2 weighs 2, and m3 has a null color, so its
                // comparison is unknown and it is not delivered.
                string[] colors = { "red", "blue", "red", null, "red" };
                int[] weights = { 7, 9, 2, 8, 6 };
                for (int i = 0; i < colors.Length; i++)
                {
                    IJsJmsMessage message = JsMessageFactory.Instance.CreateNewJsTextMessage("m" + i);
                    message.SetUserProperty("color", colors[i]);
                    message.SetUserProperty("weight", weights[i]);
                    producer.Send(message, null);
                }
                producer.Close();

                // The selector is checked when the session is created, which is why the bad
                // selector further down throws at creation and not on receive.
                IConsumerSession consumer = conn.CreateConsumerSession(queue, CoreDestinationType.Queue, Criteria("color = 'red' AND weight > 5"),
                    Reliability.AssuredPersistent, false, false, Reliability.NotSpecified, false, null);
                consumer.Start(false);
                // The first receive waits up to 5000 ms; the second matching message must then be
                // there without waiting, and nothing else matches.
                Assert.Equal("m0", SibJobsTests.Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Equal("m4", SibJobsTests.Text(consumer.ReceiveNoWait(null)));
                Assert.Null(consumer.ReceiveNoWait(null));
                consumer.Close();

                // The others stay on the queue for a consumer without a selector.
                IConsumerSession all = SibJobsTests.Consumer(conn, queue, true);
                foreach (string text in new string[] { "m1", "m2", "m3" })
                {
                    Assert.Equal(text, SibJobsTests.Text(all.ReceiveWithWait(null, 5000)));
                }
                all.Close();

                // An incomplete selector surfaces as SISelectorSyntaxException from session
                // creation.
                Assert.Throws<SISelectorSyntaxException>(() => conn.CreateConsumerSession(queue, CoreDestinationType.Queue, Criteria("color ="),
                    Reliability.AssuredPersistent, false, false, Reliability.NotSpecified, false, null));
                conn.Close();
            });
        }
    }
}
