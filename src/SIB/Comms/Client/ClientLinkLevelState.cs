/*
 * Holds per-link state: one CATHandshakeProperties made with the object and a transaction counter.
 * ClientSideConnection casts the HandshakeProperties back to CATHandshakeProperties to read the
 * negotiated version and capabilities.
 */
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client
{
    internal sealed class ClientLinkLevelState : ILinkLevelState
    {
        private int lastTransactionId_ = 0;
        private CATHandshakeProperties catHandshakeProperties_;

        public ClientLinkLevelState()
        {
            this.catHandshakeProperties_ = new CATHandshakeProperties();
        }

        #region Access methods for per-connection objects
        public IHandshakeProperties HandshakeProperties
        {
            get
            {
                return catHandshakeProperties_;
            }
        }
        #endregion Access methods for per-connection objects

        #region Methods

        /// <summary>
        /// The counter starts from 0, so the first call returns 1, then 2, 3 and so on.
        /// </summary>
        public int NextTransactionId()
        {
            lastTransactionId_ = lastTransactionId_ + 1;

            return lastTransactionId_;
        }

        // End Methods

        #endregion Methods
    }
}
