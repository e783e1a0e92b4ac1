/*
 * Product editions, numbered 0 to 3 in declaration order.
 */
namespace Codice.CM.Common
{
    public enum Edition
    {
        Enterprise,
        Team,
        Cloud,
        Dvcs,
    }
}
