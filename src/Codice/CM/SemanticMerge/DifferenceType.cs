/*
 * Difference kinds are stored in a byte with explicit values 0 to 3.
 */
namespace Codice.CM.SemanticMerge
{
    public enum DifferenceType : byte
    {
        Added = 0,
        Deleted = 1,
        Moved = 2,
        Changed = 3,
    }
}
