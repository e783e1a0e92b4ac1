using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs
{
    /// <summary>
    /// No integrity checks are implemented for this file-based storage.
    /// </summary>
    class DataIntegrity : IDataIntegrity
    {
    }
}
