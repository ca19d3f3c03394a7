/*
 * Holds a settable destination called SynchronisedDestination.
 */
namespace IBM.XMS.Util
{
    public interface ISyncDestination
    {
        IDestination SynchronisedDestination {get; set;}
    }
}
