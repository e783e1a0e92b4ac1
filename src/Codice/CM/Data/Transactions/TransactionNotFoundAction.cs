/*
 * Byte-backed enum of four values; None is 0, so an unset field defaults to None.
 */
namespace Codice.CM.Data.Transactions
{
    internal enum TransactionNotFoundAction : byte
    {
        None,
        Create,
        Fail,
        CreateEvenIfExpired
    }
}
