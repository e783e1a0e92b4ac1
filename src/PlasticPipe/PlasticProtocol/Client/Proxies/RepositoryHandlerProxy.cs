/*
 * Turns each IRepositoryHandler call into one request and reply with a PlasticServer. A method
 * fills a new request message from its arguments, or uses an empty VoidMessage when there are
 * none, and creates an empty response of the matching type. It calls the shared IInvokeMethod with
 * a PlasticMethods identifier, then returns one response field. The server and invoker set in the
 * constructor are the only state, so each call stands alone.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IRepositoryHandler: each method sends the request that RepositoryHandlerStub
    /// reads and returns the field of its reply.
    /// </summary>
    public class RepositoryHandlerProxy : IRepositoryHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Keeps the server and invoker that every method below sends through.
        /// </summary>
        public RepositoryHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Sends only the name and returns the RepositoryInfo that comes back in the reply.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepository(string repositoryName)
        {
            CreateRepositoryMessage msg = new CreateRepositoryMessage();
            msg.RepName = repositoryName;
            RepositoryInfoResponseMessage res = new RepositoryInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateRepository, msg, res);
            return res.RepInfo;
        }

        /// <summary>
        /// Both strings go in one request; the void reply returns nothing.
        /// </summary>
        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            AddRepositoryMessage msg = new AddRepositoryMessage();
            msg.RepositoryDb = repositoryDb;
            msg.RepName = repositoryName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.AddRepository, msg, res);
        }

        /// <summary>
        /// The repository is named by its RepId; nothing is returned.
        /// </summary>
        void IRepositoryHandler.DeleteRepository(RepId repId)
        {
            DeleteRepositoryMessage msg = new DeleteRepositoryMessage();
            msg.RepId = repId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteRepository, msg, res);
        }

        /// <summary>
        /// Sends the id and the new name together.
        /// </summary>
        void IRepositoryHandler.RenameRepository(RepId repId, string newName)
        {
            RenameRepositoryMessage msg = new RenameRepositoryMessage();
            msg.RepId = repId;
            msg.NewName = newName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameRepository, msg, res);
        }

        /// <summary>
        /// Returns the Response flag of a BoolResponseMessage.
        /// </summary>
        bool IRepositoryHandler.CheckRepositoryExists(string repositoryName)
        {
            CheckRepositoryExistsMessage msg = new CheckRepositoryExistsMessage();
            msg.RepName = repositoryName;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryExists, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Sends an empty request and returns the reply's array as is.
        /// </summary>
        RepositoryInfo[] IRepositoryHandler.GetRepositoryList()
        {
            VoidMessage msg = new VoidMessage();
            RepositoryListInfoResponseMessage res = new RepositoryListInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryList, msg, res);
            return res.RepInfoArray;
        }

        /// <summary>
        /// The two GetRepositoryInfo overloads use different method ids: this one looks up by
        /// RepId.
        /// </summary>
        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(RepId repId)
        {
            GetRepositoryInfoByRepIdMessage msg = new GetRepositoryInfoByRepIdMessage();
            msg.RepId = repId;
            RepositoryInfoResponseMessage res = new RepositoryInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByRepId, msg, res);
            return res.RepInfo;
        }

        /// <summary>
        /// Looks up by name through GetRepositoryInfoByName, but reads the same
        /// RepositoryInfoResponseMessage type.
        /// </summary>
        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            GetRepositoryInfoByNameMessage msg = new GetRepositoryInfoByNameMessage();
            msg.RepName = name;
            RepositoryInfoResponseMessage res = new RepositoryInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryInfoByName, msg, res);
            return res.RepInfo;
        }

        /// <summary>
        /// Sends the transaction id to commit; nothing comes back.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage msg = new RepCommitTransactionMessage();
            msg.TrId = trId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RepCommitTransaction, msg, res);
        }

        /// <summary>
        /// Mirrors the commit call with its own message type and method id.
        /// </summary>
        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage msg = new RepRollbackTransactionMessage();
            msg.TrId = trId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RepRollbackTransaction, msg, res);
        }

        /// <summary>
        /// Asks for information about the server itself, with an empty request.
        /// </summary>
        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            VoidMessage msg = new VoidMessage();
            RepositoryServerInfoResponseMessage res = new RepositoryServerInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRepositoryServerInfo, msg, res);
            return res.RepServerInfo;
        }

        /// <summary>
        /// Checks the whole server database and returns the reply's error list.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            VoidMessage msg = new VoidMessage();
            DbErrorListResponseMessage res = new DbErrorListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryServerDB, msg, res);
            return res.ErrorList;
        }

        /// <summary>
        /// Same reply type as the server-wide check, narrowed to one repository.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryDB(RepId repId)
        {
            CheckRepositoryDbMessage msg = new CheckRepositoryDbMessage();
            msg.RepId = repId;
            DbErrorListResponseMessage res = new DbErrorListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckRepositoryDB, msg, res);
            return res.ErrorList;
        }

        /// <summary>
        /// The parameterless overload sends CheckConnection with an empty request.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            VoidMessage msg = new VoidMessage();
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckConnection, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Returns the SEID working mode read from the reply.
        /// </summary>
        SEIDWorkingMode IRepositoryHandler.GetWorkingMode()
        {
            VoidMessage msg = new VoidMessage();
            SEIDWorkingModeResponseMessage res = new SEIDWorkingModeResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetWorkingMode, msg, res);
            return res.SEIDWorkingMode;
        }

        /// <summary>
        /// This overload sends a different method id, CheckConnectionToRepository, carrying the
        /// repository name.
        /// </summary>
        bool IRepositoryHandler.CheckConnection(string repName)
        {
            CheckConnectionToRepositoryMessage msg = new CheckConnectionToRepositoryMessage();
            msg.RepName = repName;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckConnectionToRepository, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Returns the invoker used for every request.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
