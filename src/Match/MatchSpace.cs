using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// The match space of a topic tree.
  /// </summary>
  public interface IMatchSpace
  {
    /// <summary>
    /// Checks the topic (or topic pattern) for misplaced separators and wildcards.
    /// </summary>
    /// <exception cref="InvalidTopicSyntaxException">if the topic is not valid</exception>
    void CheckTopicSyntax(System.String topic);
  }
}
