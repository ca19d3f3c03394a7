/*
 * Builds the pieces of the selector engine: parsers, literals, identifiers, operators and
 * conjunctions, along with match spaces and resolvers that keep no fields of their own. A LIKE
 * pattern becomes an anchored regular expression, and a topic pattern is parsed once by
 * TopicHandler. Either way, the operator keeps only a string predicate, which Operator calls
 * during evaluation.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using IBM.XMS.Util;
using IBM.XMS.WMQI;

namespace IBM.XMS.Match.Impl
{
  /// <summary>
  /// The matching singleton: a JMS message selector engine over the topic syntax of TopicHandler.
  /// </summary>
  internal sealed class MatchingImpl : Matching
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(MatchingImpl),
      MatchSpaceConstants.MSG_GROUP, MatchSpaceConstants.MSG_BUNDLE);

    public MatchingImpl()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "MatchingImpl");
      eval = new Evaluator();
      transformer = new Transformer();
      if (tc.EntryEnabled)
        Tr.Exit(tc, "MatchingImpl");
    }

    /// <summary>
    /// Neither argument is used; each call returns a new MatchSpace.
    /// </summary>
    public override IMatchSpace CreateMatchSpace(Identifier rootId, bool enableCacheing)
    {
      return new MatchSpace();
    }

    /// <summary>
    /// Each call returns the same EvalCache_Fields.DUMMY object.
    /// </summary>
    public override IEvalCache CreateEvalCache()
    {
      return EvalCache_Fields.DUMMY;
    }

    /// <summary>
    /// If reuse is a MatchParserImpl, it is reinitialised with the new selector; null or any other
    /// parser gets a new one. strict is not used.
    /// </summary>
    public override MatchParser PrimeMatchParser(MatchParser reuse, System.String selector, bool strict)
    {
      MatchParserImpl parser = reuse as MatchParserImpl;
      if (parser == null)
        parser = new MatchParserImpl(this);
      parser.ReInit(selector);
      return parser;
    }

    public override IPositionAssigner CreatePositionAssigner()
    {
      return new PositionAssigner();
    }

    public override IResolver CreateMinimalResolver()
    {
      return new MinimalResolver();
    }

    public override IConjunction CreateConjunction()
    {
      // With no operands, the AND checks as BOOLEAN and evaluates to true.
      return new Operator(SelectorConstants.AND, null);
    }

    public override IConjunction CreateConjunction(ISelector sel)
    {
      return new Operator(SelectorConstants.AND, null, sel);
    }

    public override IConjunction CreateConjunction(ISimpleTest test)
    {
      return new Operator(SelectorConstants.AND, null, test);
    }

    public override ILiteral CreateLiteral(System.Object obj)
    {
      return new Literal(obj);
    }

    public override IOperator CreateOperator(int op, ISelector operand)
    {
      return new Operator(op, null, operand);
    }

    public override IOperator CreateOperator(int op, ISelector op1, ISelector op2)
    {
      return new Operator(op, null, op1, op2);
    }

    // '%' stands for any run of characters, '_' for any one character; the escape character
    // makes the character after it stand for itself. A pattern that ends in the escape character
    // gives an invalid operator.
    public override IOperator CreateLikeOperator(ISelector ar, System.String pattern,
      bool escaped, char escape)
    {
      // The \A and \z anchors force the whole value to match: pattern "a%b_" gives \Aa.*b.\z,
      // which matches "axyzbc" but not "axyzb".
      StringBuilder regex = new StringBuilder(@"\A");
      for (int i = 0; i < pattern.Length; i++)
      {
        char c = pattern[i];
        if (escaped && c == escape)
        {
          // An escape with nothing after it leaves the operator without a match predicate, and
          // Check then gives it an INVALID type.
          if (++i == pattern.Length)
            return new Operator(SelectorConstants.LIKE, null, ar);
          // With escape '!', pattern "10!%" gives \A10%\z, so only the text "10%" matches.
          regex.Append(Regex.Escape(pattern[i].ToString()));
        }
        else if (c == '%')
          regex.Append(".*");
        else if (c == '_')
          regex.Append('.');
        else
          regex.Append(Regex.Escape(c.ToString()));
      }
      regex.Append(@"\z");
      // Singleline lets '.' match a newline too, so '%' and '_' cover every character.
      return new Operator(SelectorConstants.LIKE,
        new Regex(regex.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant).IsMatch, ar);
    }

    public override IOperator CreateTopicLikeOperator(ISelector ar, System.String pattern)
    {
      // The pattern is parsed once here, and the closure reuses the parsed array for every topic
      // it tests.
      object[][] parsed = TopicHandler.ParsePattern(pattern, '+', '#');
      return new Operator(SelectorConstants.TOPIC_LIKE, delegate (string topic)
      {
        return TopicHandler.TopicMatch(parsed, topic, MatchSpaceConstants.SUBTOPIC_SEPARATOR_CHAR);
      }, ar);
    }

    public override Identifier CreateIdentifier(System.String name)
    {
      return new Identifier(name);
    }
  }
}
