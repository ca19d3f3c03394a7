/*
 * Implements IPool with a Stack, so objects come back last in, first out and an add is never
 * refused. Add and Remove lock the pool instance.
 */
using System;
using System.Collections;

namespace IBM.XMS.Util
{
    /// <summary>
    /// A synchronized pool that grows as objects are added.
    /// </summary>
    public class UnboundedObjectPool : IPool
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(UnboundedObjectPool), "XmsUtil", "IBM.XMS.CWSICMessages");

        private string name_;
        private Stack objects_;

        public UnboundedObjectPool(int initialCapacity, string name, Type objectType)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "UnboundedObjectPool", new object[] { initialCapacity, name, objectType });

            name_ = name;
            // initialCapacity only sizes the stack at the start; the stack grows past it as
            // needed.
            objects_ = new Stack(initialCapacity);

            if (tc.EntryEnabled) Tr.Exit(tc, "UnboundedObjectPool");
        }

        public bool Add(object obj)
        {
            lock (this)
            {
                objects_.Push(obj);
                // Always succeeds, so PoolManager never moves on from this pool to another during
                // Checkin.
                return true;
            }
        }

        /// <summary>
        /// Removes an object from the pool; null if the pool is empty.
        /// </summary>
        public object Remove()
        {
            lock (this)
            {
                return objects_.Count == 0 ? null : objects_.Pop();
            }
        }

        public string Name
        {
            get { return name_; }
        }

        public int Count
        {
            // Read without the lock, so the value may be stale while other threads add or remove.
            get { return objects_.Count; }
        }

        public int MaxObjects
        {
            // int.MaxValue stands for having no limit.
            get { return int.MaxValue; }
        }
    }
}
