/*
 * Maps an ObjectInfo to the SOT that permission checks use. Objects inside a repository become
 * SOTRepObject by repository and object id, while the repository server, repositories and triggers
 * each get their own SOT kind. Any other type yields null.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public static class SotFromObjInfo
    {
        public static SOT Get(ObjectInfo objInfo)
        {
            if (objInfo is ObjectInRepInfo)
            {
                ObjectInRepInfo objInRepInfo = (ObjectInRepInfo)objInfo;
                return new SOTRepObject(objInRepInfo.RepId, objInRepInfo.Id);
            }

            if (objInfo is RepositoryServerInfo)
                return new SOTRepositoryServer();

            if (objInfo is RepositoryInfo)
                return new SOTRepository(((RepositoryInfo)objInfo).Id);

            if (objInfo is TriggerInfo)
                return new SOTRepositoriesTrigger(((TriggerInfo)objInfo).Id);

            return null;
        }
    }
}
