/*
 * Maps each failure site in the TRM client to the probe id string passed to
 * FFDCFilter.ProcessException, with the comment above each constant naming its method.
 */
namespace IBM.XMS.SIB.Trm {
  /// <summary>
  /// The shown callers pass the literals XMS_TRM_1 and XMS_TRM_2 rather than these constants, so
  /// the literals and these values must be kept equal by hand.
  /// </summary>
  class TrmProbeIds {
    //ClientAttachHandler.Connect
    internal const string ClientAttachHandler_Connect_1 =
      "XMS_TRM_1";

    //TrmSICoreConnectionFactory.TrmSICoreConnectionFactory
    internal const string TrmSICoreConnectionFactory_TrmSICoreConnectionFactory_1 =
      "XMS_TRM_2";

    //TrmSICoreConnectionFactoryImpl.CreateConnection
    internal const string TrmSICoreConnectionFactoryImpl_CreateConnection_1 =
      "XMS_TRM_3";

    //TrmSICoreConnectionFactoryImpl.Bootstrap
    internal const string TrmSICoreConnectionFactoryImpl_Bootstrap_1 =
      "XMS_TRM_4";

    //TrmSICoreConnectionFactoryImpl.Bootstrap
    internal const string TrmSICoreConnectionFactoryImpl_Bootstrap_2 =
      "XMS_TRM_5";

    //TrmSICoreConnectionFactoryImpl.Attach
    internal const string TrmSICoreConnectionFactoryImpl_Attach_1 =
      "XMS_TRM_6";
  }
}
