/*
 * Marks whether a line comes from the source side or the destination side.
 */
namespace Codice.CM.Client.Differences
{
    public enum LineOriginTypes
    {
        FromSource,
        FromDestination
    }
}
