/*
 * An exception whose message is the supplied text, passed on unchanged with no prefix.
 */
using System;

namespace IBM.XMS.Match
{
  [Serializable]
  public class QuerySyntaxException : Exception
  {
    public QuerySyntaxException(System.String msg) :
      base(msg)
    {
    }
  }
}
