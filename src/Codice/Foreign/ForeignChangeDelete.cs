/*
 * Records a deletion at a path. The folder flag, false in the one-argument form, decides whether
 * Type reports DeleteDirectory or DeleteFile.
 */
namespace Codice.Foreign
{
    public class ForeignChangeDelete : ForeignChange
    {
        public ForeignChangeDelete(string path) : this(path, false)
        { 
        }

        public ForeignChangeDelete(string path, bool bIsFolder) :
            base(path, -1)
        {
            mbIsFolder = bIsFolder;
        }

        public override ForeignChangeType Type
        {
            get 
            {
                if (mbIsFolder)
                    return ForeignChangeType.DeleteDirectory;

                return ForeignChangeType.DeleteFile; 
            }
        }

        private bool mbIsFolder;
    }
}
