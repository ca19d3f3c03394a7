/*
 * An interface with no members, so any type can implement it.
 */
namespace IBM.XMS.Provider
{
  public interface ProviderConnection
  {
  }
}
