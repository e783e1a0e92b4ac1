/*
 * Byte-backed enum; Available is 0, so it is the default value.
 */
namespace Codice.CM.Data.Transactions
{
    internal enum TransactionStatus : byte
    {
        Available,
        Abandoned,
        Finished
    }
}
