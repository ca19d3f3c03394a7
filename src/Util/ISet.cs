/*
 * Set contract built on ICollection, with add, remove, bulk add, membership, clear and emptiness
 * checks.
 */
using System.Collections;

namespace IBM.XMS.Util
{
    public interface ISet : ICollection
    {
		new bool Add(object O);

		void Remove(object O);

		void Clear();

		bool AddAll(ICollection collection);

		bool Contains(object O);

		bool IsEmpty();

		bool Equals(object o);
    }
}
