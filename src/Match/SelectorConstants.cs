using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// Constants for serializable data types.
  /// <p>
  /// WARNING -
  /// These constants do compile into subclasses. If you need to
  /// make a change, then all makefiles that depend on this file
  /// need to be removed (including recuring subdirectories).
  /// Then recompile in the proper order.
  /// </summary>
  public class SelectorConstants
  {
    /// <summary>
    /// version of encoding
    /// </summary>
    public const byte VERSION = (byte) 1;

    #region FIXED_TYPE constants (identifier and constant type)

    /// <summary>
    /// identifier
    /// </summary>
    public const int IDENTIFIER = 0;

    /// <summary>
    /// Double constant
    /// </summary>
    public const int DOUBLE = - 1;

    /// <summary>
    /// Float constant
    /// </summary>
    public const int FLOAT = - 2;

    /// <summary>
    /// Long constant
    /// </summary>
    public const int LONG = - 3;

    /// <summary>
    /// Int constant
    /// </summary>
    public const int INT = - 4;

    /// <summary>
    /// String constant
    /// </summary>
    public const int STRING = - 5;

    /// <summary>
    /// Boolean constant
    /// </summary>
    public const int BOOLEAN = - 6;

    /// <summary>
    /// Object constant
    /// </summary>
    public const int OBJECT = - 7;

    #endregion

    #region type checking constants

    /// <summary>
    /// Any type
    /// </summary>
    public const int UNKNOWN = 0;

    /// <summary>
    /// The type-checking values 0 to 3 overlap the fixed-type code 0. They are a separate code
    /// space, so compare only against constants of the same group.
    /// </summary>
    public const int NUMERIC = 1;

    public const int INVALID = 2;

    public const int TOPIC = 3;

    #endregion

    #region Unary and binary operation constants

    /// <summary>
    /// Unary operators
    /// </summary>
    public const int NOT = 1;

    /// <summary>
    /// Unary operators occupy 1 to 5 and binary ones start at FIRST_BINARY (40), so the two ranges
    /// stay disjoint. A new unary value must stay below 40.
    /// </summary>
    public const int NEG = 2;

    public const int ISNULL = 3;

    public const int LIKE = 4;

    public const int TOPIC_LIKE = 5;

    /* UnaryExpressions: 4 bits */

    /// <summary>
    /// Binary operators
    /// </summary>
    public const int FIRST_BINARY = 40;

    /// <summary>
    /// Binary values run from NE = 40 to DIV = 51. These constants describe serialized data, so
    /// renumbering changes encoded values; add new operators after DIV.
    /// </summary>
    public const int NE = FIRST_BINARY + 0;

    public const int GT = FIRST_BINARY + 1;

    public const int LT = FIRST_BINARY + 2;

    public const int GE = FIRST_BINARY + 3;

    public const int LE = FIRST_BINARY + 4;

    public const int EQ = FIRST_BINARY + 5;

    public const int AND = FIRST_BINARY + 6;

    public const int OR = FIRST_BINARY + 7;

    public const int PLUS = FIRST_BINARY + 8;

    public const int MINUS = FIRST_BINARY + 9;

    public const int TIMES = FIRST_BINARY + 10;

    public const int DIV = FIRST_BINARY + 11;
    /* BinaryExpressions: 8 bits */

    /* LiteralExpressions: separate constants
    * 12 bits total
    */

    #endregion
  }
}
