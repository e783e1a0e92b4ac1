/*
 * Base for changes that take content from another path at a given revision. It stores that source
 * pair and passes -1 as the protection, so these changes carry no mode of their own.
 */
namespace Codice.Foreign
{
    public abstract class ForeignChangeCopy : ForeignChange
    {
        public ForeignChangeCopy(string path, string copyfrom_path, int copyfrom_rev)
            : base(path, -1)
        {
            this.copyfrom_path = copyfrom_path;
            this.copyfrom_rev = copyfrom_rev;
        }

        public string CopyfromPath
        {
            get { return copyfrom_path; }
        }

        public int CopyfromRevision
        {
            get { return copyfrom_rev; }
        }

        private string copyfrom_path;
        private int copyfrom_rev;
    }
}
