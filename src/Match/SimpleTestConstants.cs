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
  public class SimpleTestConstants
  {
    /// <summary>
    /// Identifier type selector constants.
    /// </summary>
    public const int ID = 0;

    /// <summary>
    /// not of an ID
    /// </summary>
    public const int NOTID = 1;

    /// <summary>
    /// Test the result of a selector evaluation
    /// </summary>
    public const int EQ = 2;

    // Evaluate to a String and compare
    public const int STRINGOTH = 3;

    // Test fot NULL
    public const int NULL = 4;

    // Test for NOT NULL
    public const int NOTNULL = 5;

    // Numeric test
    public const int NUMERIC = 6;
  }
}
