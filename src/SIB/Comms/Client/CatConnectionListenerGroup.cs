using System;
using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// Provides the methods to manage a group of SICoreConnectionListeners
    /// </summary>
    internal sealed class CatConnectionListenerGroup
    {
        /// <summary>
        /// Nothing prevents duplicates or null entries, and no locking is done here.
        /// </summary>
        private ArrayList listeners_;

        public CatConnectionListenerGroup()
        {
            listeners_ = new ArrayList();
        }

        /// <summary>
        /// Add a new listner to the collection of listners
        /// </summary>
        /// <param name="listener"></param>
        public void Add(ISICoreConnectionListener listener)
        {
            // Adding the same listener twice makes it appear twice in ConnectionListeners.
            listeners_.Add(listener);
        }

        /// <summary>
        /// Remove a listner
        /// </summary>
        /// <param name="listener"></param>
        public void Remove(ISICoreConnectionListener listener)
        {
            // Only the first matching entry is removed. A listener that is not present is ignored.
            listeners_.Remove(listener);
        }

        /// <summary>
        /// Return an array of the connection listeners that are currently registered.
        /// </summary>
        /// <returns></returns>
        public ISICoreConnectionListener[] ConnectionListeners
        {
            get
            {
                // Returns a new array each call, so callers can iterate it while listeners are
                // added or removed. An empty group gives a zero-length array.
                int sizeListeners = listeners_.Count;

                ISICoreConnectionListener[] cll = new ISICoreConnectionListener[sizeListeners];
                listeners_.CopyTo(0, cll, 0, sizeListeners);
                return cll;
            }
        }
        /// <summary>
        /// Clear the collection of connection listeners
        /// </summary>
        public void RemoveAllElements()
        {
            listeners_.Clear();
        }
    }
}
