/*
 * Makes buffers from a capacity, a whole array or an array slice, and takes them back through
 * Release.
 */
namespace IBM.XMS.Util
{
    public interface IByteBufferFactory
    {
        bool MustReleaseBuffers { get;}

        IByteBuffer Make(int capacity);

        IByteBuffer Make(byte[] buffer);

        IByteBuffer Make(byte[] buffer, int offset, int length);

        void Release(IByteBuffer byteBuffer);
    }
}
