/*
 * Notices an object receives when pooling is attempted and when it is taken out of a pool.
 */
namespace IBM.XMS.Util
{
    public interface IPooledObject
    {
        void AttemptToPoolNotication();
        void RemovedFromPoolNotification();
    }
}
