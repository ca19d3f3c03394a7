using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// A synchronized pool holding at most a fixed number of objects.
    /// </summary>
    public class ObjectPool : IPool
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ObjectPool), "XmsUtil", "IBM.XMS.CWSICMessages");

        private string name_;
        private object[] objects_;
        private int count_;

        public ObjectPool(string name, int maxObjects)
            : this(name, maxObjects, null)
        {
        }

        /// <summary>
        /// objectType is only traced; the pool stores any object.
        /// </summary>
        public ObjectPool(string name, int maxObjects, Type objectType)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ObjectPool", new object[] { name, maxObjects, objectType });

            name_ = name;
            // maxObjects fixes the capacity: zero makes every Add fail, and a negative value makes
            // the array creation throw.
            objects_ = new object[maxObjects];

            if (tc.EntryEnabled) Tr.Exit(tc, "ObjectPool");
        }

        /// <summary>
        /// Adds an object to the pool; false if the pool is full.
        /// </summary>
        public bool Add(object obj)
        {
            lock (this)
            {
                if (count_ == objects_.Length)
                {
                    return false;
                }
                // A null obj is stored and takes a slot, and Remove later returns it looking like
                // an empty pool.
                objects_[count_++] = obj;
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
                if (count_ == 0)
                {
                    return null;
                }
                // Objects come out in last-in, first-out order.
                object obj = objects_[--count_];
                // Clearing the slot keeps the pool from holding a reference to an object it has
                // handed out.
                objects_[count_] = null;
                return obj;
            }
        }

        public string Name
        {
            get { return name_; }
        }

        public int Count
        {
            // Read without the lock, so the value can be stale while other threads add or remove.
            get { return count_; }
        }

        public int MaxObjects
        {
            get { return objects_.Length; }
        }
    }
}
