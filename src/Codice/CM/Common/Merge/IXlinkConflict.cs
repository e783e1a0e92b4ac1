/*
 * Exposes the source and destination DiffXlinkChanged values of a conflict.
 */
namespace Codice.CM.Common.Merge
{
    public interface IXlinkConflict
    {
        DiffXlinkChanged Src { get; }
        DiffXlinkChanged Dst { get; }
    }
}
