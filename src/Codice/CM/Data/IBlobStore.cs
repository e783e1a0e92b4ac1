/*
 * Repository-level blob operations: removing and saving file data for revisions, inserting a
 * received data packet through an IObjectTranslator with an optional existence check, and
 * archiving or unarchiving revision data by segment.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Data
{
    public interface IBlobStore
    {
        void RemoveFilesData(RepId repId, IList<long> revIds);

        void SaveFilesData(RepId repId, IList<ObjectData> fileDatas);

        void InsertDataPacket(RepId repId, DataPacket packet, IObjectTranslator translator, bool bCheckDataExists);

        void ArchiveData(RepId repId, ArchiveSegment[] segments, System.Guid volume, string comment, string baseFileName);

        void UnarchiveData(RepId repId, long[] revIds);
    }
}
