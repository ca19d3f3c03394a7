using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// A parsed selector or part of one. Type is one of the SelectorConstants types
  /// (INVALID for a selector that does not parse or whose operand types conflict);
  /// NumIds is the number of identifiers it refers to.
  /// </summary>
  public interface ISelector
  {
    int Type { get; }

    /// <summary>
    /// An operator sums the NumIds of its operands; a literal has none.
    /// </summary>
    int NumIds { get; }
  }

  /// <summary>
  /// A unary or binary operator on selectors (SelectorConstants operators).
  /// </summary>
  public interface IOperator : ISelector
  {
  }

  /// <summary>
  /// A constant in a selector.
  /// </summary>
  public interface ILiteral : ISelector
  {
  }

  /// <summary>
  /// A test on a single identifier.
  /// </summary>
  public interface ISimpleTest : ISelector
  {
  }

  /// <summary>
  /// The AND of a number of selectors; true when it holds none.
  /// </summary>
  public interface IConjunction : ISelector
  {
  }
}
