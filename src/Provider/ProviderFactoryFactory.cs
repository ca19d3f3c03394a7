using System;
using IBM.XMS.SIB.Comms.Client;

namespace IBM.XMS.Provider
{
  /// <summary>
  /// The Class Factory Factory pattern is used for implementing implementation-dependent interfaces like
  ///ProviderConnectionFactory, etc. This involves 3 interfaces viz., a)implementation-skeleton, b)
  ///implementation-main c)Factory. eg Classes  SICoreXAConnectionFactoryImpl extends ProviderConnectionFactoryImpl,
  ///implements ProviderConnectionFactory.
  ///<p>To port the API to any new SI infrastructure, all one has to do is implement the abstract class
  ///implementation-skeleton (eg) ProviderConnectionFactoryImpl,  implementation-main (eg)
  ///SICoreXAConnectionFactoryImpl. This leaves us with the Factory. To complete the port, all we have to do now is
  ///implement our own ProviderFactoryFactory that returns these new "classes" on invocation of the methods
  ///createProvider<interface>().
  ///
  /// <p> Using this pattern also allows the API jar to be standalone.
  ///For eg., while porting from Websphere to standalone WMQ, all one has to do is, just implement a wmq version of the
  ///ProviderFactoryFactory.This is much more simpler that tedious "import <package-name>" statements at the beginning of
  ///every class that references implementation-dependent interfaces.For eg., 
  ///
  ///<p><code>
  ///     ProviderConnection dlpc = ProviderFactoryFactory.getFactoryFactory().createProviderConnection() ... and so on
  ///</code>
  ///
  ///NOTE : To complete the *WMQ (or whatever other) port straight off, one will need to do the following :
  ///
  ///<br>a) In the wmq dir tree of the API, implement all implementation-skeleton classes.
  ///<br>b) In the wmq dir tree of the RawPublic tree, implement the implementation-main classes. In most cases, these will
  ///be exact duplicates of the "SICore..." classes with one or two little changes wherever required.
  ///<br>c) Implement the Factory class (ProviderFactoryFactory : already done - use it as-is).
  ///<br>d) Implement the right methods in the ProviderFactory returned by the ProviderFactoryFactory.
  ///
  /// </summary>
  public abstract class ProviderFactoryFactory
  {
    /// <summary>
    /// Create a ProviderMessageFactory for the System. 
    ///  If none exists, an empty message factory is created(returned).
    /// </summary>
    /// <returns>ProviderMessageFactory</returns>
    public abstract ProviderMessageFactory MessageFactory{ get; }

    /// <summary>
    /// Create a MatchSpace. This method returns the MatchSpace created if exists else
    ///creates a new one on SI platform.
    /// </summary>
    /// <returns>ProviderMatchSpace</returns>
    public abstract ProviderMatchSpace MatchSpace();

    /// <summary>
    /// Create a XmsFactory. This method returns the XmsFactory created if exists else
    ///creates a new one on SI platform.
    /// </summary>
    /// <returns>ProviderXmsFactory</returns>
    public abstract ProviderXmsFactory XmsFactory{ get; }

    /// <summary>
    /// Create a MetaData platform.
    /// </summary>
    /// <returns>ProviderMetaData</returns>
    public abstract ProviderMetaData MetaData{ get; }
    /// <summary>
    /// Create a new XmsConnectionFactory supporting the custom configuration
    /// mapped in the supplied Properties object.
    /// </summary>
    /// <returns>ProviderConnectionFactory</returns>
    /// <param name="properties">
    /// The configuration properties for this connection factory.
    /// </param>
    public abstract ProviderConnectionFactory CreateProviderConnectionFactory(XmsPropertyContext properties);
    
    /// <summary>
    /// Abstract. Which destType values are accepted, and how name and properties are used, is left
    /// to each implementation.
    /// </summary>
    public abstract ProviderDestination CreateProviderDestination(int destType, String name, XmsPropertyContext properties);

    /// <summary>
    /// These public static fields belong to ProviderFactoryFactory itself, not to each subclass, so
    /// every implementation in the process shares one slot per kind. Nothing in this class assigns
    /// them, so they stay null until other code does. Reads and writes have no synchronization
    /// here.
    /// </summary>
    public static ProviderMessageFactory providerMessageFactory = null;
    public static ProviderMatchSpace providerMatchspace = null;
    public static ProviderXmsFactory providerXmsFactory = null;  
  }
}
