using System;

using System.Collections;


using System.IO;
namespace IBM.XMS.WMQI
{
	using System;

	/// <summary>
	/// Holds at most one StampPair per publisher pid, keyed by the pid. Insert fails on a pid
	/// already present, while the Set methods update the existing pair in place.
	/// </summary>
	internal class VectorClock : System.Collections.IEnumerable
	{
		/// <summary>
		/// Title: VectorClock.cs
		/// Description: 
		/// This class creates a vector clock having
		/// stamppair objects. it has methods to insert and get stamppair objects. the way it is designed,
		/// you can get the value of the stamp with a particular pid by passing pid as the key
		/// </summary>
		internal System.Collections.Hashtable vc;

		/// <summary>
		/// creating the datastructure for the vector clock (initialising a new empty vector clock with default capacity)
		/// </summary>
		public VectorClock()
		{
			vc = new System.Collections.Hashtable(4, .75f);
		}

		/// <summary>
		/// allows you to insert the publisher id you get from the message header and assigns a stamppair object to it
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <returns> stamppair object with the passed in pid </returns>
		public virtual StampPair Insert(long p)
		{
			StampPair sp = new StampPair(p, 0);
			// Hashtable.Add throws ArgumentException if p is already present; use ensureStampPair
			// or Set when the pid may exist.
			vc.Add(p, sp);
			return sp;
		}

		/// <summary>
		/// allows you to insert the publisher id you get from the message header and assigns
		/// a new stamppair object using the passed in timestamp to it
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <param name="t"> timestamp of the sequence number </param>
		/// <returns> stamppair object with the passed in pid and timestamp </returns>
		public virtual StampPair Insert(long p, long t)
		{
			StampPair sp = new StampPair(p, t);
			vc.Add(p, sp);
			return sp;
		}

		/// <summary>
		/// returns the sequence number/timestamp depending on the pid passed in.
		/// </summary>
		/// <param name="p"> is the pid of the the publisher not the clientid or the connectionname. </param>
		/// <returns> the sequence number/timestamp depending on the pid passed
		/// if there is no publisher  then a zero is returned. </returns>
		public long this[long p]
		{
			get
			{
				StampPair sp = (StampPair) vc[p];
				// An unknown pid reads as 0, the same as a stored stamp of 0.
				if (sp == null)
				{
					return 0;
				}
				else
				{
					return sp.stamp;
				}
			}
		}

		/// <summary>
		/// returns the stamppair object for this pid
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <returns> stamppair object for this pid </returns>
		public virtual StampPair GetStampPair(long p)
		{
			// Returns null for an unknown pid. The pair returned is the one held in the table, so
			// changing its stamp changes this clock.
			return (StampPair) vc[p];
		}

		/// <summary>
		/// this method checks if a stamppair object is already created for this pid.
		/// if not it inserts this pid and returns a new stamppair object .
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <returns> the existing stamppair object, or a newly inserted one if there was none </returns>
		public virtual StampPair ensureStampPair(long p)
		{
			StampPair sp = (StampPair) vc[p];
			if (sp == null)
			{
				return Insert(p);
			}
			else
			{
				return sp;
			}
		}

		/// <summary>
		/// sets a new timestamp for this publisher id and returns the old timestamp.
		/// if there was no stamppair object for this pid a new one is inserted
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <param name="t"> timestamp of the sequence number </param>
		/// <returns> the old timestamp, or zero if there was none </returns>
		public virtual long Set(long p, long t)
		{
			StampPair sp = (StampPair) vc[p];
			if (sp == null)
			{
				sp = new StampPair(p, t);
				vc.Add(p, sp);
				// A new pid reports 0 as its old stamp, which cannot be told apart from an earlier
				// stamp of 0.
				return 0;
			}
			else
			{
				long old = sp.stamp;
				sp.stamp = t;
				return old;
			}
		}

		/// <summary>
		/// sets a new timestamp for this publisher id.
		/// the difference between this method and <code>Set</code> method is that it returns a
		/// stamppair object if there was no stamppair previously for the pid and null if there was one already
		/// </summary>
		/// <param name="p"> pid of the publisher </param>
		/// <param name="t"> timestamp of the sequence number </param>
		/// <returns> its returns a stamppair object if there was no
		///         stamppair object previously </returns>
		public virtual StampPair SetAndReturnIfInserted(long p, long t)
		{
			StampPair sp = (StampPair) vc[p];
			if (sp == null)
			{
				sp = new StampPair(p, t);
				vc.Add(p, sp);
				return sp;
			}
			else
			{
				sp.stamp = t;
				return null;
			}
		}

		/// <summary>
		/// returns the enumerator object for the hashtable (class object vc is a hashtable)
		/// </summary>
		/// <returns> returns the enumerator object for the hashtable </returns>
		public virtual System.Collections.IEnumerator GetEnumerator()
		{
			return vc.GetEnumerator();
		}

		/// <summary>
		/// returns the size of the hashtable
		/// </summary>
		/// <returns> size of the hashtable (int) </returns>
		public virtual int Count
		{
			get
			{
				return vc.Count;
			}
		}

		/// <summary>
		/// clone's the vector clock (in to another vector clock)
		/// </summary>
		/// <returns> a new VectorClock </returns>
		public virtual VectorClock Clone()
		{
			// Insert builds new StampPair objects, so later stamp changes on either clock do not
			// reach the other.
			VectorClock vcClone = new VectorClock();
			System.Collections.IEnumerator et = vc.Values.GetEnumerator();
			StampPair sp;
			while (et.MoveNext())
			{
				sp = (StampPair) et.Current;
				vcClone.Insert(sp.pid, sp.stamp);
			}
			return vcClone;
		}

		/// <summary>
		/// returns a vectorclock only having
		/// stamppairs larger than the old vectorclock.
		/// </summary>
		/// <param name="oldvc"> the vectorclock to compare against </param>
		/// <returns> returns a vectorclock after comparing the caller's vc with the VectorClocks local vc
		/// if any of its stamps are larger than the caller's stamps of the same id then inserts that into the
		/// vectorclock and returns it </returns>
		public virtual VectorClock GetIncrementFromOld(VectorClock oldvc)
		{
			System.Collections.IEnumerator et = vc.Values.GetEnumerator();
			VectorClock vcnew = new VectorClock();
			StampPair sp;
			while (et.MoveNext())
			{
				sp = (StampPair) et.Current;
				// A pid missing from oldvc compares against 0, so it is included whenever its
				// stamp is positive; equal stamps are left out. This {1:5, 2:3} against old {1:5}
				// gives {2:3}.
				if (sp.stamp > oldvc[sp.pid])
				{
					vcnew.Set(sp.pid, sp.stamp);
				}
			}
			return vcnew;
		}

		/// <summary>
		/// prints out the vectorclock.
		/// </summary>
		public override string ToString()
		{
			System.Collections.IEnumerator et = vc.Values.GetEnumerator();
			string s = "VC=[";
			StampPair sp;
			while (et.MoveNext())
			{
				sp = (StampPair) et.Current;
				// Pairs come in Hashtable order, not pid order, and every pair is followed by a
				// comma, as in "VC=[(1,5),]".
				s = s + "(" + Convert.ToString(sp.pid) + "," + Convert.ToString(sp.stamp) + ")" + ",";
			}
			s = s + "]";
			return s;
		}

		/// <summary>
		/// writes the vector clock values in the DataOutput object .
		/// </summary>
		/// <param name="dos"> is the DataOutput object representing the target container to write to </param>
		public virtual void Write(System.IO.BinaryWriter dos)
		{
			// Layout is an Int32 count, then one pid and one stamp per entry in Hashtable order.
			// read takes each of these values as Int64, so both sides must agree.
			dos.Write(Count);
			System.Collections.IEnumerator et = vc.Values.GetEnumerator();
			while (et.MoveNext())
			{
				StampPair sp = (StampPair) et.Current;
				dos.Write(sp.pid);
				dos.Write(sp.stamp);
			}
		}

		/// <summary>
		/// reads the vector clock values from the DataInput object.
		/// </summary>
		/// <param name="dis"> is the DataInput object representing the source container to read from. </param>
		public virtual void read(System.IO.BinaryReader dis)
		{
			// Entries are merged into the current clock through Set rather than replacing it. Pids
			// not in the stream keep their stamps, and a repeated pid ends with the last value
			// read. A negative count reads nothing.
			int numStamps = dis.ReadInt32();
			for (int i = 0;i < numStamps;i++)
			{
				long p = dis.ReadInt64();
				long t = dis.ReadInt64();
				Set(p, t);
			}
		}
	}
}
