/*
 * Declares an empty interface; implementing it requires no members.
 */
namespace IBM.XMS.Provider
{
  public interface ProviderSession
  {
  }
}
