/*
 * Answers integrity checks by reporting no problems: both checks return a new empty list without
 * inspecting any repository.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs
{
    class DataIntegrity : IDataIntegrity
    {
        System.Collections.IList IDataIntegrity.CheckRepository(RepId repId)
        {
            return new System.Collections.ArrayList();
        }

        System.Collections.IList IDataIntegrity.CheckRepositoryServer()
        {
            return new System.Collections.ArrayList();
        }
    }
}
