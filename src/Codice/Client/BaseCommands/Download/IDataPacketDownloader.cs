/*
 * Downloads data packets for small files by revision id, or one segment of a single revision, and
 * supplies a packet decryptor.
 */
using System;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDataPacketDownloader
    {
        DataPacket GetSmallFilesData(Int64[] revIds);
        DataPacket GetSegmentData(Int64 revId, UInt64 segment);
        IDataPacketDecryptor GetDecryptor();
    }
}
