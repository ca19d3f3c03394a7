using System;
using System.Collections;

namespace IBM.XMS.Util
{
    /// <summary>
    /// A list of objects that can be added and removed at either end. Not synchronized.
    /// </summary>
    public class LinkedList
    {
        /// <summary>
        /// Backed by an ArrayList, so adding or removing at the front shifts every element, while
        /// the back end is cheap.
        /// </summary>
        private ArrayList list_ = new ArrayList();

        public int Count
        {
            get { return list_.Count; }
        }

        public object this[int index]
        {
            get { return list_[index]; }
        }

        public void AddFirst(object obj)
        {
            list_.Insert(0, obj);
        }

        public void AddLast(object obj)
        {
            list_.Add(obj);
        }

        /// <summary>
        /// Removes and returns the first object, or null if the list is empty.
        /// </summary>
        public object RemoveFirst()
        {
            // An empty list gives null, so a stored null cannot be told apart from an empty list.
            if (list_.Count == 0)
            {
                return null;
            }
            object obj = list_[0];
            list_.RemoveAt(0);
            return obj;
        }

        /// <summary>
        /// Removes and returns the last object, or null if the list is empty.
        /// </summary>
        public object RemoveLast()
        {
            if (list_.Count == 0)
            {
                return null;
            }
            object obj = list_[list_.Count - 1];
            list_.RemoveAt(list_.Count - 1);
            return obj;
        }

        /// <summary>
        /// Removes only the first element that Equals obj; does nothing if none matches.
        /// </summary>
        public void Remove(object obj)
        {
            list_.Remove(obj);
        }

        public void Clear()
        {
            list_.Clear();
        }
    }
}
