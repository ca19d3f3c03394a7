using IBM.XMS.Util;


namespace IBM.XMS.SIB.JFAP
{
    /// <summary>
    /// A struct, so assignment copies all four fields, but data still refers to the same buffer.
    /// </summary>
    internal struct ReplyData
    {
        public IByteBuffer       data;           //payload
        public JFAPSegmentType   segmentType;    //reply seg type
        public ushort            requestNumber;  //req num
        public IoPriority        priority;       //priority    
    }
}
