/*
 * Integer product codes, numbered 1 to 3.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum ProductId
    {
        Jetstream     = 1,
        WebsphereMQ   = 2,
        DotNet        = 3
    }
}
