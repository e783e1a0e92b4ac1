/*
 * Plain data holder with public fields for blob count, byte count, start time and download time.
 */
using System;

namespace Codice.Foreign
{
    public class UnityCollaborateStats
    {
        public int BlobCount;
        public long ByteCount;
        public DateTime StartDateTime;
        public TimeSpan DownloadTime;
    }
}
