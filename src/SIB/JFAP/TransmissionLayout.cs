/*
 * Layout codes for a transmission: 0 is Unknown, and codes 3 to 5 mark the start, middle and end
 * of a segment.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum TransmissionLayout 
    {                                  
        Unknown = 0,
        PrimaryOnly = 1,
        Conversation = 2,
        SegmentStart = 3,
        SegmentMiddle = 4,
        SegmentEnd = 5
    }
}
