/*
 * Kinds of smart card change. With no explicit values, Added, Removed and Changed are 0, 1 and 2.
 */
namespace Core
{
    public enum SmartCardEvent
    {
        Added,
        Removed,
        Changed
    }
}
