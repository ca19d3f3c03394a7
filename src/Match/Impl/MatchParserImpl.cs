/*
 * Parses a JMS message selector by recursive descent, keeping one token of lookahead in kind,
 * token and literal. Next fills these fields, and each grammar method consumes tokens through
 * Accept and Expect. Trees are built only through the Matching factory methods. ReInit resets the
 * state and runs the parse. A QuerySyntaxException thrown anywhere below is caught there and
 * turned into Literal.Invalid, as is a result that is not boolean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IBM.XMS.Util;

namespace IBM.XMS.Match.Impl
{
  /// <summary>
  /// Parses a JMS message selector:
  ///   or := and {OR and}    and := not {AND not}    not := NOT not | predicate
  ///   predicate := sum [compare sum | IS [NOT] NULL | [NOT] (BETWEEN sum AND sum | IN (string {, string})
  ///                     | LIKE string [ESCAPE string])]
  ///   sum := product {(+|-) product}    product := unary {(*|/) unary}    unary := (-|+) unary | primary
  ///   primary := ( or ) | literal | identifier
  /// Keywords are case-insensitive, identifiers are not. All occurrences of a name are one Identifier,
  /// so they must agree in type. A syntax error gives the INVALID selector.
  /// </summary>
  internal sealed class MatchParserImpl : MatchParser
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(MatchParserImpl),
      MatchSpaceConstants.MSG_GROUP, MatchSpaceConstants.MSG_BUNDLE);

    /// <summary>
    /// The token kinds stored in kind.
    /// </summary>
    private const int END = 0;
    private const int SYMBOL = 1;
    private const int NAME = 2;
    private const int LITERAL = 3;

    /// <summary>
    /// Keywords become SYMBOL tokens in upper case. TRUE and FALSE are not listed because they are
    /// lexed as boolean literals.
    /// </summary>
    private static readonly string[] keywords = { "NOT", "AND", "OR", "BETWEEN", "IN", "LIKE", "ESCAPE", "IS", "NULL" };

    private Matching matching;
    /// <summary>
    /// Maps each name to one Identifier per parse, so repeated uses of a name share a single node.
    /// </summary>
    private Dictionary<string, Identifier> ids = new Dictionary<string, Identifier>();
    private string text;
    private int pos;
    private int kind;
    private string token;
    /// <summary>
    /// The value of a LITERAL token: a bool, string, int, long, float or double.
    /// </summary>
    private object literal;
    private ISelector selector;

    internal MatchParserImpl(Matching matching)
    {
      this.matching = matching;
    }

    /// <summary>
    /// Null until ReInit has run; after that it is never null.
    /// </summary>
    public override ISelector Selector
    {
      get { return selector; }
    }

    internal void ReInit(System.String selector)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "ReInit", selector);
      text = selector;
      pos = 0;
      // Clearing the map keeps one parse from reusing Identifier objects made for an earlier
      // selector.
      ids.Clear();
      try
      {
        // Loads the first token, because every grammar method begins by inspecting the lookahead.
        Next();
        ISelector parsed = Or();
        // Leftover tokens fail here. Example: "a = 1 b" stops after "a = 1", and the name b
        // remains.
        if (kind != END)
          throw Syntax("end of selector");
        // A tree that SelectorImpl.Expect does not accept as BOOLEAN becomes Invalid, the same
        // result as a syntax error.
        this.selector = SelectorImpl.Expect(parsed, SelectorConstants.BOOLEAN) ? parsed : Literal.Invalid;
      }
      catch (QuerySyntaxException e)
      {
        if (tc.DebugEnabled)
          Tr.Debug(tc, e.Message);
        this.selector = Literal.Invalid;
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "ReInit", this.selector.Type);
    }

    private ISelector Or()
    {
      ISelector sel = And();
      // Looping rather than recursing makes OR left-associative: "a OR b OR c" gives
      // OR(OR(a,b),c). Calling And for each operand makes AND bind tighter than OR.
      while (Accept("OR"))
        sel = matching.CreateOperator(SelectorConstants.OR, sel, And());
      return sel;
    }

    private ISelector And()
    {
      ISelector sel = Not();
      while (Accept("AND"))
        sel = matching.CreateOperator(SelectorConstants.AND, sel, Not());
      return sel;
    }

    private ISelector Not()
    {
      // The recursion lets NOT stack, so "NOT NOT a" gives NOT(NOT(a)).
      if (Accept("NOT"))
        return matching.CreateOperator(SelectorConstants.NOT, Not());
      return Predicate();
    }

    private ISelector Predicate()
    {
      ISelector sel = Sum();
      // The operator code is FIRST_BINARY plus the position in this array. Example: ">=" is at
      // position 3 and gives FIRST_BINARY+3. At most one comparison is allowed per predicate, so
      // "a < b < c" leaves a second "<" that fails later.
      int op = Array.IndexOf(new string[] { "<>", ">", "<", ">=", "<=", "=" }, kind == SYMBOL ? token : null);
      if (op >= 0)
      {
        Next();
        return matching.CreateOperator(SelectorConstants.FIRST_BINARY + op, sel, Sum());
      }
      if (Accept("IS"))
      {
        bool isNot = Accept("NOT");
        Expect("NULL");
        ISelector isNull = matching.CreateOperator(SelectorConstants.ISNULL, sel);
        // IS NOT NULL becomes NOT(ISNULL(sel)).
        return isNot ? matching.CreateOperator(SelectorConstants.NOT, isNull) : isNull;
      }
      bool not = Accept("NOT");
      ISelector test;
      if (Accept("BETWEEN"))
      {
        ISelector low = Sum();
        // The bounds are parsed with Sum rather than Or, so this AND belongs to BETWEEN. In "x
        // BETWEEN 1 AND 5 AND y", the second AND is a conjunction.
        Expect("AND");
        // Example: "x BETWEEN 1 AND 5" becomes AND(GE(x,1), LE(x,5)), with the same x node used in
        // both comparisons.
        test = matching.CreateOperator(SelectorConstants.AND, matching.CreateOperator(SelectorConstants.GE, sel, low),
          matching.CreateOperator(SelectorConstants.LE, sel, Sum()));
      }
      else if (Accept("IN"))
      {
        Expect("(");
        // IN takes string literals only and builds an OR chain of equalities. Example: "x IN
        // ('a','b')" gives OR(EQ(x,'a'), EQ(x,'b')). An empty list fails because at least one
        // string is required.
        test = matching.CreateOperator(SelectorConstants.EQ, sel, matching.CreateLiteral(StringLiteral()));
        while (Accept(","))
          test = matching.CreateOperator(SelectorConstants.OR, test,
            matching.CreateOperator(SelectorConstants.EQ, sel, matching.CreateLiteral(StringLiteral())));
        Expect(")");
      }
      else if (Accept("LIKE"))
      {
        string pattern = StringLiteral();
        string escape = Accept("ESCAPE") ? StringLiteral() : null;
        // The escape must be exactly one character. Without ESCAPE, the flag is false and '\0'
        // fills the character argument.
        if (escape != null && escape.Length != 1)
          throw Syntax("one escape character");
        test = matching.CreateLikeOperator(sel, pattern, escape != null, escape == null ? '\0' : escape[0]);
      }
      else if (not)
        throw Syntax("BETWEEN, IN or LIKE");
      else
        return sel;
      return not ? matching.CreateOperator(SelectorConstants.NOT, test) : test;
    }

    private ISelector Sum()
    {
      ISelector sel = Product();
      while (kind == SYMBOL && (token == "+" || token == "-"))
      {
        int op = token == "+" ? SelectorConstants.PLUS : SelectorConstants.MINUS;
        Next();
        sel = matching.CreateOperator(op, sel, Product());
      }
      return sel;
    }

    private ISelector Product()
    {
      ISelector sel = Unary();
      while (kind == SYMBOL && (token == "*" || token == "/"))
      {
        int op = token == "*" ? SelectorConstants.TIMES : SelectorConstants.DIV;
        Next();
        sel = matching.CreateOperator(op, sel, Unary());
      }
      return sel;
    }

    private ISelector Unary()
    {
      if (Accept("-"))
        return matching.CreateOperator(SelectorConstants.NEG, Unary());
      if (Accept("+"))
      {
        ISelector sel = Unary();
        if (!SelectorImpl.Expect(sel, SelectorConstants.NUMERIC))
          throw Syntax("a number after +");
        return sel;
      }
      if (Accept("("))
      {
        ISelector sel = Or();
        Expect(")");
        return sel;
      }
      object value = literal;
      string name = token;
      int was = kind;
      Next();
      if (was == LITERAL)
        return matching.CreateLiteral(value);
      if (was != NAME)
        throw Syntax("a value");
      Identifier id;
      if (!ids.TryGetValue(name, out id))
      {
        id = matching.CreateIdentifier(name);
        ids[name] = id;
      }
      return id;
    }

    private string StringLiteral()
    {
      string value = literal as string;
      if (kind != LITERAL || value == null)
        throw Syntax("a string");
      Next();
      return value;
    }

    private bool Accept(string symbol)
    {
      if (kind != SYMBOL || token != symbol)
        return false;
      Next();
      return true;
    }

    private void Expect(string symbol)
    {
      if (!Accept(symbol))
        throw Syntax(symbol);
    }

    /// <summary>
    /// pos already points past the lookahead token, so the reported position is where that token
    /// ends.
    /// </summary>
    private QuerySyntaxException Syntax(string expected)
    {
      return new QuerySyntaxException(expected + " expected at " + pos + " in: " + text);
    }

    // Reads the next token: a symbol or keyword (token in upper case), a name, a literal or the end.
    private void Next()
    {
      // The kind starts as LITERAL after whitespace. Names and symbols overwrite it, while
      // numbers, strings and TRUE/FALSE keep it.
      while (pos < text.Length && char.IsWhiteSpace(text[pos]))
        pos++;
      literal = null;
      token = null;
      kind = pos == text.Length ? END : LITERAL;
      if (kind == END)
        return;
      int start = pos;
      char c = text[pos];
      // A name starts with a letter, '_' or '$' and continues with letters, digits, '_' or '$'.
      // Names keep their case; only keyword matching is case-insensitive.
      if (char.IsLetter(c) || c == '_' || c == '$')
      {
        while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '$'))
          pos++;
        token = text.Substring(start, pos - start);
        string upper = token.ToUpperInvariant();
        if (upper == "TRUE" || upper == "FALSE")
          literal = upper == "TRUE";
        else if (Array.IndexOf(keywords, upper) >= 0)
        {
          kind = SYMBOL;
          token = upper;
        }
        else
          kind = NAME;
      }
      else if (char.IsDigit(c) || (c == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
        Number();
      else if (c == '\'')
      {
        StringBuilder value = new StringBuilder();
        while (true)
        {
          // Reaching the end of the text before a closing quote is a syntax error.
          if (++pos == text.Length)
            throw Syntax("'");
          // A doubled quote stands for one quote character. Example: 'it''s' at the second quote
          // moves pos onto the third, which is appended, giving "it's". A single quote followed by
          // anything else ends the literal with pos just past it.
          if (text[pos] == '\'' && (++pos == text.Length || text[pos] != '\''))
            break;
          value.Append(text[pos]);
        }
        literal = value.ToString();
      }
      else
      {
        kind = SYMBOL;
        // Only <=, >= and <> are two-character tokens; every other symbol is one character.
        bool two = pos + 1 < text.Length && (c == '<' || c == '>') && (text[pos + 1] == '=' || (c == '<' && text[pos + 1] == '>'));
        token = text.Substring(pos, two ? 2 : 1);
        // Any character outside this set is rejected before pos moves.
        if ("=<>+-*/(),".IndexOf(c) < 0)
          throw Syntax("an operator");
        pos += token.Length;
      }
    }

    // Exact numbers (digits, optional L) are int or long; approximate numbers (a point, an exponent,
    // or F or D) are double, float with F.
    private void Number()
    {
      int start = pos;
      bool approximate = false;
      // The order is integer digits, an optional fraction, an optional exponent with a sign, then
      // the exponent digits read by the loop below.
      while (pos < text.Length && char.IsDigit(text[pos]))
        pos++;
      if (pos < text.Length && text[pos] == '.')
      {
        approximate = true;
        pos++;
        while (pos < text.Length && char.IsDigit(text[pos]))
          pos++;
      }
      if (pos < text.Length && char.ToUpperInvariant(text[pos]) == 'E')
      {
        approximate = true;
        pos++;
        if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
          pos++;
      }
      while (pos < text.Length && char.IsDigit(text[pos]))
        pos++;
      string number = text.Substring(start, pos - start);
      // The F, D and L suffixes are case-insensitive. L is consumed only for exact numbers.
      char suffix = pos < text.Length ? char.ToUpperInvariant(text[pos]) : ' ';
      if (suffix == 'F' || suffix == 'D' || (suffix == 'L' && !approximate))
        pos++;
      double d;
      long l;
      if (approximate || suffix == 'F' || suffix == 'D')
      {
        // Example: "1.5e-3F" parses "1.5e-3" and stores it as a float. "1e" fails to parse and is
        // a syntax error.
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
          throw Syntax("a number");
        literal = suffix == 'F' ? (object) (float) d : d;
      }
      else
      {
        // NumberStyles.None accepts digits only. A value above long.MaxValue fails TryParse and is
        // a syntax error.
        if (!long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out l))
          throw Syntax("a number");
        // Example: "5" gives int 5, "5L" gives long 5, and "3000000000" gives a long because it
        // exceeds int.MaxValue.
        literal = suffix != 'L' && l <= int.MaxValue ? (object) (int) l : l;
      }
    }
  }
}
