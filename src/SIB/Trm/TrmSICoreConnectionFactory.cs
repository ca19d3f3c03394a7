using System;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Trm
{
  /* 
   * Factory class for Core API ConnectionFactory. This class uses the
   * Service Integration implementation of the Core API.  Instances of
   * this class must be obtained using the Instance property.
   */
  public abstract class TrmSICoreConnectionFactory : ISICoreConnectionFactory {
    /// <summary>
    /// The implementation is resolved by name at run time, so renaming or moving that class breaks
    /// initialisation rather than compilation.
    /// </summary>
    private const string CLIENT_FACTORY_IMPL = "IBM.XMS.SIB.Trm.TrmSICoreConnectionFactoryImpl";

    private static readonly Util.TraceComponent tc =
     Util.Tr.Register(
       typeof(TrmSICoreConnectionFactory),
       TrmConstants.TRACE_GROUP,
       TrmConstants.MESSAGE_RESOURCE_BUNDLE);

    private static readonly TrmSICoreConnectionFactory instance_;
    private static readonly Exception createException_;

    /* 
     * Create an SICoreConnection based on the detail in connectionProperties,
     * and using the specified username and password.
     */
    internal abstract ISICoreConnection CreateConnection(Credentials credentials, SICoreConnectionProperties connectionProperties);

    /**
   * Creates the singleton instance of the TrmSICoreConnectionFactory implementation.
   */
    static TrmSICoreConnectionFactory() {
      if (tc.EntryEnabled) {Util.Tr.Entry(tc, "static TrmSICoreConnectionFactory");}
     
      try {
        // Type.GetType returns null for a name it cannot resolve, and Activator.CreateInstance
        // then throws. That exception, and a failed cast, are both caught below.
        instance_ = (TrmSICoreConnectionFactory)Activator.CreateInstance(Type.GetType(CLIENT_FACTORY_IMPL));
      }
      catch (Exception exception) {
        Util.FFDCFilter.ProcessException(exception, "IBM.XMS.SIB.Trm.TrmSICoreConnectionFactory.TrmSICoreConnectionFactory", "XMS_TRM_2");
        Util.Tr.Error(tc, "EXCP_DURING_INIT_CWSIT0024", new object[] { CLIENT_FACTORY_IMPL, exception });

        //Can't throw any exceptions without altering the signature of this constructor and getInstance, which would
        //break API comapitablity but need to be able to throw an exception when instance gets referenced.
        createException_ = exception;
      }

      if (tc.EntryEnabled) {Util.Tr.Exit(tc, "static TrmSICoreConnectionFactory");}
    }

    public static TrmSICoreConnectionFactory Instance {
      get {

        // After static initialisation exactly one of instance_ and createException_ is non-null.
        if (instance_ != null) {
          return instance_;
        }

        // The same stored exception object is thrown on every access, and each throw resets its
        // stack trace to this getter.
        throw createException_;
      }
    }
     

    /* 
   * Create an SICoreConnection based on the detail in connectionProperties,
   * and using the specified username and password.
   * 
   * @param username the username to authenticate
   * @param password the password to authenticate
   * @param connectionProperties the properties about the connection to create
   * 
   * @return SICoreConnection a connection based on the connectionProperties 
   * and using the username and password supplied.
   */
    public ISICoreConnection CreateConnection(string username, string password, SICoreConnectionProperties connectionProperties) {
      // The credential type is always user id plus password, because that is the only one
      // Credentials sets.
      return CreateConnection(new Credentials(username, password), connectionProperties);
    }

 }
}
