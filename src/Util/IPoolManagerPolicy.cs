namespace IBM.XMS.Util
{
   /// Interface for a policy for pool management.
   public interface IPoolManagerPolicy
    {
        /// <summary>
        /// Hooks run before and after taking or pooling an object; three return an object.
        /// </summary>
        object PreCheckPoolsForObject();
        object NoObjectsAvailable();
        void PostRemoveObjectFromPool();
        object PrePoolObject( object o);
        void PostPoolObject();
       }
}
