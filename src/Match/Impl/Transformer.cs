using System;

namespace IBM.XMS.Match.Impl
{
  internal sealed class Transformer : ITransformer
  {
    public ISelector Resolve(ISelector tree, IResolver resolver, IPositionAssigner positionAssigner)
    {
      // Identifiers are replaced by what the resolver returns. Operators have their own operand
      // array rewritten in place and are returned themselves. Other selectors come back unchanged.
      Identifier id = tree as Identifier;
      if (id != null)
        return resolver.Resolve(id, positionAssigner);
      Operator op = tree as Operator;
      if (op != null)
      {
        for (int i = 0; i < op.operands.Length; i++)
          op.operands[i] = Resolve(op.operands[i], resolver, positionAssigner);
      }
      return tree;
    }
  }

  /// <summary>
  /// Resolves each identifier to itself: its value is looked up by name in the message.
  /// </summary>
  internal sealed class MinimalResolver : IResolver
  {
    public ISelector Resolve(Identifier id, IPositionAssigner positionAssigner)
    {
      return id;
    }
  }

  internal sealed class PositionAssigner : IPositionAssigner
  {
  }
}
