/*
 * Writes a trace header to the given StreamWriter.
 */
using System.IO;

namespace IBM.XMS.Util
{
    public interface IExternalTraceHeader
    {
        void PrintHeader(StreamWriter sw);		
    }
}
