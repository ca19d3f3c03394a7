/*
 * Object pool: Add returns a bool and Remove returns an object, and the pool has a name, a count
 * and a maximum.
 */
using System;

namespace IBM.XMS.Util
{
   public interface IPool
    {
        bool Add(object obj);
        object Remove();
        String Name { get;}
        int Count { get;}
        int MaxObjects { get;}
    }
}
