using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// Resolves the identifiers of a parsed selector (see ITransformer.Resolve).
  /// </summary>
  public interface IResolver
  {
    /// <summary>
    /// The result takes the identifier's place in the tree. MinimalResolver returns the identifier
    /// itself.
    /// </summary>
    ISelector Resolve(Identifier id, IPositionAssigner positionAssigner);
  }

  /// <summary>
  /// Assigns the positions of resolved identifiers.
  /// </summary>
  public interface IPositionAssigner
  {
  }

  /// <summary>
  /// Rewrites a parsed selector, replacing each identifier with what the resolver gives for it.
  /// </summary>
  public interface ITransformer
  {
    ISelector Resolve(ISelector tree, IResolver resolver, IPositionAssigner positionAssigner);
  }
}
