using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Builds a Guid from the 16 bytes stored in a row.
    /// </summary>
    public static class GuidBuilder
    {
        public static unsafe Guid Build(byte* pGuid)
        {
            return new Guid(new ReadOnlySpan<byte>(pGuid, 16));
        }
    }
}
