using System;
using IBM.XMS.Util;

namespace IBM.XMS.Match
{
  /// <summary>
  /// Matching resolves MATCHING_CLASS_NAME with Type.GetType, so it must stay a full type name that
  /// lookup can find. The two separator strings are built from the char constants ("//" and "//."),
  /// so changing a separator or stop char changes them too.
  /// </summary>
  internal struct MatchSpaceConstants
  {
    /// <summary>
    /// The fully qualified name of the "main" class for
    /// message matching
    /// </summary>
    public const string MATCHING_CLASS_NAME = "IBM.XMS.Match.Impl.MatchingImpl";

    /// <summary>
    /// The name of the XMS_MATCH trace group
    /// </summary>
    public const string MSG_GROUP = "XmsMatchspace";

    /// <summary>
    /// The name of the XMS_MATCH message bundle
    /// </summary>
    public const string MSG_BUNDLE = "IBM.XMS.CWSIHMessages";

    /// <summary>
    /// To compile mixed wild/non-wild queries, we put a marker implying a queue.length wild segment
    /// at the head of any all-nonwild selectors.
    /// </summary>
    public static readonly char NONWILD_MARKER = (char) 0x1;

    /// <summary>
    /// Since we don't need the regexpr JAR to do topic matching, here the special topic chars
    /// are defined. Separates SubTopics
    /// </summary>
    public static readonly char SUBTOPIC_SEPARATOR_CHAR = '/';

    /// <summary>
    /// For mtching exactly one SubTopic
    /// </summary>
    public static readonly char SUBTOPIC_MATCHONE_CHAR = '*';

    /// <summary>
    /// For matching zero or more SubTopics
    /// </summary>
    public static readonly char SUBTOPIC_STOP_CHAR = '.';

    /// <summary>
    /// To represent the sequence "//".
    /// </summary>
    public static readonly System.String SUBTOPIC_DOUBLE_SEPARATOR_STRING = System.String.Concat(
      SUBTOPIC_SEPARATOR_CHAR, SUBTOPIC_SEPARATOR_CHAR);

    /// <summary>
    /// This is the side-effect occurred due to the above grabbing.
    /// </summary>
    public static readonly System.String SUBTOPIC_DOUBLE_SEPARATOR_STOP_STRING = System.String.Concat(
      SUBTOPIC_DOUBLE_SEPARATOR_STRING, SUBTOPIC_STOP_CHAR);
  }
}
