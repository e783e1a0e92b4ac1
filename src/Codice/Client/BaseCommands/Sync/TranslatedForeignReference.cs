/*
 * Immutable pair of a foreign reference string and the changeset id it translates to. Only this
 * assembly can create one.
 */
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public class TranslatedForeignReference
    {
        public string Reference { get { return mReference; } }
        public long CsetId { get { return mCsetId; } }

        internal TranslatedForeignReference(string reference, long csetId)
        {
            mReference = reference;
            mCsetId = csetId;
        }

        string mReference;
        long mCsetId;
    }
}
