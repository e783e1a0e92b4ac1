/*
 * Reads and writes a repository's sync mapping on the server as the value of the "git-repo-sync"
 * attribute, attached to changeset 0. Each call goes to the server through the attribute and item
 * handlers of the current connection.
 */
using Codice.CM.Common;
using Codice.CM.Common.Sync;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class ServerSyncStorage
    {
        /// <summary>
        /// Returns null when the attribute is not defined in the repository, or when changeset 0
        /// has no value for it.
        /// </summary>
        internal static SyncRepositoryMapping GetRepositorySettings(RepositoryInfo repInfo)
        {
            IAttributeHandler attrHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo attributeInfo = attrHandler.GetAttributeInfoByName(
                repInfo.Id, "git-repo-sync");

            if (attributeInfo == null)
                return null;

            AttributeRealizationInfo attrRealization =
                attrHandler.GetAttributeRealizationForObjects(
                    repInfo.Id,
                    attributeInfo.Name,
                    new []{ GetZeroCsetId(repInfo) })[0];

            if (attrRealization == null)
                return null;

            return SyncAttributeParser.Parse(attrRealization.Value);
        }

        /// <summary>
        /// Defines the attribute on first use. The stored value holds the repository GUID, its
        /// repository spec and the Git URL.
        /// </summary>
        internal static void SetRepositorySettings(RepositoryInfo repInfo, string gitUrl)
        {
            IAttributeHandler attrHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo attributeInfo = attrHandler.GetAttributeInfoByName(
                repInfo.Id, "git-repo-sync");
            
            if (attributeInfo == null)
            {
                attributeInfo = new AttributeInfo();
                attributeInfo.RepId = repInfo.Id;
                attributeInfo.Name = "git-repo-sync";
                attributeInfo = attrHandler.CreateAttribute(repInfo.Id, attributeInfo);
            }

            SyncRepositoryMapping mapping = new SyncRepositoryMapping();
            mapping.RepositoryGuid = repInfo.GUID;
            mapping.RepSpec = repInfo.GetRepSpec().ToString();
            mapping.Url = gitUrl;

            attrHandler.AddAttributesToObjects(
                repInfo.Id,
                attributeInfo.Id,
                new LongArray(new []{ GetZeroCsetId(repInfo) }),
                new []{ SyncAttributeParser.Serialize(mapping)});
        }

        /// <summary>
        /// Looks up changeset number 0 and returns its object id, which is the id attributes are
        /// attached to.
        /// </summary>
        static long GetZeroCsetId(RepositoryInfo repInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            return itemHandler.GetChangesetInfo(repInfo.Id, 0).Id;
        }
    }
}
