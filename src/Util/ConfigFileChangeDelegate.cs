/*
 * Callback type with no parameters, raised for config file changes.
 */
namespace IBM.XMS.Util
{
    public delegate void ConfigFileChangeDelegate();
}
