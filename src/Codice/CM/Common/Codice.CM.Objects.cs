using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;


namespace Codice.CM.Common
{
    /// <summary>
    /// Basic object repository info - object id + utctimestamps + repId + local acl info
    /// </summary>
    [Serializable]
    public class ObjectInfo
    {
        /// <summary>
        /// The object ID of the owner.
        /// </summary>
        public long FIdOwner;

        /// <summary>
        /// The owner of the object.
        /// </summary>
        public SEID Owner;

        /// <summary>
        /// Overrided equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // When this owner is null any other ObjectInfo counts as equal, so equality is not
            // symmetric.
            if (!(obj is ObjectInfo))
                return false;

            if (Owner == null)
                return true;

            return Owner.Equals(((ObjectInfo)obj).Owner);
        }

        /// <summary>
        /// Reference hash while Equals compares owners, so equal objects can hash differently and
        /// break hashed collections.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Info about the server where the repository is hosted.
    /// </summary>
    [Serializable]
    public class RepositoryServerInfo : ObjectInfo
    {
        /// <summary>
        /// Returns true when both names resolve to the same server, whatever the owner comparison
        /// would give.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is RepositoryServerInfo))
                return false;

            RepositoryServerInfo objRepServerInfo = obj as RepositoryServerInfo;

            // Avoid Remote/Local duplicity when non uniqe enough
            if (ServerLocator.Get().AreSameServer(ServerName, objRepServerInfo.ServerName))
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Server name
        /// </summary>
        public string ServerName;
    }

    /// <summary>
    /// Info about the repository, serializable efficiently for transportation across the net and processes
    /// </summary>
    [Serializable]
    public class RepositoryInfo : ObjectInfo
    {
        /// <summary>
        /// Repository name
        /// </summary>
        public string Name;

        /// <summary>
        /// Repository identifier
        /// </summary>
        public System.Guid GUID;

        /// <summary>
        /// Repository id
        /// </summary>
        public RepId Id = RepId.Invalid;

        /// <summary>
        /// Server internal name
        /// </summary>
        string mServer;

        /// <summary>
        /// use this factory method to create objects coming over the network
        /// </summary>
        /// <param name="repId"></param>
        /// <param name="name"></param>
        /// <param name="server"></param>
        /// <param name="guid"></param>
        /// <param name="owner"></param>
        /// <returns></returns>
        public static RepositoryInfo CreateRepositoryInfoFromNetwork(
            RepId repId,
            string name,
            string server,
            System.Guid guid,
            SEID owner)
        {
            // Keeps the server name exactly as received, bypassing the same-server check the
            // public constructor applies.
            RepositoryInfo repInfo = new RepositoryInfo();

            repInfo.Id = repId;
            repInfo.Name = name;
            repInfo.GUID = guid;
            repInfo.mServer = server;
            repInfo.Owner = owner;

            return repInfo;
        }

        public RepositoryInfo(RepId repId, string name, string server, System.Guid guid) :
            this(repId, name, server, guid, null)
        {
        }

        public RepositoryInfo(RepId repId, string name, string server, System.Guid guid, SEID owner)
        {
            Id = repId;
            Name = name;
            GUID = guid;

            // The server name is stored only when it names another server; otherwise it stays null
            // and Server falls back to the default.
            if (!ServerLocator.Get().IsSameServer(server))
                mServer = server;

            Owner = owner;
        }

        RepositoryInfo()
        {
        }

        /// <summary>
        /// Gets the server.
        /// </summary>
        /// <value>The server.</value>
        public string Server
        {
            get
            {
                // Null or empty means no explicit server, so the locator default is used.
                if (mServer != null && mServer != string.Empty)
                    return mServer;

                return ServerLocator.Get().GetDefaultServer();
            }
        }

        /// <summary>
        /// Sets the explicit server.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        public void SetExplicitServer(string serverName)
        {
            // Only fills an empty server; an explicit one is never overwritten. Null pins the
            // current default.
            if (String.IsNullOrEmpty(mServer))
            {
                if (serverName == null)
                    mServer = Server;
                else
                    mServer = serverName;
            }
        }

        /// <summary>
        /// Gets the internal name of the server.
        /// The result may be an alias and should be use just as readonly and informational use of the server name.
        /// </summary>
        /// <returns></returns>
        public string GetInternalServerName()
        {
            return mServer;
        }

        /// <summary>
        /// Identity is the repository GUID only; name, id and server are ignored, matching
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            RepositoryInfo objInfo = obj as RepositoryInfo;
            if (objInfo == null)
            {
                return false;
            }

            return (objInfo.GUID == this.GUID);
        }

        public override int GetHashCode()
        {
            return this.GUID.GetHashCode();
        }

        public override string ToString()
        {
            return Name + " (" + Server + ")";
        }

        /// <summary>
        /// Creates a copy of this object with the server explicitly set.
        /// </summary>
        public RepositoryInfo CreateExplicitClone()
        {
            RepositoryInfo clone = new RepositoryInfo();
            clone.Id = Id;
            clone.Name = Name;
            // Reads Server, not mServer, so the clone keeps the resolved default even if the
            // default changes later.
            clone.mServer = Server;
            clone.Owner = Owner;
            clone.GUID = GUID;
            return clone;
        }

        public RepositorySpec GetRepSpec()
        {
            RepositorySpec repSpec = new RepositorySpec();
            repSpec.Name = Name;
            repSpec.Server = Server;
            return repSpec;
        }

        /// <summary>
        /// A deleted repository is recognized by the prefix on its name; a null name throws.
        /// </summary>
        public static bool IsDeleted(RepositoryInfo repInfo)
        {
            return repInfo.Name.StartsWith(InternalNames.DeletedRepositoryMark);
        }

        public static string GetDeletedRepoCleanName(RepositoryInfo repInfo)
        {
            // Removes the prefix, so "__DELETED__repo" gives "repo". Call only on names that
            // IsDeleted accepts.
            return repInfo.Name.Substring(InternalNames.DeletedRepositoryMark.Length);
        }
    }

    /// <summary>
    /// Common info for idable objects in a repository
    /// </summary>
    [Serializable]
    public class ObjectInRepInfo : ObjectInfo
    {
        /// <summary>
        /// Repo identifier.
        /// This info object is associated with this repository.
        /// </summary>
        public RepId RepId;

        /// <summary>
        /// Object id, identifier of the object in the replica called Id
        /// </summary>
        public long Id = -1L;

        public ObjectInRepInfo()
        {
        }

        public ObjectInRepInfo(long id)
        {
            Id = id;
        }

        /// <summary>
        /// Requires the same id and repository and then the owner comparison of the base.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ObjectInRepInfo))
                return false;

            ObjectInRepInfo oiri = obj as ObjectInRepInfo;

            if (Id != oiri.Id)
                return false;

            if (!RepId.Equals(oiri.RepId))
                return false;

            return base.Equals(obj);
        }

        /// <summary>
        /// Reference hash, so objects equal by id and repository still hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Info about an object in a repository, the base of all objects!
    /// </summary>
    [Serializable]
    public class RepObjectInfo : ObjectInRepInfo
    {
        /// <summary>
        /// Stored as unsigned ticks; zero means unset.
        /// </summary>
        private ulong mUtcTicks;

        public string Comment;

        public System.Guid GUID;

        /// <remarks>
        /// The object ID of the ACL that controls this objects.
        /// </remarks>
        public long FIdAcl = -1L;

        /// <summary>
        /// Creates an empty object of this type
        /// </summary>
        public RepObjectInfo()
        {
        }

        /// <summary>
        /// Creates an object identified by an ID.
        /// </summary>
        /// <param name="id">The object identifier</param>
        public RepObjectInfo(long id) :
            base(id)
        {
        }

        /// <summary>
        /// Gets the local time stamp.
        /// </summary>
        /// <value>The local time stamp.</value>
        public System.DateTime LocalTimeStamp
        {
            get
            {
                // An unset time stamp gives DateTime.MinValue instead of converting tick zero to
                // local time.
                if (mUtcTicks <= 0)
                    return System.DateTime.MinValue;

                return new System.DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        /// <summary>
        /// Gets or sets the UTC time stamp.
        /// </summary>
        /// <value>The UTC time stamp.</value>
        public System.DateTime UtcTimeStamp
        {
            // Unlike LocalTimeStamp, an unset value simply yields tick zero here.
            get { return new System.DateTime((long)mUtcTicks); }
            set { mUtcTicks = (ulong)value.Ticks; }
        }
    }
}
