/*
 * Builds, saves and loads the loader configuration: the server objects to create, the services and
 * internal services bound to them, and the chains that connect them for each interface name. Load
 * assembles this in memory from edition capabilities and server settings, and does no file I/O.
 * SaveToFile and LoadFromFile move a LoaderConfig to and from XML with XmlSerializer. They are
 * independent of Load and of each other. Everything is static, and the only state is the
 * LoaderConfig each call creates or returns.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml.Serialization;

using Codice.CM.ConfigureHelper;

using CmServerCfg = Codice.CM.Server.ServerConf;

namespace Codice.CM.Server
{
    /// <summary>
    /// Objects, services, internal services and chains refer to each other only through the name
    /// constants below, so all four sections must use the same strings.
    /// </summary>
    public class LoaderConfigStorer
    {
        /// <summary>
        /// The five assembly constants hold the same file name, so every object entry points at one
        /// assembly; changing one constant moves only the entries that use it.
        /// </summary>
        const string REPSERVER_DLL = "plasticd.dll";
        const string SERVERCOMMON_DLL = "plasticd.dll";
        const string SECURITYMANAGER_DLL = "plasticd.dll";
        const string TRIGGERMANAGER_DLL = "plasticd.dll";
        const string UPGRADEMANAGER_DLL = "plasticd.dll";

        /// <summary>
        /// An object name is the key that service, internal service and chain entries use to point
        /// at an object entry. Saved XML keeps the strings that were current when it was written,
        /// so renaming a constant does not update existing files.
        /// </summary>
        const string REP_HANDLER_NAME = "repHandler";
        const string BR_HANDLER_NAME = "brHandler";
        const string ITEM_HANDLER_NAME = "itemHandler";
        const string MARKER_HANDLER_NAME = "markerHandler";
        const string LINK_HANDLER_NAME = "linkHandler";
        const string ATTRIBUTE_HANDLER_NAME = "attributeHandler";
        const string REPLICATION_HANDLER_NAME = "replHandler";
        const string SECURITY_HANDLER_NAME = "securityHandler";
        const string INFO_HANDLER_NAME = "infoHandler";
        const string TRIGGER_HANDLER_NAME = "triggerHandler";
        const string UPGRADE_HANDLER_NAME = "upgradehandler";
        const string WKUPGRADE_HANDLER_NAME = "wkupgradehandler";
        const string REVIEW_HANDLER_NAME = "reviewhandler";
        const string LOCK_HANDLER_NAME = "lockhandler";
        /// <summary>
        /// Objects with these names are created only when the edition has the Permissions
        /// capability. In that case they sit between the transaction interceptor and the matching
        /// plain handler.
        /// </summary>
        const string SECURED_REP_HANDLER_NAME = "srepHandler";
        const string SECURED_BR_HANDLER_NAME = "sbrHandler";
        const string SECURED_ITEM_HANDLER_NAME = "sitemHandler";
        const string SECURED_MARKER_HANDLER_NAME = "smarkerHandler";
        const string SECURED_LINK_HANDLER_NAME = "slinkHandler";
        const string SECURED_ATTRIBUTE_HANDLER_NAME = "sattributeHandler";
        const string SECURED_REPLICATION_HANDLER_NAME = "sreplHandler";
        const string SECURED_INFO_HANDLER_NAME = "sinfoHandler";
        const string SECURED_TRIGGER_HANDLER_NAME = "striggerHandler";
        const string SECURED_REVIEW_HANDLER_NAME = "sreviewHandler";
        const string SECURED_LOCK_HANDLER_NAME = "slockHandler";

        /// <summary>
        /// The two interceptors are registered in every edition; most chains start from one of
        /// them.
        /// </summary>
        const string TRANSACTION_INTERCEPTOR_NAME = "transactionInterceptor";
        const string TRIGGER_INTERCEPTOR_NAME = "triggerInterceptor";

        /// <summary>
        /// Writes cfg as XML to file. Any exception is printed to the console and swallowed, so the
        /// caller learns nothing of a failed write.
        /// </summary>
        public static void SaveToFile(LoaderConfig cfg, string file)
        {
            try
            {
                // FileMode.Create replaces an existing file, so a save overwrites the previous
                // configuration instead of merging with it.
                FileStream fs = new FileStream(file, FileMode.Create);
                XmlSerializer serializer = new XmlSerializer(typeof(LoaderConfig));

                // The XmlSerializer is built for the type LoaderConfig, so the saved file can be
                // read back by LoadFromFile.
                serializer.Serialize(fs, cfg);
                fs.Close();
            }
            catch (Exception e)
            {
                // Only the exception message is printed; the stack trace is lost.
                Console.WriteLine("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Reads a LoaderConfig that SaveToFile or an equivalent XML writer produced. It returns
        /// null on any failure, including a missing file, a locked file or XML that does not match
        /// LoaderConfig.
        /// </summary>
        public static LoaderConfig LoadFromFile(string file)
        {
            try
            {
                // The stream is closed on both paths when the using block exits.
                using (FileStream fs = new FileStream(file, FileMode.Open,
                                               FileAccess.Read))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(LoaderConfig));

                    // Deserialize reads the whole stream, and the cast matches the type the
                    // serializer was built for.
                    return (LoaderConfig)serializer.Deserialize(fs);
                }
            }
            catch (Exception e)
            {
                // Callers have to check for null, because failure is reported only as a console
                // line.
                Console.WriteLine("Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the configuration from scratch on every call. It reads the Replication and
        /// Permissions capabilities and the multi-instance setting, then fills Objects, Services,
        /// InternalServices and Chains in that order. The three flags decide which optional entries
        /// appear. No order between sections matters for the result, because entries refer to each
        /// other by name only.
        /// </summary>
        public static LoaderConfig Load()
        {
            // Each call returns a new instance, so callers may change it without affecting later
            // calls.
            LoaderConfig result = new LoaderConfig();

            //
            // Objects
            //

            ArrayList arrrayOfObjectsConfig = new ArrayList();

            // Replication is read once and reused by all four sections, so a replication object,
            // service and chain are either all present or all absent. Permissions, by contrast, is
            // queried again in each section.
            bool isReplicationEnabled = EditionManager.Get().CheckCapability(
                EnumEditionCapabilities.Replication);

            // The flag is set to true here, so the trigger handler object entry is added on every
            // call.
            bool isTriggersEnabled = true;

            // This setting affects only the Services section, where it adds the ForwardHandler
            // entry.
            bool isMultiInstanceServer = CmServerCfg.Get().IsMultiInstanceServer();

            // Each object entry holds a name, the assembly file and the full type name to create.
            // The security handler goes first, then the plain handlers.
            arrrayOfObjectsConfig.Add(
                new ObjectConfig(SECURITY_HANDLER_NAME,
                    SECURITYMANAGER_DLL,
                    "SecurityManager.SecurityHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(REP_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.RepositoryHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(BR_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.BranchHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(ITEM_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.ItemHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(MARKER_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.MarkerHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(LINK_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.LinkHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(ATTRIBUTE_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.AttributeHandler"));

            // The upgrade handler is the only object whose type lies in a different namespace,
            // Codice.Update.Server.
            arrrayOfObjectsConfig.Add(
                new ObjectConfig(UPGRADE_HANDLER_NAME,
                    UPGRADEMANAGER_DLL,
                    "Codice.Update.Server.UpgradeHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(WKUPGRADE_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.WkUpgradeHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(REVIEW_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.ReviewHandler"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(LOCK_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.LockHandler"));

            // Replication adds one plain object here and, with Permissions, one secured object
            // further down.
            if (isReplicationEnabled)
            {
                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(REPLICATION_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.ReplicationHandler"));
            }

            if (isTriggersEnabled)
            {
                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(TRIGGER_HANDLER_NAME,
                        TRIGGERMANAGER_DLL,
                        "Codice.CM.Server.TriggerHandler"));
            }

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(INFO_HANDLER_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.InfoHandler"));

            // With Permissions, one secured object is added for each plain handler except the
            // security and upgrade handlers. That is 10 objects, or 11 with replication.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.Permissions))
            {
                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_REP_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredRepositoryHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_BR_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredBranchHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_ITEM_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredItemHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_MARKER_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredMarkerHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_LINK_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredLinkHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_ATTRIBUTE_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredAttributeHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_REVIEW_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredReviewHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_LOCK_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredLockHandler"));

                // The secured replication object needs both capabilities, just as its plain
                // counterpart needs Replication.
                if (isReplicationEnabled)
                {
                    arrrayOfObjectsConfig.Add(
                        new ObjectConfig(SECURED_REPLICATION_HANDLER_NAME,
                            REPSERVER_DLL,
                            "Codice.CM.Server.SecuredReplicationHandler"));
                }

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_INFO_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredInfoHandler"));

                arrrayOfObjectsConfig.Add(
                    new ObjectConfig(SECURED_TRIGGER_HANDLER_NAME,
                        REPSERVER_DLL,
                        "Codice.CM.Server.SecuredTriggerHandler"));
            }

            // The interceptors go last. Worked count: with no optional capability there are 15
            // objects. Replication adds 1 and Permissions adds 10, plus 1 more when both are on,
            // for at most 27.
            arrrayOfObjectsConfig.Add(
                new ObjectConfig(TRANSACTION_INTERCEPTOR_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.TransactionInterceptor"));

            arrrayOfObjectsConfig.Add(
                new ObjectConfig(TRIGGER_INTERCEPTOR_NAME,
                    REPSERVER_DLL,
                    "Codice.CM.Server.TriggerInterceptor"));

            // ArrayList.ToArray(Type) returns a typed array that can be cast to ObjectConfig[];
            // the untyped overload would return object[] and fail this cast.
            result.Objects = (ObjectConfig[])arrrayOfObjectsConfig.ToArray(
                typeof(ObjectConfig));

            //
            // Services
            //

            ArrayList arrayOfServicesConfig = new ArrayList();

            // A service entry pairs an object name with a service name. Most services here are
            // bound to the trigger interceptor, so calls to them pass through the interceptor
            // chain and do not reach the handler object directly.
            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "SecurityHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "RepositoryHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "BranchHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "ItemHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "MarkerHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "LinkHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "AttributeHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "ReviewHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "LockHandler"));

            // The upgrade service is the only entry in this section bound directly to its handler
            // object rather than to the trigger interceptor.
            arrayOfServicesConfig.Add(new ServiceConfig(
                UPGRADE_HANDLER_NAME,
                "UpgradeHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "WkUpgradeHandler"));

            if (isReplicationEnabled)
            {
                arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                    "ReplicationHandler"));
            }

            // ForwardHandler is listed only on multi-instance servers. Worked count: 13 services
            // at base, 14 with either replication or multi-instance, and 15 with both.
            if (isMultiInstanceServer)
            {
                arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                    "ForwardHandler"));
            }

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "InfoHandler"));

            arrayOfServicesConfig.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME,
                "TriggerHandler"));

            // The typed ToArray works here for the same reason as with Objects.
            result.Services = (ServiceConfig[])arrayOfServicesConfig.ToArray(
                typeof(ServiceConfig));

            //
            // Internal services
            //

            ArrayList arrayOfInternalServices = new ArrayList();

            // Internal services bind each service name directly to the handler that performs the
            // work. With Permissions that is the secured object, otherwise the plain one, so the
            // interceptors are skipped.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.Permissions))
            {
                arrayOfInternalServices.Add(new ServiceConfig(SECURED_REP_HANDLER_NAME,
                    "RepositoryHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(SECURED_BR_HANDLER_NAME,
                    "BranchHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(SECURED_ITEM_HANDLER_NAME,
                    "ItemHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(SECURED_MARKER_HANDLER_NAME,
                    "MarkerHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(SECURED_LINK_HANDLER_NAME,
                    "LinkHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(
                    SECURED_ATTRIBUTE_HANDLER_NAME,
                    "AttributeHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(
                    SECURED_REVIEW_HANDLER_NAME,
                    "ReviewHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(
                    SECURED_LOCK_HANDLER_NAME,
                    "LockHandler"));

                if (isReplicationEnabled)
                {
                    arrayOfInternalServices.Add(new ServiceConfig(
                        SECURED_REPLICATION_HANDLER_NAME,
                        "ReplicationHandler"));
                }

                arrayOfInternalServices.Add(new ServiceConfig(
                    SECURED_INFO_HANDLER_NAME,
                    "InfoHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(
                    SECURED_TRIGGER_HANDLER_NAME,
                    "TriggerHandler"));
            }
            else
            {
                // This else branch holds the same service names in the same order as the
                // Permissions branch, but points them at plain handlers.
                arrayOfInternalServices.Add(new ServiceConfig(REP_HANDLER_NAME,
                    "RepositoryHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(BR_HANDLER_NAME,
                    "BranchHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(ITEM_HANDLER_NAME,
                    "ItemHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(MARKER_HANDLER_NAME,
                    "MarkerHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(LINK_HANDLER_NAME,
                    "LinkHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(ATTRIBUTE_HANDLER_NAME,
                    "AttributeHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(REVIEW_HANDLER_NAME,
                    "ReviewHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(LOCK_HANDLER_NAME,
                    "LockHandler"));

                if (isReplicationEnabled)
                {
                    arrayOfInternalServices.Add(new ServiceConfig(REPLICATION_HANDLER_NAME,
                        "ReplicationHandler"));
                }

                arrayOfInternalServices.Add(new ServiceConfig(INFO_HANDLER_NAME,
                    "InfoHandler"));

                arrayOfInternalServices.Add(new ServiceConfig(TRIGGER_HANDLER_NAME,
                    "TriggerHandler"));
            }

            // SecurityHandler is bound to the plain security handler in both editions, because
            // there is no secured security object.
            arrayOfInternalServices.Add(new ServiceConfig(SECURITY_HANDLER_NAME,
                "SecurityHandler"));

            // Worked count: 11 internal services, or 12 with replication, whichever branch ran.
            result.InternalServices = (ServiceConfig[])arrayOfInternalServices.
                ToArray(typeof(ServiceConfig));

            //
            // Chains
            //

            ArrayList arrayOfChainsConfig = new ArrayList();

            // A chain entry links a first object name to a second one for an interface name. The
            // entries here run from the trigger interceptor to the transaction interceptor for
            // each handler interface except IWkUpgradeHandler.
            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IRepositoryHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IBranchHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IItemHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IMarkerHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "ILinkHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IAttributeHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IReviewHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "ILockHandler"));

            // The replication chains are added only when the replication objects above were added,
            // so no chain names an object that was not registered.
            if (isReplicationEnabled)
            {
                arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                    TRANSACTION_INTERCEPTOR_NAME, "IReplicationHandler"));
            }

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "ISecurityHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "IInfoHandler"));

            arrayOfChainsConfig.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME,
                TRANSACTION_INTERCEPTOR_NAME, "ITriggerHandler"));

            // IWkUpgradeHandler starts at the transaction interceptor and goes straight to the
            // workspace upgrade handler. There is no trigger interceptor link and no secured
            // stage, in either edition.
            arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                WKUPGRADE_HANDLER_NAME,
                "IWkUpgradeHandler"));

            // With Permissions, the transaction interceptor links to the secured objects, and each
            // secured object then links to its plain handler. That adds one extra stage for each
            // interface.
            if (EditionManager.Get().CheckCapability(
                    EnumEditionCapabilities.Permissions))
            {
                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_REP_HANDLER_NAME,
                    "IRepositoryHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_BR_HANDLER_NAME,
                    "IBranchHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_ITEM_HANDLER_NAME,
                    "IItemHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_MARKER_HANDLER_NAME,
                    "IMarkerHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_LINK_HANDLER_NAME,
                    "ILinkHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_ATTRIBUTE_HANDLER_NAME,
                    "IAttributeHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_REVIEW_HANDLER_NAME,
                    "IReviewHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_LOCK_HANDLER_NAME,
                    "ILockHandler"));

                if (isReplicationEnabled)
                {
                    arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                        SECURED_REPLICATION_HANDLER_NAME,
                        "IReplicationHandler"));
                }

                // ISecurityHandler links to the plain security handler even with Permissions,
                // matching the lack of a secured security object.
                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURITY_HANDLER_NAME,
                    "ISecurityHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_INFO_HANDLER_NAME,
                    "IInfoHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURED_TRIGGER_HANDLER_NAME,
                    "ITriggerHandler"));

                // These entries complete the secured path. Worked trace for IRepositoryHandler:
                // triggerInterceptor, then transactionInterceptor, then srepHandler, then
                // repHandler.
                arrayOfChainsConfig.Add(new ChainConfig(SECURED_REP_HANDLER_NAME,
                    REP_HANDLER_NAME,
                    "IRepositoryHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_BR_HANDLER_NAME,
                    BR_HANDLER_NAME,
                    "IBranchHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_ITEM_HANDLER_NAME,
                    ITEM_HANDLER_NAME,
                    "IItemHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_MARKER_HANDLER_NAME,
                    MARKER_HANDLER_NAME,
                    "IMarkerHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_LINK_HANDLER_NAME,
                    LINK_HANDLER_NAME,
                    "ILinkHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_ATTRIBUTE_HANDLER_NAME,
                    ATTRIBUTE_HANDLER_NAME,
                    "IAttributeHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_REVIEW_HANDLER_NAME,
                    REVIEW_HANDLER_NAME,
                    "IReviewHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_LOCK_HANDLER_NAME,
                    LOCK_HANDLER_NAME,
                    "ILockHandler"));

                if (isReplicationEnabled)
                {
                    arrayOfChainsConfig.Add(new ChainConfig(SECURED_REPLICATION_HANDLER_NAME,
                        REPLICATION_HANDLER_NAME,
                        "IReplicationHandler"));
                }

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_INFO_HANDLER_NAME,
                    INFO_HANDLER_NAME,
                    "IInfoHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(SECURED_TRIGGER_HANDLER_NAME,
                    TRIGGER_HANDLER_NAME,
                    "ITriggerHandler"));
            }
            else
            {
                // Without Permissions, the transaction interceptor links straight to each plain
                // handler. Worked trace for IRepositoryHandler: triggerInterceptor, then
                // transactionInterceptor, then repHandler.
                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    REP_HANDLER_NAME,
                    "IRepositoryHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    BR_HANDLER_NAME,
                    "IBranchHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    ITEM_HANDLER_NAME,
                    "IItemHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    MARKER_HANDLER_NAME,
                    "IMarkerHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    LINK_HANDLER_NAME,
                    "ILinkHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    ATTRIBUTE_HANDLER_NAME,
                    "IAttributeHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    REVIEW_HANDLER_NAME,
                    "IReviewHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    LOCK_HANDLER_NAME,
                    "ILockHandler"));

                if (isReplicationEnabled)
                {
                    arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                        REPLICATION_HANDLER_NAME,
                        "IReplicationHandler"));
                }

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    SECURITY_HANDLER_NAME,
                    "ISecurityHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    INFO_HANDLER_NAME,
                    "IInfoHandler"));

                arrayOfChainsConfig.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME,
                    TRIGGER_HANDLER_NAME,
                    "ITriggerHandler"));
            }

            // Worked count without Permissions: 11 trigger-to-transaction links, 1 upgrade link
            // and 11 direct links, for 23 in total, plus 2 with replication. With Permissions the
            // direct links become 11 secured links and 10 secured-to-plain links, for 33, plus 3
            // with replication.
            result.Chains = (ChainConfig[])arrayOfChainsConfig.ToArray(
                typeof(ChainConfig));

            return result;
        }
    }
}
