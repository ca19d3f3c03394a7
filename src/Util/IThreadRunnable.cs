/*
 * Contract with a single Run method that takes no parameters.
 */
namespace IBM.XMS.Util
{
    internal interface IThreadRunnable
    {
        void Run();
    }
}
