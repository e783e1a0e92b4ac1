/*
 * Holds server-wide settings behind a lazily created instance. The constructor wraps a
 * ServerSolver in a GarageServerComparer and hands both to ServerLocator, so the first Get() also
 * initializes the locator. Shutdown drops the instance, and the next Get() builds a fresh one and
 * initializes the locator again.
 */
using System;
using System.Runtime.CompilerServices;

using Codice.CM.ConfigureHelper;
using Codice.CM.Common;
using Codice.CM.Server.Locator;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ServerSettings
    {
        public static ServerSettings Get()
        {
            if (mInstance == null)
                mInstance = new ServerSettings();

            return mInstance;
        }
        
        public static void Shutdown()
        {
            mInstance = null;
        }

        public string GetFullServer()
        {
            return mServerSolver.GetDefaultServer();
        }
        
        public bool IsSameServer(string server)
        {
            // A null or empty server name is treated as this same server and logged, without
            // consulting the comparer.
            if (server == null || server == string.Empty)
            {
                mLog.DebugFormat(
                    "ServerSettings.IsSameServer. server is empty");
                return true;
            }
            
            return mServerComparer.IsSameServer(server);
        }
        
        public void Init()
        {
            CmEnvironment.OverridenMachineName = "Server:" +
                Environment.MachineName;
        }

        public void SetMaxUserNumber(int number)
        {
            // Without the UnlimitedUsers capability the limit is capped at 10.
            // SetMaxUserNumber(10) is stored, while SetMaxUserNumber(11) throws
            // USER_LIMIT_EXCEEDED and keeps the previous value.
            if(!EditionManager.Get().CheckCapability(EnumEditionCapabilities.UnlimitedUsers))
            {
                if(number > 10)
                {
                    throw new CmException("USER_LIMIT_EXCEEDED");
                }
            }
           
            mMaxUserNumber = number;
        }

        public int GetMaxUserNumber()
        {
            return mMaxUserNumber;
        }

        int mMaxUserNumber;
        ServerSolver mServerSolver = new ServerSolver();
        ServerComparer mServerComparer;

        static ServerSettings mInstance = null;

        ServerSettings()
        {
            mServerComparer = new GarageServerComparer(mServerSolver);

            ServerLocator.Get().Init(mServerComparer, mServerSolver);
        }

        static readonly ILog mLog = LogManager.GetLogger("ServerSettings");
    }
}
