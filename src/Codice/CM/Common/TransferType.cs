/*
 * Whether something was uploaded, downloaded or deleted, numbered 0 to 2.
 */
namespace Codice.CM.Common
{
    public enum TransferType
    {
        Uploaded,
        Downloaded,
        Deleted
    }
}
