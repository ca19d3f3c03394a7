/*
 * Spreads pooled objects across an array of IPool instances built by the supplied delegate, so
 * that different threads tend to start at different pools. Checkout and Checkin both pick a
 * starting pool from the current managed thread id and then walk the others in a ring. An optional
 * IPoolManagerPolicy can supply an object before the pools are searched and can replace an object
 * before it is pooled; it is also told after each successful remove or add. Objects implementing
 * IPooledObject are notified on the way in and out, and IPoolManagerHelper objects record the
 * index of the pool that accepted them.
 */
using System;
using System.Threading;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Spreads pooled objects over several pools to reduce contention.
    /// An object implementing IPoolManagerHelper remembers the pool it was put into
    /// and goes back to that pool first.
    /// </summary>
    public class PoolManager
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(PoolManager), "XmsUtil", "IBM.XMS.CWSICMessages");

        /// <summary>
        /// Marks an IPoolManagerHelper that belongs to no pool, so Checkin picks its starting pool
        /// from the thread id instead.
        /// </summary>
        public const short InvalidPoolIdValue = -1;

        private string name_;
        private IPool[] pools_;
        private IPoolManagerPolicy policy_;

        public PoolManager(int numPools, CreatePoolHandler createPool, object context, Type objectType, IPoolManagerPolicy policy, string name)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "PoolManager", new object[] { numPools, context, objectType, policy, name });

            name_ = name;
            policy_ = policy;
            pools_ = new IPool[numPools];
            for (int i = 0; i < numPools; i++)
            {
                // Each pool is named after the manager plus its index, so "conn" with three pools
                // gives "conn_0", "conn_1" and "conn_2". numPools must be at least one, because
                // both Checkout and Checkin take the thread id modulo the pool count.
                pools_[i] = createPool(name + "_" + i, context);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "PoolManager");
        }

        /// <summary>
        /// Takes an object out of the pools; null if all pools are empty.
        /// </summary>
        public object Checkout()
        {
            object obj = null;
            if (policy_ != null)
            {
                obj = policy_.PreCheckPoolsForObject();
                if (obj != null)
                {
                    return obj;
                }
            }

            // With 4 pools, thread 6 tries pools 2, 3, 0 and 1, stopping at the first that yields
            // an object.
            int start = Thread.CurrentThread.ManagedThreadId % pools_.Length;
            for (int i = 0; i < pools_.Length && obj == null; i++)
            {
                obj = pools_[(start + i) % pools_.Length].Remove();
            }

            if (obj == null)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, name_ + ": all pools empty");
                // The policy decides what an empty search returns; without a policy the caller
                // gets null.
                return policy_ != null ? policy_.NoObjectsAvailable() : null;
            }

            if (obj is IPooledObject)
            {
                ((IPooledObject)obj).RemovedFromPoolNotification();
            }
            // Reached only when the object came from the pools, not from PreCheckPoolsForObject.
            if (policy_ != null)
            {
                policy_.PostRemoveObjectFromPool();
            }
            return obj;
        }

        /// <summary>
        /// Puts an object back into the pools; false if all pools are full.
        /// </summary>
        public bool Checkin(object obj)
        {
            if (obj is IPooledObject)
            {
                ((IPooledObject)obj).AttemptToPoolNotication();
            }
            if (policy_ != null)
            {
                // The policy may substitute the object; the replacement is the one that is tagged
                // and added.
                obj = policy_.PrePoolObject(obj);
            }

            IPoolManagerHelper helper = obj as IPoolManagerHelper;
            // An object that remembers its pool goes back there first; otherwise the thread id
            // picks the start, as in Checkout.
            int start = (helper != null && helper.PoolId != InvalidPoolIdValue)
                ? helper.PoolId
                : Thread.CurrentThread.ManagedThreadId % pools_.Length;

            for (int i = 0; i < pools_.Length; i++)
            {
                short poolId = (short)((start + i) % pools_.Length);
                if (helper != null)
                {
                    // The id is set before Add so it is already right while the object sits in the
                    // pool; after a failed Add, the next attempt overwrites it.
                    helper.PoolId = poolId;
                }
                if (pools_[poolId].Add(obj))
                {
                    if (policy_ != null)
                    {
                        policy_.PostPoolObject();
                    }
                    return true;
                }
            }

            if (helper != null)
            {
                // When every pool is full, the stored id is reset so a later Checkin does not
                // start at a pool that refused it.
                helper.PoolId = InvalidPoolIdValue;
            }
            if (tc.DebugEnabled) Tr.Debug(tc, name_ + ": all pools full");
            return false;
        }
    }
}
