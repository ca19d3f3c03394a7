using System;
using System.Reflection;

namespace IBM.XMS
{
#if !(CMS)
#if !XMSCLIENT
    /// <summary>
    /// An abstract base class representing an object that can 
    /// find and create other factories for XMS administered objects and other classes in the XMS API.
    /// </summary>
    public abstract class XMSFactoryFactory
    {
        #region Fields

        private const string WPM_FACTORY_FACTORY = "IBM.XMS.Impl.WpmFactoryFactoryImpl";
        private const string WMQI_FACTORY_FACTORY = "IBM.XMS.Impl.WmqiFactoryFactoryImpl";
        private const string XMS_CLIENT_FACTORY_FACTORY = "IBM.XMS.Client.Impl.XmsFactoryFactoryImpl";

        private const string XMS_IMPL_ASSEMBLY = "IBM.XMS.Impl";
        private const string XMS_CLIENT_IMPL_ASSEMBLY = "IBM.XMS.Client.Impl";
        private const string XMS_UTIL_ASSEMBLY = "IBM.XMS.Util";
        private const string XMS_API_RESOURCE_BUNDLE = "IBM.XMS.NLS.XMSAPMessages";

        // connection type
        private static XMSFactoryFactory wpmInstance_ = null;
        private static XMSFactoryFactory wmqiInstance_ = null;
        private static XMSFactoryFactory xmsFacFac_ = null;

        #endregion Fields

        #region Properties

        public abstract IConnectionMetaData MetaData { get; }

        #endregion

        #region Methods

        #region Create methods
        /// <summary>
        /// Create a new ConnectionFactory
        /// </summary>
        public abstract IConnectionFactory CreateConnectionFactory();
        public abstract IDestination CreateQueue(string name);
        public abstract IDestination CreateTopic(string name);
        #endregion

        #region Static methods

        /// <summary>
        /// Returns an instance of the factory factory 
        /// </summary>
        public static XMSFactoryFactory GetInstance(int connectionType)
        {
            switch (connectionType)
            {
                case 3:
                    {
                        if (wpmInstance_ == null)
                        {
                            wpmInstance_ = IBM.XMS.Impl.WpmFactoryFactoryImpl.Instance;
                        }
                        return wpmInstance_;
                    }
                case 2:
                    {
                        if (wmqiInstance_ == null)
                        {
                            wmqiInstance_ = IBM.XMS.Impl.WmqiFactoryFactoryImpl.Instance;
                        }
                        return wmqiInstance_;
                    }
                case 1:
                    {
                        if (xmsFacFac_ == null)
                        {
                            xmsFacFac_ = IBM.XMS.Client.Impl.XmsFactoryFactoryImpl.GetClientFactory(1);
                        }
                        return xmsFacFac_;
                    }
                default:
                    {
                        throw new NotSupportedException("Connection type " + connectionType.ToString() + " not supported.");
                    }
            }
        }

        private static XMSFactoryFactory GetXmsFactory(int connectionType)
        {
            XMSFactoryFactory factory = null;
            try
            {
                Assembly asm = Assembly.Load(XMS_CLIENT_IMPL_ASSEMBLY + ",PublicKeyToken=d2666ab12fca862b,Version=9.4.4.0,Culture=Neutral");
                if (asm == null)
                {
                    throw new Exception("Could not load assembly " + XMS_IMPL_ASSEMBLY);
                }
                Type ff = asm.GetType(XMS_CLIENT_FACTORY_FACTORY, true);
                Type[] param = new Type[1];
                param[0] = typeof(Int32);
                factory = (XMSFactoryFactory)ff.GetMethod("GetClientFactory",
                    param).Invoke(null, new object[] { connectionType });
            }
            catch (Exception e)
            {
                throw new Exception("Fatal error. Failed to initialize XMSFactoryFactory", e);
            }
            return factory;
        }

        private static XMSFactoryFactory GetFactory(string assemblyName)
        {
            XMSFactoryFactory factory = null;
            try
            {
                Assembly asm = Assembly.Load(XMS_IMPL_ASSEMBLY + ",PublicKeyToken=d2666ab12fca862b,Version=9.4.4.0,Culture=Neutral");
                if (asm == null)
                {
                    throw new Exception("Could not load assembly " + XMS_IMPL_ASSEMBLY);
                }
                Type ff = asm.GetType(assemblyName, true);
                factory = (XMSFactoryFactory)ff.GetProperty("Instance").GetGetMethod().Invoke(null, new object[] { });
            }
            catch (Exception e)
            {
                throw new Exception("Fatal error. Failed to initialize XMSFactoryFactory", e);
            }
            return factory;
        }

        internal static Exception CreateXMSAPIException(Type classType,
             string messageName,
             object[] messageParams,
             object caller,
             Exception caughtException,
             string probeId)
        {
            Exception e = null;
            try
            {
                e = IBM.XMS.Util.ExceptionHelper.Create(classType, messageName, messageParams, IBM.XMS.Util.Tr.Register(typeof(XMSFactoryFactory), "XmsExternal", XMS_API_RESOURCE_BUNDLE).NLSHelper, caller, caughtException, probeId);
            }
            catch (Exception ex)
            {
                throw new Exception("Internal error. Failed to create exception for error condition " + messageName, ex);
            }

            return e;
        }

        #endregion Static methods

        #endregion Methods


    }
#endif
#endif

}
