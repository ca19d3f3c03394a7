using System;

/**
 * An exception thrown because a message property has an unexpected type.
 * <p>
 * Perhaps a message has property that has the same name an identifier in a selector,
 * but a different type. The message in error is passed to the PositionMap object
 * in the ISelector.assignPositions call.  
 */
namespace IBM.XMS.Match
{
  [Serializable]
  public class BadMessageFormatMatchingException : Exception
  {
    public BadMessageFormatMatchingException()
    {
    }

    /// <summary>
    /// The text always starts with "Error in matching: ", so callers pass only the specific detail.
    /// </summary>
    public BadMessageFormatMatchingException(System.String s) :
      base("Error in matching: " + s)
    {
    }
  }
}
