/*
 * Wraps a byte array as an identifier with value equality, a matching hash and an uppercase hex
 * string. It copies the array in and out, so callers cannot change it afterwards.
 */
using System;
using System.Text;

namespace IBM.XMS.Util
{
    /// <summary>
    /// An 8-byte unique identifier as sent on the wire.
    /// </summary>
    public class SIBUuid8
    {
        private byte[] bytes_;

        public SIBUuid8(byte[] bytes)
        {
            // A null array throws here; the copy keeps later changes to the caller's array from
            // altering this identifier.
            bytes_ = (byte[])bytes.Clone();
        }

        public byte[] ToByteArray()
        {
            return (byte[])bytes_.Clone();
        }

        public override bool Equals(object obj)
        {
            SIBUuid8 other = obj as SIBUuid8;
            if (other == null || other.bytes_.Length != bytes_.Length)
            {
                return false;
            }
            for (int i = 0; i < bytes_.Length; i++)
            {
                if (bytes_[i] != other.bytes_[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (byte b in bytes_)
            {
                // Polynomial hash over the bytes, so equal contents give equal hashes, as Equals
                // requires. For example, bytes {1, 2} give 1*31 + 2 = 33.
                hash = hash * 31 + b;
            }
            return hash;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(bytes_.Length * 2);
            foreach (byte b in bytes_)
            {
                // Two hex digits per byte, so eight bytes give sixteen characters; {0x0A, 0xFF}
                // gives "0AFF".
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
