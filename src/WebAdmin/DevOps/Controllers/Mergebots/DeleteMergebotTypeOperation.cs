/*
 * Removes a mergebot type together with the mergebots built on it. Each stored mergebot whose Type
 * equals the type name is deleted through MergebotConfigActions, which stops it first when
 * running. Only after that is the type's definition file located and deleted.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal class DeleteMergebotTypeOperation
    {
        internal static void Delete(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            IEnumerable<MergebotConfig> mergebots =
                MergebotConfigStorage.LoadAllMergebots(devopsStoragePath)
                    .Where(m => m.Type == mergebotTypeName);

            foreach (MergebotConfig mergebot in mergebots)
            {
                MergebotConfigActions.Delete(mergebot.Name, devopsStoragePath);
            }

            string filePath =
                MergebotDefinitionStorage.FindDefinitionFilePath(
                    devopsStoragePath, mergebotTypeName);
            MergebotDefinitionStorage.DeleteMergebot(filePath);
        }
    }
}
