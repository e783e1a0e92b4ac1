/*
 * A content change that also carries the new content, either as an open stream or as a path to a
 * file holding it. Its Type is the same Change value that ForeignChangeChange reports.
 */
using System.IO;

namespace Codice.Foreign
{
    public class ForeignChangeChangeData : ForeignChangeData
    {
        public ForeignChangeChangeData(string path, Stream dataStream) :
            base(path, dataStream)
        {
        }

        public ForeignChangeChangeData(string path, string dataPath) :
            base (path, dataPath)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.Change; } 
        }
    }
}
