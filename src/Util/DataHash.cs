using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// SHA1 hash entry point, with optional overriden for truncated hashes.
    /// </summary>
    public sealed class DataHash
    {
        /// <summary>
        /// Creates a XMS compatible hash using SHA-1 algorithm.
        /// </summary>
        public static Int64 Hash(byte[] data)
        {
            // Only the first 64 bits of the 160-bit SHA-1 digest are kept. h0 becomes the high
            // half and h1 the low half. For "abc" the digest begins A9993E36 4706816A, so the
            // result is 0xA9993E364706816A.
            int[] hash = Calculate(data);
            // The mask stops a negative hash[1] from sign-extending over the high half. Without
            // it, hash[1] = -1 would make the whole result -1.
            return (((Int64)hash[0]) << 32) | ((Int64)hash[1] & 0xffffffff);
        }

        /// <summary>
        /// Creates a XMS compatible hash using SHA-1 algorithm.
        /// The hash is returned in the supplied byte array.
        /// </summary>
        /// <param name="data">The data from which to create the hash</param>
        /// <param name="output">A byte array of up to 20 bytes. The hash is truncated to the size of the specified array length.</param>
        public static void Hash(byte[] data, byte[] output)
        {
            // No output, no service
            int outLength = output.Length;
            if (outLength == 0)
                return;

            // Work out the hash, and then copy the number of bytes the caller has
            // asked for
            int[] hash = Calculate(data);

            // Bytes are taken big-endian from h0 through h4, so output[0] is the top byte of h0. v
            // steps through the shifts 24, 16, 8 and 0, then moves to the next word. At most 20
            // bytes are written, and any output bytes past 20 keep their previous values.
            int index = 0;
            int upto = 0;
            int v = 24;
            while (index < outLength && upto < 5)
            {
                output[index] = (byte)((uint)hash[upto] >> v);
                if (v == 0)
                {
                    v = 32;
                    upto++;
                }
                index++;
                v -= 8;
            }

            return;
        }

        /// <summary>
        /// Plain SHA-1 over the whole array, returning the five 32-bit state words h0..h4. The
        /// arithmetic relies on unchecked int wrap-around. The unchecked casts are needed only
        /// because those constants exceed int.MaxValue.
        /// </summary>
        private static int[] Calculate(byte[] data)
        {
            int h0 = 0x67452301;
            int h1 = unchecked((int)0xEFCDAB89);
            int h2 = unchecked((int)0x98BADCFE);
            int h3 = 0x10325476;
            int h4 = unchecked((int)0xC3D2E1F0);

            // tag is reused for every 64-byte block. A word not rewritten in a block keeps its
            // value from the previous block, which is why the padding code below zeroes slots
            // explicitly.
            int[] tag = new int[80];
            int length = data.Length;

            int offset = 0;
            int k, t;
            // count is the number of whole big-endian 32-bit words. The 0 to 3 trailing bytes are
            // handled by the padding step.
            int count = length >> 2;
            bool done = false, paddingAdded = false;
            while (!done)
            {
                t = 0;
                while (t < 16 && count > 0)
                {
                    // Place 'count' 32 bit integers into tag array
                    tag[t++] = ((data[offset + 3] & 0x000000ff) |
                               ((data[offset + 2] & 0x000000ff) << 8) |
                               ((data[offset + 1] & 0x000000ff) << 16) |
                               ((data[offset + 0] & 0x000000ff) << 24));
                    count--;
                    offset += 4;
                }

                // Fewer than 16 data words means the message ends inside this block. The trailing
                // bytes and the 0x80 marker share one word. For example, length 5 gives pad 1, so
                // the word is data[4], then 0x80, then two zero bytes.
                if (t < 16)
                {
                    if (!paddingAdded)
                    {
                        // set up the 10* padding
                        int pad = length % 4;
                        int apad = 0;
                        for (int i = 0; i < pad; i++)
                        {
                            apad |= ((data[offset + i] & 0x000000ff) << 24 - 8 * i);
                        }
                        tag[t++] = apad | (1 << ((31 - pad * 8)));
                        // If the marker word lands in slot 14 or 15, there is no room for the
                        // length. This block is finished with zeros, and the next pass builds a
                        // block of 14 zero words followed by the length.
                        if (t == 15)
                            tag[15] = 0;
                        paddingAdded = true;
                    }
                    // Words 14 and 15 hold the message length in bits as a 64-bit big-endian
                    // value: length >> 29 is the high word and length << 3 the low word. For
                    // length 5 they are 0 and 40.
                    if (t <= 14)
                    {
                        while (t < 14)
                        {
                            tag[t++] = 0;
                        }
                        tag[14] = (int)((uint)length >> 29);
                        tag[15] = (length << 3);
                        done = true;
                    }
                    // Setting t to 16 makes the expansion below start after the sixteen input
                    // words, both for the final block and for the extra length-only block.
                    t = 16;
                }

                while (t < 80)
                {
                    // w[i] = (w[i-3] xor w[i-8] xor w[i-14] xor w [i-16]) leftrotate 1
                    int temp;
                    // temp >> 31 is an arithmetic shift, so & 1 keeps only the top bit for the
                    // one-bit rotate.
                    tag[t] = (temp = tag[t - 3] ^ tag[t - 8] ^ tag[t - 14] ^ tag[t - 16]) << 1 | (temp >> 31 & 1);
                    t++;
                }

                int A = h0,
                   B = h1,
                   C = h2,
                   D = h3,
                   E = h4;
                t = 0;
                while (t < 20)
                {
                    // temp = (A leftrotate 5) + ((B and C) or ((not B) and D)) + E + w[j] + 0x5A827999
                    int temp = ((A << 5) | (int)((uint)A >> 27)) + ((B & C) | (~B & D)) + E + tag[t] + 0x5A827999;
                    E = D;
                    D = C;
                    C = (B << 30) | (int)((uint)B >> 2);
                    B = A;
                    A = temp;
                    t++;
                }

                while (t < 40)
                {
                    // temp = (A leftrotate 5) + (B xor C xor D) + E + w[j] + 0x6ED9EBA1
                    int temp = ((A << 5) | (int)((uint)A >> 27)) + (B ^ C ^ D) + E + tag[t] + 0x6ED9EBA1;
                    E = D;
                    D = C;
                    C = (B << 30) | (int)((uint)B >> 2);
                    B = A;
                    A = temp;
                    t++;
                }

                while (t < 60)
                {
                    // temp = (A leftrotate 5) + ((B and C) or (B and D) or (C and D)) + E + w[j] + 0x8F1BBCDC
                    int temp = ((A << 5) | (int)((uint)A >> 27)) + ((B & C) | (B & D) | (C & D)) + E + tag[t] + unchecked((int)0x8F1BBCDC);
                    E = D;
                    D = C;
                    C = (B << 30) | (int)((uint)B >> 2);
                    B = A;
                    A = temp;
                    t++;
                }

                while (t < 80)
                {
                    // temp = (A leftrotate 5) + (B xor C xor D) + E + w[j] + 0xCA62C1D6
                    int temp = ((A << 5) | (int)((uint)A >> 27)) + (B ^ C ^ D) + E + tag[t] + unchecked((int)0xCA62C1D6);
                    E = D;
                    D = C;
                    C = (B << 30) | (int)((uint)B >> 2);
                    B = A;
                    A = temp;
                    t++;
                }

                // h0 = h0 + a
                // h1 = h1 + b
                // h2 = h2 + c
                // h3 = h3 + d
                // h4 = h4 + e
                A = h0 += A;
                B = h1 += B;
                C = h2 += C;
                D = h3 += D;
                E = h4 += E;
            }

            return new int[5] { h0, h1, h2, h3, h4 };
        }
    }
}
