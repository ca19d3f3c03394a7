/*
 * Hands out one shared factory that builds byte buffers from a capacity, a whole array or an array
 * slice. Release does nothing, and MustReleaseBuffers reports false, so callers need not return
 * buffers.
 */
using IBM.XMS;
namespace IBM.XMS.Util
{
    public sealed class ByteBufferFactory : IByteBufferFactory
    {
        private static IByteBufferFactory instance_;
        
        static ByteBufferFactory()
        {
            instance_ = new ByteBufferFactory();
        }

        public static IByteBufferFactory Instance
        {
            get { return instance_; }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain this factory.
        /// </summary>
        private ByteBufferFactory()
        {
        }

        public bool MustReleaseBuffers
        {
            get { return false; }
        }

        public IByteBuffer Make(int capacity)
        {
            return new IBM.XMS.Util.Impl.ByteBufferImpl(capacity);
        }

        public IByteBuffer Make(byte[] buffer)
        {
            return new IBM.XMS.Util.Impl.ByteBufferImpl(buffer);
        }

        public IByteBuffer Make(byte[] buffer, int offset, int length)
        {
            return new IBM.XMS.Util.Impl.ByteBufferImpl(buffer, offset, length);
        }

        /// <summary>
        /// Left empty; buffers are reclaimed by the garbage collector.
        /// </summary>
        public void Release(IByteBuffer byteBuffer) { }
    }
}
