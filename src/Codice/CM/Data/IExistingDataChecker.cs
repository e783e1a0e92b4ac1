/*
 * Tells whether data exists for an object and segment; the segment is a ulong here, but a long in
 * the blob interfaces.
 */
namespace Codice.CM.Data
{
    internal interface IExistingDataChecker
    {
        bool ExistData(
            long iobjid,
            ulong segment);
    }
}
