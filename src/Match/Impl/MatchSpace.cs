using System;
using IBM.XMS.WMQI;

namespace IBM.XMS.Match.Impl
{
  /// <summary>
  /// A match space over topics separated by '/', with the wildcards '+' (one level) and '#' (any levels).
  /// </summary>
  internal sealed class MatchSpace : IMatchSpace
  {
    public void CheckTopicSyntax(System.String topic)
    {
      // Any failure of the syntax check, whatever its exception type, is reported as
      // InvalidTopicSyntaxException for this topic.
      try
      {
        TopicHandler.CheckTopicSyntax(topic, MatchSpaceConstants.SUBTOPIC_SEPARATOR_CHAR, '+', '#');
      }
      catch (Exception)
      {
        throw new InvalidTopicSyntaxException(topic);
      }
    }
  }
}
