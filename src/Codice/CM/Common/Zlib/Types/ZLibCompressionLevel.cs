/*
 * Compression levels with zlib's numbers: 0 for none, 1 for fastest, 9 for smallest and -1 for the
 * default.
 */
namespace Codice.CM.Common.Zlib.Types
{
	public enum ZLibCompressionLevel : int
	{
		Z_NO_COMPRESSION =          0,
		Z_BEST_SPEED =              1,
		Z_BEST_COMPRESSION =        9,
		Z_DEFAULT_COMPRESSION =   (-1)
	}
}
