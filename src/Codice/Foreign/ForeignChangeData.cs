/*
 * Base for changes that bring file content along. Each constructor fills only one of DataStream
 * and DataPath and leaves the other null, so readers must check which one they got.
 */
using System.IO;

namespace Codice.Foreign
{
    public abstract class ForeignChangeData : ForeignChange
    {
        public ForeignChangeData(string path, Stream dataStream) :
            base(path, -1)
        {
            this.dataStream = dataStream; 
        }

        public ForeignChangeData(string path, string dataPath) :
            base(path, -1)
        {
            this.dataPath = dataPath;
        }

        public Stream DataStream
        {
            get { return dataStream; }
        }

        public string DataPath
        {
            get { return dataPath; }
        }

        private Stream dataStream;
        private string dataPath;
    }
}
