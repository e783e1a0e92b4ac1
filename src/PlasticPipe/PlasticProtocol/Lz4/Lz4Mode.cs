/*
 * Selects LZ4 compression: faster, or a higher compression ratio.
 */
namespace PlasticPipe.PlasticProtocol.Lz4
{
    public enum Lz4Mode
    {
        Fast,
        HighCompression
    }
}
