/*
 * Describes one diff side: file path, symbolic name, encoding, FsProtection value and text
 * content.
 */
using System.Text;

namespace Codice.CM.Client.Differences.Graphic
{
    public class EntryData
    {
        public string File;
        public string SymbolicName;
        public Encoding Encoding;
        public int FsProtection;
        public string Content;
    }
}
