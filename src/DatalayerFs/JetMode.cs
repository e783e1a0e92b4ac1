/*
 * Lists three Jet modes: standard, high performance and multi-instance.
 */
namespace DatalayerFs
{
    public enum JetMode
    {
        Standard,
        HighPerformance,
        MultiInstance
    }
}
