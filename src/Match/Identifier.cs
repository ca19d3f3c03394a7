using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// A named identifier (a message property) in a selector. Its Type is one of the
  /// SelectorConstants types: UNKNOWN until the selector gives it one.
  /// </summary>
  public class Identifier : ISelector
  {
    private System.String name;
    /// <summary>
    /// The parser shares one Identifier per name, so every use of a name sees the type set here.
    /// </summary>
    private int type = SelectorConstants.UNKNOWN;

    internal Identifier(System.String name)
    {
      this.name = name;
    }

    public System.String Name
    {
      get { return name; }
    }

    public int Type
    {
      get { return type; }
      set { type = value; }
    }

    public int NumIds
    {
      // A lone identifier counts as one.
      get { return 1; }
    }
  }
}
