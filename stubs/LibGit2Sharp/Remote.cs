// Stands in for the remote transport of the LibGit2Sharp fork the Git sync code was written
// against (Remote, RemoteDirection, Channel, ProgressEventArgs, TransferStats, PushUpdate,
// InvalidCredentialsException, PackBuilder, Indexer). Listing, fetching and pushing hand on to the
// stock LibGit2Sharp; the indexer reads packs with this folder's pack reader.
extern alias stock;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace LibGit2Sharp
{
    public enum RemoteDirection
    {
        Pull,
        Push
    }

    /// <summary>
    /// What a progress message is about: the remote preparing (counting, compressing) the
    /// objects, or the objects being received.
    /// </summary>
    public enum Channel
    {
        Resolving,
        Receiving
    }

    public class ProgressEventArgs : EventArgs
    {
        internal ProgressEventArgs(Channel channel, byte[] data)
        {
            Channel = channel;
            Data = data;
        }

        public Channel Channel { get; }
        public byte[] Data { get; }
    }

    public class TransferStats
    {
        public long TotalObjectCount { get; internal set; }
        public long ReceivedObjectCount { get; internal set; }
    }

    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class PushUpdate
    {
        public string Refname { get; set; }
        public ObjectId Id { get; set; }
    }

    public delegate IEnumerable<ObjectId> RequestCommitsHandler(object sender);

    public delegate bool LookupHandler(object sender, ObjectId id);

    public class Remote
    {
        public Remote(string url, params string[] refSpecs)
        {
            mUrl = url;
            mRefSpecs = refSpecs;
        }

        public NetworkCredential Credentials { get; set; }

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Asked for the commits the local side already has.
        /// </summary>
        public event RequestCommitsHandler RequestCommits;

        /// <summary>
        /// Asked whether the local side already has an object.
        /// </summary>
        public event LookupHandler Lookup;

        public TransferStats Stats { get; } = new TransferStats();

        public long Bytes { get; private set; }

        public long TotalBytes { get; private set; }

        public Dictionary<string, string> UpdateErrors { get; } = new Dictionary<string, string>();

        public IEnumerable<PktRef> Refs
        {
            get { return mRefs; }
        }

        /// <summary>
        /// The names of the listed references that the remote's ref specs match.
        /// </summary>
        public IEnumerable<string> MatchingRefs
        {
            get { return mRefs.Where(r => Matches(r.Name)).Select(r => r.Name).ToList(); }
        }

        /// <summary>
        /// True when some matching reference points at a commit the local side lacks.
        /// </summary>
        public bool NeedsPack
        {
            get
            {
                foreach (PktRef reference in mRefs.Where(r => Matches(r.Name)))
                {
                    if (Lookup == null || !Lookup(this, reference.Id))
                        return true;
                }
                return false;
            }
        }

        public void Connect(RemoteDirection direction)
        {
            try
            {
                mRefs = stock::LibGit2Sharp.Repository
                    .ListRemoteReferences(mUrl, GetCredentialsHandler())
                    .Where(r => r.ResolveToDirectReference() != null && r.CanonicalName != "HEAD")
                    .Select(r => new PktRef(
                        new ObjectId(r.ResolveToDirectReference().Target.Id), r.CanonicalName))
                    .ToList();
            }
            catch (stock::LibGit2Sharp.LibGit2SharpException ex)
            {
                if (IsAuthenticationError(ex))
                    throw new InvalidCredentialsException(ex.Message, ex);
                throw;
            }

        }

        public void Disconnect()
        {
            mRefs = new List<PktRef>();
        }

        /// <summary>
        /// Fetches the matching references into a bare repository created in the folder. The
        /// commits given by RequestCommits are not sent as haves: the stock transport negotiates
        /// with what the folder's repository holds.
        /// </summary>
        public void Download(string folder)
        {
            string repositoryPath = Path.Combine(folder, "objects.git");
            Directory.CreateDirectory(repositoryPath);
            stock::LibGit2Sharp.Repository.Init(repositoryPath, true);

            using (stock::LibGit2Sharp.Repository repository =
                new stock::LibGit2Sharp.Repository(repositoryPath))
            {
                stock::LibGit2Sharp.FetchOptions options = new stock::LibGit2Sharp.FetchOptions();
                options.CredentialsProvider = GetCredentialsHandler();
                options.OnProgress = (string output) =>
                {
                    RaiseProgress(Channel.Resolving, output);
                    return true;
                };
                options.OnTransferProgress = (stock::LibGit2Sharp.TransferProgress progress) =>
                {
                    Stats.TotalObjectCount = progress.TotalObjects;
                    Stats.ReceivedObjectCount = progress.ReceivedObjects;
                    Bytes = progress.ReceivedBytes;
                    return true;
                };

                List<string> refSpecs = MatchingRefs.Select(r => "+" + r + ":" + r).ToList();
                stock::LibGit2Sharp.Commands.Fetch(repository, mUrl, refSpecs, options, null);
            }
        }

        /// <summary>
        /// Pushes the updates from the pack builder's repository, where the exported objects
        /// were written. Rejected references are left in UpdateErrors.
        /// </summary>
        public void Upload(PackBuilder packBuilder, List<PushUpdate> updates)
        {
            stock::LibGit2Sharp.Repository repository = packBuilder.Repository.Stock;

            foreach (PushUpdate update in updates)
                repository.Refs.Add(update.Refname, update.Id.Stock, true);

            stock::LibGit2Sharp.Remote remote = repository.Network.Remotes[PUSH_REMOTE]
                ?? repository.Network.Remotes.Add(PUSH_REMOTE, mUrl);

            stock::LibGit2Sharp.PushOptions options = new stock::LibGit2Sharp.PushOptions();
            options.CredentialsProvider = GetCredentialsHandler();
            options.OnPushStatusError = (stock::LibGit2Sharp.PushStatusError error) =>
            {
                UpdateErrors[error.Reference] = error.Message;
            };
            options.OnPackBuilderProgress = (stage, current, total) =>
            {
                packBuilder.Written = current;
                return true;
            };
            options.OnPushTransferProgress = (current, total, bytes) =>
            {
                Bytes = bytes;
                TotalBytes = Math.Max(TotalBytes, bytes);
                return true;
            };

            try
            {
                repository.Network.Push(
                    remote, updates.Select(u => "+" + u.Refname + ":" + u.Refname), options);
            }
            catch (stock::LibGit2Sharp.LibGit2SharpException ex)
            {
                if (IsAuthenticationError(ex))
                    throw new InvalidCredentialsException(ex.Message, ex);
                throw;
            }
        }

        void RaiseProgress(Channel channel, string output)
        {
            EventHandler<ProgressEventArgs> handler = Progress;
            if (handler != null)
                handler(this, new ProgressEventArgs(channel, Encoding.ASCII.GetBytes(output)));
        }

        bool Matches(string name)
        {
            foreach (string refSpec in mRefSpecs)
            {
                string spec = refSpec.TrimStart('+');
                int colon = spec.IndexOf(':');
                if (colon >= 0)
                    spec = spec.Substring(0, colon);

                if (spec.EndsWith("*") ? name.StartsWith(spec.Substring(0, spec.Length - 1)) : name == spec)
                    return true;
            }
            return false;
        }

        stock::LibGit2Sharp.Handlers.CredentialsHandler GetCredentialsHandler()
        {
            if (Credentials == null)
                return null;

            return (url, user, types) => new stock::LibGit2Sharp.UsernamePasswordCredentials
            {
                Username = Credentials.UserName,
                Password = Credentials.Password
            };
        }

        static bool IsAuthenticationError(Exception ex)
        {
            return ex.Message.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Message.Contains("401");
        }

        readonly string mUrl;
        readonly string[] mRefSpecs;
        List<PktRef> mRefs = new List<PktRef>();

        const string PUSH_REMOTE = "origin";
    }

    /// <summary>
    /// Collects the objects to push from a repository; the push itself packs them.
    /// </summary>
    public class PackBuilder
    {
        public PackBuilder(Repository repository)
        {
            Repository = repository;
        }

        public void Insert(ObjectId id, string name)
        {
            if (mIds.Add(id.Sha))
                ObjectCount++;
        }

        public long ObjectCount { get; private set; }

        public long Written { get; internal set; }

        internal Repository Repository { get; }

        readonly HashSet<string> mIds = new HashSet<string>();
    }

    /// <summary>
    /// Indexes a downloaded pack into a folder.
    /// </summary>
    public class Indexer
    {
        public Indexer(string outputFolder)
        {
            mOutputFolder = outputFolder;
        }

        public void IndexStream(Stream stream)
        {
            using (stream)
            {
                mIdxPath = PackFile.Write(PackFile.Read(stream), mOutputFolder);
            }
        }

        public ObjectDatabase DatabaseFromPackfile()
        {
            return new ObjectDatabase(mIdxPath);
        }

        readonly string mOutputFolder;
        string mIdxPath;
    }
}
