/*
 * Records a content change at a path, optionally with the new file-system protection; without one,
 * FsProtection stays -1.
 */
namespace Codice.Foreign
{
    public class ForeignChangeChange : ForeignChange
    {
        public ForeignChangeChange(string path) : 
            base(path, -1)
        {
        }

        public ForeignChangeChange(string path, int fsProtection) :
            base(path, fsProtection)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.Change; } 
        }
    }
}
