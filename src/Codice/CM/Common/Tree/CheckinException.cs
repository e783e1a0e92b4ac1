/*
 * Serializable pairing of an untyped item id with a CmException, both set by the constructor.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class CheckinException
    {
        public object ItemId;
        public CmException Exception;

        public CheckinException(object itemId, CmException ex)
        {
            ItemId = itemId;
            Exception = ex;
        }
    }
}
