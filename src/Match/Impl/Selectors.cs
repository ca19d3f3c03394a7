/*
 * Defines the selector tree and evaluates it against a message key in three-valued logic, where
 * null means unknown. Each Operator works out its result Type once, in its constructor, through
 * Check; Check may also set the Type of an identifier whose type was unknown, and any conflict
 * gives INVALID. Evaluation recurses through Value. Value reads an identifier's value from the key
 * and normalises it, or calls Eval on any other node, so arithmetic sees only long and double.
 */
using System;

namespace IBM.XMS.Match.Impl
{
  /// <summary>
  /// A selector node that evaluates itself. Values are null (unknown), bool, string,
  /// long (exact numbers), double (approximate numbers) or another object.
  /// </summary>
  internal abstract class SelectorImpl : ISelector
  {
    public abstract int Type { get; }

    public abstract int NumIds { get; }

    internal abstract object Eval(IMatchSpaceKey key);

    /// <summary>
    /// Identifiers are read from the key and normalised; any other operand must be a SelectorImpl,
    /// because it is cast in order to call Eval.
    /// </summary>
    internal static object Value(ISelector sel, IMatchSpaceKey key)
    {
      Identifier id = sel as Identifier;
      return id != null ? Normalize(key.GetIdentifierValue(id, false)) : ((SelectorImpl) sel).Eval(key);
    }

    /// <summary>
    /// Widens the smaller integer types to long and float to double, so int 5 becomes 5L; any other
    /// value passes through unchanged.
    /// </summary>
    internal static object Normalize(object value)
    {
      if (value is int || value is short || value is sbyte || value is byte || value is ushort || value is uint)
        return Convert.ToInt64(value);
      if (value is float)
        return (double) (float) value;
      return value;
    }

    // The type class a selector type belongs to: NUMERIC, STRING, BOOLEAN, INVALID or UNKNOWN.
    internal static int Category(int type)
    {
      // Every type numbered from INT to DOUBLE counts as numeric, so those constants must stay
      // contiguous.
      if (type == SelectorConstants.NUMERIC || (type >= SelectorConstants.INT && type <= SelectorConstants.DOUBLE))
        return SelectorConstants.NUMERIC;
      if (type == SelectorConstants.TOPIC)
        return SelectorConstants.STRING;
      // OBJECT, the type of a literal of any other class or of null, becomes UNKNOWN and fits any
      // context.
      return type == SelectorConstants.OBJECT ? SelectorConstants.UNKNOWN : type;
    }

    // Whether the selector can stand where a value of the type class is needed; an identifier
    // of unknown type takes that type.
    internal static bool Expect(ISelector sel, int category)
    {
      int own = Category(sel.Type);
      Identifier id = sel as Identifier;
      // The identifier keeps the type it is given here: in x > 3, an untyped x is set to NUMERIC.
      if (own == SelectorConstants.UNKNOWN && id != null)
        id.Type = category;
      return own == SelectorConstants.UNKNOWN || category == SelectorConstants.UNKNOWN || own == category;
    }
  }

  internal sealed class Literal : SelectorImpl, ILiteral
  {
    /// <summary>
    /// Any operator with this literal as an operand checks as INVALID.
    /// </summary>
    internal static readonly Literal Invalid = new Literal(null, SelectorConstants.INVALID);

    private object value;
    private int type;

    /// <summary>
    /// A null value matches none of these tests, so it gets OBJECT.
    /// </summary>
    internal Literal(object value) :
      this(value, value is string ? SelectorConstants.STRING : value is bool ? SelectorConstants.BOOLEAN
        : value is int ? SelectorConstants.INT : value is long ? SelectorConstants.LONG
        : value is float ? SelectorConstants.FLOAT : value is double ? SelectorConstants.DOUBLE : SelectorConstants.OBJECT)
    {
    }

    private Literal(object value, int type)
    {
      this.value = Normalize(value);
      this.type = type;
    }

    public override int Type
    {
      get { return type; }
    }

    public override int NumIds
    {
      get { return 0; }
    }

    internal override object Eval(IMatchSpaceKey key)
    {
      return value;
    }
  }

  /// <summary>
  /// An operator of SelectorConstants on its operands. AND and OR take any number of operands
  /// (an AND of none is a conjunction that holds); LIKE and TOPIC_LIKE test a string with their match.
  /// The operand types are checked when it is made: a conflict makes its Type INVALID.
  /// </summary>
  internal sealed class Operator : SelectorImpl, IOperator, IConjunction
  {
    private int op;
    private Predicate<string> match;
    /// <summary>
    /// Internal so that the transformer can replace an identifier operand in place with what the
    /// resolver returns.
    /// </summary>
    internal ISelector[] operands;
    private int type;
    private int numIds;

    internal Operator(int op, Predicate<string> match, params ISelector[] operands)
    {
      this.op = op;
      this.match = match;
      this.operands = operands;
      // A null operand gives INVALID here and is skipped in the identifier count below.
      type = Check();
      foreach (ISelector operand in operands)
      {
        if (operand != null)
          numIds += operand.NumIds;
      }
    }

    public override int Type
    {
      get { return type; }
    }

    public override int NumIds
    {
      get { return numIds; }
    }

    private int Check()
    {
      foreach (ISelector operand in operands)
      {
        if (operand == null || operand.Type == SelectorConstants.INVALID)
          return SelectorConstants.INVALID;
      }
      // Operators numbered below FIRST_BINARY take one operand and the others take two; AND and OR
      // are exempt from the count.
      int unary = op < SelectorConstants.FIRST_BINARY ? 1 : 2;
      if (op != SelectorConstants.AND && op != SelectorConstants.OR && operands.Length != unary)
        return SelectorConstants.INVALID;
      switch (op)
      {
        case SelectorConstants.NOT:
        case SelectorConstants.AND:
        case SelectorConstants.OR:
          return All(SelectorConstants.BOOLEAN) ? SelectorConstants.BOOLEAN : SelectorConstants.INVALID;
        case SelectorConstants.NEG:
        case SelectorConstants.PLUS:
        case SelectorConstants.MINUS:
        case SelectorConstants.TIMES:
        case SelectorConstants.DIV:
          return All(SelectorConstants.NUMERIC) ? SelectorConstants.NUMERIC : SelectorConstants.INVALID;
        case SelectorConstants.GT:
        case SelectorConstants.LT:
        case SelectorConstants.GE:
        case SelectorConstants.LE:
          return All(SelectorConstants.NUMERIC) ? SelectorConstants.BOOLEAN : SelectorConstants.INVALID;
        case SelectorConstants.EQ:
        case SelectorConstants.NE:
          int left = Category(operands[0].Type);
          int right = Category(operands[1].Type);
          // Each side must fit the other side's type class: 'abc' = x types an unknown x as
          // STRING, while 1 = 'a' is INVALID.
          return Expect(operands[0], right) && Expect(operands[1], left) ? SelectorConstants.BOOLEAN : SelectorConstants.INVALID;
        case SelectorConstants.ISNULL:
          return SelectorConstants.BOOLEAN;
        case SelectorConstants.LIKE:
        case SelectorConstants.TOPIC_LIKE:
          // A null match, as left by a pattern that ends in its escape character, makes the
          // operator INVALID.
          return match != null && All(SelectorConstants.STRING) ? SelectorConstants.BOOLEAN : SelectorConstants.INVALID;
        default:
          return SelectorConstants.INVALID;
      }
    }

    private bool All(int category)
    {
      bool all = true;
      foreach (ISelector operand in operands)
        all &= Expect(operand, category);
      return all;
    }

    internal override object Eval(IMatchSpaceKey key)
    {
      switch (op)
      {
        case SelectorConstants.AND:
        case SelectorConstants.OR:
          // AND is false once an operand is false, OR true once one is true; else unknown if one is.
          bool decisive = op == SelectorConstants.OR;
          // The result starts as the non-decisive value and becomes null on any unknown: OR of
          // (null, true) is true, OR of (null, false) is null, and an empty AND is true.
          object result = !decisive;
          foreach (ISelector operand in operands)
          {
            object value = Value(operand, key);
            if (!(value is bool))
              result = null;
            else if ((bool) value == decisive)
              return decisive;
          }
          return result;
        case SelectorConstants.NOT:
          object b = Value(operands[0], key);
          return b is bool ? (object) !(bool) b : null;
        case SelectorConstants.ISNULL:
          // ISNULL is never unknown; it always gives true or false.
          return Value(operands[0], key) == null;
        case SelectorConstants.LIKE:
        case SelectorConstants.TOPIC_LIKE:
          string s = Value(operands[0], key) as string;
          // A missing or non-string value gives unknown rather than false.
          return s == null ? null : (object) match(s);
        case SelectorConstants.NEG:
          object n = Value(operands[0], key);
          if (n is long)
            return -(long) n;
          return n is double ? (object) -(double) n : null;
        default:
          return Binary(Value(operands[0], key), Value(operands[1], key));
      }
    }

    // Numbers compare and compute with numbers (exact if both are), strings and booleans compare
    // for equality with their own kind; anything else, and integer division by zero, is unknown.
    private object Binary(object a, object b)
    {
      // An unknown operand makes the comparison or arithmetic result unknown.
      if (a == null || b == null)
        return null;
      bool numbers = (a is long || a is double) && (b is long || b is double);
      if (op == SelectorConstants.EQ || op == SelectorConstants.NE)
      {
        // Values of different non-numeric types do not compare: '1' = 1 gives null.
        if (!numbers && a.GetType() != b.GetType())
          return null;
        // Numbers compare by value across the two kinds, so 2 = 2.0 is true.
        bool equal = numbers ? Compare(a, b) == 0 : a.Equals(b);
        return equal == (op == SelectorConstants.EQ);
      }
      if (!numbers)
        return null;
      // Binary operators numbered from PLUS up are arithmetic; the other operators that reach this
      // point are ordering comparisons.
      if (op >= SelectorConstants.PLUS)
      {
        if (a is long && b is long)
        {
          long x = (long) a, y = (long) b;
          // Long division truncates, so 7 / 2 gives 3, and a zero divisor gives null.
          return op == SelectorConstants.PLUS ? x + y : op == SelectorConstants.MINUS ? x - y
            : op == SelectorConstants.TIMES ? x * y : y == 0 ? null : (object) (x / y);
        }
        // If either side is a double, both sides are converted: 7 / 2.0 gives 3.5, and dividing by
        // 0.0 gives an infinity or NaN rather than null.
        double dx = Convert.ToDouble(a), dy = Convert.ToDouble(b);
        return op == SelectorConstants.PLUS ? dx + dy : op == SelectorConstants.MINUS ? dx - dy
          : op == SelectorConstants.TIMES ? dx * dy : dx / dy;
      }
      int c = Compare(a, b);
      switch (op)
      {
        case SelectorConstants.GT:
          return c > 0;
        case SelectorConstants.LT:
          return c < 0;
        case SelectorConstants.GE:
          return c >= 0;
        default:
          return c <= 0;
      }
    }

    private static int Compare(object a, object b)
    {
      // Two longs compare exactly, which avoids the precision a double loses above 2^53.
      if (a is long && b is long)
        return ((long) a).CompareTo((long) b);
      return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
    }
  }
}
