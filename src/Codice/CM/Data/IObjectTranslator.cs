/*
 * Maps one object id to another; IBlobStore.InsertDataPacket takes one.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IObjectTranslator
    {
        long Translate(long objId);
    }
}
