/*
 * Holds a process-wide IStoreMergeRules behind a lock. Initialize creates a file-backed store
 * once; Set replaces the store unconditionally; Get returns whatever is present, which is null
 * before either has run.
 */
namespace Codice.CM.Server.MergeRules
{
    public static class StoreMergeRulesService
    {
        public static IStoreMergeRules Get()
        {
            lock (mSyncLock)
            {
                return mStoreMergeRules;
            }
        }

        public static void Set(IStoreMergeRules storeMergeRules)
        {
            lock (mSyncLock)
            {
                mStoreMergeRules = storeMergeRules;
            }
        }

        public static void Initialize(
            IGetOrganizationId getOrganizationId)
        {
            lock (mSyncLock)
            {
                // An existing store, whether set by Set or by an earlier Initialize, is kept, so
                // repeated Initialize calls are no-ops.
                if (mStoreMergeRules != null)
                    return;

                // Whether an organization-id resolver is supplied selects the cloud config folder
                // over the server config folder. The same resolver then goes to the store.
                string configFolderPath = getOrganizationId != null ?
                    Cloud.CloudConfigFolder.GetCloudConfigFolder() :
                    ServerPath.GetConfigFolder();

                const string MERGE_RULES_CONFIG_FOLDER = "mergerules";

                mStoreMergeRules = new StoreMergeRulesLocally(
                    configFolderPath,
                    getOrganizationId,
                    LockPerOrganization.Build(MERGE_RULES_CONFIG_FOLDER));
            }
        }

        static IStoreMergeRules mStoreMergeRules;
        static object mSyncLock = new object();
    }
}
