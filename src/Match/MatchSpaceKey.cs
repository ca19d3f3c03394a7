namespace IBM.XMS.Match
{
  // Get the identifier (variable/property) values from an identifier and a 
  // position map. The PositionMap holds positions of a limited number of identifiers.
  // 
  // This is passed to the containsMatch call along a match
  // space iterator object.
  // 
  // Returns the Java base object for the value of an identifier given
  // an identifier and the position->value map. Returns null
  // if id == null or the value is not set.
  public interface IMatchSpaceKey
  {
    object GetIdentifierValue(Identifier id, bool ignoreType);
  }

  /* @see IMatchSpaceKey */
  internal struct MatchSpaceKey_Fields
  {
    /// <summary>
    /// A shared key that has no value for any identifier, so every identifier evaluates as null
    /// (unknown).
    /// </summary>
    public static readonly IMatchSpaceKey DUMMY = new AnonymousClassMatchSpaceKey();
  }

  internal class AnonymousClassMatchSpaceKey : IMatchSpaceKey
  {
    public virtual object GetIdentifierValue(Identifier id, bool ignoreType)
    {
      return null;
    }
  }
}
