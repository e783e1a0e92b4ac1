/*
 * Plain record of a secured path and its tag, with the base object fields.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public sealed class SecuredPathData : DataObjectBase
    {
        public string Path;
        public string Tag;
    }
}
