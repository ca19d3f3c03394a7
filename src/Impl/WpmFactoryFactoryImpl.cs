using System;

using IBM.XMS;
using IBM.XMS.Admin;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// The factory factory for WebSphere Platform Messaging: connections to a SIB messaging engine.
    /// </summary>
    public class WpmFactoryFactoryImpl : SICoreFactoryFactoryImpl
    {
        private static readonly WpmFactoryFactoryImpl instance_ = new WpmFactoryFactoryImpl();

        private WpmFactoryFactoryImpl()
            : base(XMSC.CT_WPM)
        {
        }

        public static WpmFactoryFactoryImpl Instance
        {
            get { return instance_; }
        }

        /// <summary>
        /// The object of an administered object of the WebSphere default messaging provider (SIB JMS), else null.
        /// </summary>
        public static object GetObject(Reference reference)
        {
            // Either SIB package prefix is accepted. CreateAdministeredObject then picks the kind
            // of object from the class name.
            if (!reference.ClassName.StartsWith("com.ibm.websphere.sib.") && !reference.ClassName.StartsWith("com.ibm.ws.sib."))
            {
                return null;
            }
            return instance_.CreateAdministeredObject(reference);
        }
    }
}
