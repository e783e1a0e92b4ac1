/*
 * Chooses an encoding for a path: null for a null or empty path, otherwise what EncodingManager
 * reports for the path, falling back to EncodingManager.DefaultEncoding.
 */
using System.Text;

using Codice.Client.Common;
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    public static class FileEncoding
    {
        public static Encoding Get(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            Encoding embeddedEncoding = EncodingManager.GetEncoding(path);

            if (embeddedEncoding != null)
                return embeddedEncoding;

            return EncodingManager.DefaultEncoding;
        }
    }
}
