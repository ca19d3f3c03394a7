/*
 * Exposes a settable short pool id.
 */
namespace IBM.XMS.Util
{
   public interface IPoolManagerHelper
    {
        short PoolId { get; set;}
    }
}
