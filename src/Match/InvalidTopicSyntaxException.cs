using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// Was it not possible to transform a string into a similar string of special
  /// characters? More than one double separator, and no trailing "/."?
  /// <p>
  /// Handing a malformed string of one of those special chars is a programming
  /// error-so it isn't worth the effort to distinguish between null as a value and
  /// getting a bad input.
  /// 
  /// See the Transformer class.
  /// </summary>
  [Serializable]
  public class InvalidTopicSyntaxException : Exception
  {
    /// <summary>
    /// The message is passed through unchanged. There is no parameterless constructor, so every
    /// throw site must supply its own text.
    /// </summary>
    public InvalidTopicSyntaxException(System.String msg) :
      base(msg)
    {
    }
  }
}
