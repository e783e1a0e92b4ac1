/*
 * Deletes one mergebot by name through MergebotConfigActions, which stops it first when running.
 */
namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class DeleteMergebotOperation
    {
        internal static void Delete(string mergebotName, string devopsStoragePath)
        {
            MergebotConfigActions.Delete(mergebotName, devopsStoragePath);
        }
    }
}
