/*
 * Holds provider property name strings and destination type codes: 1 for queue, 2 for topic, -1
 * for unknown.
 */
using System;

namespace IBM.XMS.Provider
{
  public abstract class ProviderConstants
  {
    /// <summary>
    /// XMS Provider specified connection properties
    /// </summary>

    public static readonly System.String PROVIDER_BATCH_SIZE = "PROVIDER_BATCH_SIZE";
    public static readonly System.String PROVIDER_SYNC_CONSUMER_SUPPORTED = "PROVIDER_SYNC_CONSUMER_SUPPORTED";
    public static readonly System.String PROVIDER_CONSUMER_CACHE_ASYNC_MESSAGES = "PROVIDER_CONSUMER_CACHE_ASYNC_MESSAGES";

    public const int PROVIDER_DESTINATION_TYPE_QUEUE = 1;
    public const int PROVIDER_DESTINATION_TYPE_TOPIC = 2;

    public static readonly System.String PROVIDER_DESTINATION_TYPE = "PROVIDER_DESTINATION_TYPE";
    /// <summary>
    /// Static readonly rather than const, so callers read this value at run time instead of
    /// compiling it in.
    /// </summary>
    public static readonly int PROVIDER_DESTINATION_TYPE_UNKNOWN = - 1;
  }
}
