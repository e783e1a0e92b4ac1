// Stands in for the git-protocol server of the LibGit2Sharp fork the Git server code was written
// against (GitServer, GitServerMode, GitRequest, IRepositoryProxy, PktRef, PktCommand,
// CommandResult, PackBuilderProgress). It speaks the version 0 protocol of git-upload-pack and
// git-receive-pack over git:// and over smart HTTP: ref advertisement, want/have negotiation,
// side-band and receive-pack with report-status. The repository behind it is an IRepositoryProxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LibGit2Sharp
{
    public enum GitServerMode
    {
        UploadPack,
        ReceivePack
    }

    /// <summary>
    /// Receives the progress lines to send to the git client while a pack is built.
    /// </summary>
    public delegate void PackBuilderProgress(string message);

    /// <summary>
    /// The repository a git client talks to.
    /// </summary>
    public interface IRepositoryProxy
    {
        /// <summary>
        /// Applies pushed reference updates; idxpath is the .idx of the pushed pack.
        /// </summary>
        IEnumerable<CommandResult> Commands(IEnumerable<PktCommand> commands, string idxpath);

        /// <summary>
        /// Builds a pack with what the client wants and lacks, and returns its file path.
        /// </summary>
        string GetPackFile(
            IEnumerable<ObjectId> wants, IEnumerable<ObjectId> common, PackBuilderProgress progress);

        IEnumerable<KeyValuePair<ObjectId, string>> ListReferences();

        bool LookupCommit(ObjectId commit);
    }

    /// <summary>
    /// A reference as a remote lists it.
    /// </summary>
    public class PktRef
    {
        internal PktRef(ObjectId id, string name)
        {
            Id = id;
            Name = name;
        }

        internal ObjectId Id;
        internal string Name;
    }

    /// <summary>
    /// A reference update sent by git push.
    /// </summary>
    public class PktCommand
    {
        internal PktCommand(ObjectId oldId, ObjectId newId, string refname)
        {
            Old = oldId;
            New = newId;
            Refname = refname;
        }

        public ObjectId Old { get; }
        public ObjectId New { get; }
        public string Refname { get; }
    }

    public class CommandResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Refname { get; set; }
    }

    /// <summary>
    /// A smart HTTP request: the repository path, the git service and whether it asks for the
    /// reference advertisement (GET .../info/refs?service=...) or runs the service (POST).
    /// </summary>
    public class GitRequest
    {
        public string Repo { get; private set; }
        public string Service { get; private set; }
        public bool IsAdvertisement { get; private set; }
        public string Host { get; private set; }

        public GitServerMode Mode
        {
            get
            {
                return Service == RECEIVE_PACK ? GitServerMode.ReceivePack : GitServerMode.UploadPack;
            }
        }

        public static GitRequest FromUrl(string verb, string url, string host)
        {
            GitRequest result = new GitRequest();
            result.Host = host;

            string path = url;
            string query = string.Empty;

            int queryStart = url.IndexOf('?');
            if (queryStart >= 0)
            {
                path = url.Substring(0, queryStart);
                query = url.Substring(queryStart + 1);
            }

            path = Uri.UnescapeDataString(path).TrimEnd('/');

            if (path.EndsWith(INFO_REFS))
            {
                result.Repo = path.Substring(0, path.Length - INFO_REFS.Length);
                result.IsAdvertisement = true;
                result.Service = GetServiceFromQuery(query);
                return result;
            }

            foreach (string service in new string[] { UPLOAD_PACK, RECEIVE_PACK })
            {
                if (!path.EndsWith("/" + service))
                    continue;

                result.Repo = path.Substring(0, path.Length - service.Length - 1);
                result.Service = service;
                return result;
            }

            result.Repo = path;
            return result;
        }

        static string GetServiceFromQuery(string query)
        {
            foreach (string parameter in query.Split('&'))
            {
                if (!parameter.StartsWith("service="))
                    continue;

                string service = parameter.Substring("service=".Length);
                if (service == UPLOAD_PACK || service == RECEIVE_PACK)
                    return service;
            }
            return null;
        }

        internal const string UPLOAD_PACK = "git-upload-pack";
        internal const string RECEIVE_PACK = "git-receive-pack";
        const string INFO_REFS = "/info/refs";
    }

    public static class GitServer
    {
        /// <summary>
        /// Serves one git:// connection: the request line, the advertisement and then the fetch
        /// or the push.
        /// </summary>
        public static void Serve(
            Stream readstream,
            Stream writestream,
            Func<string, GitServerMode, string, IRepositoryProxy> lookup)
        {
            PktLineReader reader = new PktLineReader(readstream);
            PktLineWriter writer = new PktLineWriter(writestream);

            // "git-upload-pack /repo\0host=server:port\0" plus optional extra parameters.
            string[] fields = reader.ReadLine().Split('\0');

            string command = fields[0];
            int space = command.IndexOf(' ');
            if (space < 0)
                throw new InvalidDataException("Invalid git request: " + command);

            string service = command.Substring(0, space);
            string path = command.Substring(space + 1);

            string host = null;
            foreach (string field in fields)
            {
                if (field.StartsWith("host="))
                    host = field.Substring("host=".Length);
            }

            GitServerMode mode;
            if (service == GitRequest.UPLOAD_PACK)
                mode = GitServerMode.UploadPack;
            else if (service == GitRequest.RECEIVE_PACK)
                mode = GitServerMode.ReceivePack;
            else
                throw SendError(writer, "Unsupported git service: " + service);

            IRepositoryProxy proxy;
            try
            {
                proxy = lookup(path, mode, host);
            }
            catch (Exception ex)
            {
                throw SendError(writer, ex.Message, ex);
            }

            Advertise(writer, proxy, mode);

            if (mode == GitServerMode.UploadPack)
            {
                UploadPack(reader, writer, writestream, proxy, false);
                return;
            }

            ReceivePack(reader, readstream, writer, writestream, proxy);
        }

        /// <summary>
        /// Serves one smart HTTP request. The content type is given to setContentType before any
        /// byte of the body is written.
        /// </summary>
        public static void ServeRPC(
            Stream readstream,
            Stream writestream,
            Func<string, GitServerMode, string, IRepositoryProxy> lookup,
            Action<string> setContentType,
            string verb,
            string query,
            string host)
        {
            GitRequest request = GitRequest.FromUrl(verb, query, host);

            if (request.Service == null)
                throw new InvalidOperationException("Unsupported git http request: " + query);

            if (request.IsAdvertisement != (verb == "GET"))
                throw new InvalidOperationException(
                    string.Format("Unsupported git http request: {0} {1}", verb, query));

            IRepositoryProxy proxy = lookup(request.Repo, request.Mode, host);

            PktLineWriter writer = new PktLineWriter(writestream);

            if (request.IsAdvertisement)
            {
                setContentType("application/x-" + request.Service + "-advertisement");
                writer.WriteLine("# service=" + request.Service + "\n");
                writer.WriteFlush();
                Advertise(writer, proxy, request.Mode);
                return;
            }

            setContentType("application/x-" + request.Service + "-result");

            PktLineReader reader = new PktLineReader(readstream);

            if (request.Mode == GitServerMode.UploadPack)
            {
                UploadPack(reader, writer, writestream, proxy, true);
                return;
            }

            // The references are read again, as git-receive-pack does in a stateless request: the
            // repository checks the push against them.
            proxy.ListReferences();

            ReceivePack(reader, readstream, writer, writestream, proxy);
        }

        /// <summary>
        /// Lists the references, the first line carrying the capabilities. Fetch lists HEAD
        /// first; push does not list it. A name already listed is not listed again.
        /// </summary>
        static void Advertise(PktLineWriter writer, IRepositoryProxy proxy, GitServerMode mode)
        {
            List<KeyValuePair<ObjectId, string>> references =
                new List<KeyValuePair<ObjectId, string>>();
            HashSet<string> names = new HashSet<string>();

            foreach (KeyValuePair<ObjectId, string> reference in proxy.ListReferences())
            {
                if (mode == GitServerMode.ReceivePack && reference.Value == HEAD)
                    continue;

                if (!names.Add(reference.Value))
                    continue;

                if (reference.Value == HEAD)
                    references.Insert(0, reference);
                else
                    references.Add(reference);
            }

            string capabilities = mode == GitServerMode.UploadPack
                ? UPLOAD_PACK_CAPABILITIES + GetSymRef(references)
                : RECEIVE_PACK_CAPABILITIES;

            if (references.Count == 0)
            {
                writer.WriteLine(string.Format(
                    "{0} capabilities^{{}}\0{1}\n", ObjectId.Zero.Sha, capabilities));
                writer.WriteFlush();
                return;
            }

            bool bFirst = true;
            foreach (KeyValuePair<ObjectId, string> reference in references)
            {
                writer.WriteLine(bFirst
                    ? string.Format("{0} {1}\0{2}\n", reference.Key.Sha, reference.Value, capabilities)
                    : string.Format("{0} {1}\n", reference.Key.Sha, reference.Value));
                bFirst = false;
            }

            writer.WriteFlush();
        }

        /// <summary>
        /// Tells the client which branch HEAD stands for: the first branch on HEAD's commit,
        /// master before any other.
        /// </summary>
        static string GetSymRef(List<KeyValuePair<ObjectId, string>> references)
        {
            if (references.Count == 0 || references[0].Value != HEAD)
                return string.Empty;

            ObjectId head = references[0].Key;

            List<string> candidates = references
                .Where(r => r.Value != HEAD && r.Value.StartsWith("refs/heads/") && r.Key.Equals(head))
                .Select(r => r.Value)
                .ToList();

            if (candidates.Count == 0)
                return string.Empty;

            // git-upload-pack names the branch HEAD really points to, but the proxy lists HEAD
            // only with its commit, so this stub guesses the branch from that commit. For example,
            // with refs/heads/dev listed before refs/heads/main, both on HEAD's commit, and no
            // master, dev is chosen.
            string target = candidates.Contains("refs/heads/master") ? "refs/heads/master" : candidates[0];
            return " symref=HEAD:" + target;
        }

        /// <summary>
        /// Reads the wants, negotiates the common commits as git-upload-pack does without
        /// multi_ack (an ACK for the first common commit, a NAK on a flush or on done while none
        /// is known) and sends the pack. A stateless (HTTP) request ends at its flush.
        /// </summary>
        static void UploadPack(
            PktLineReader reader,
            PktLineWriter writer,
            Stream output,
            IRepositoryProxy proxy,
            bool bStateless)
        {
            List<ObjectId> wants = new List<ObjectId>();
            HashSet<string> capabilities = new HashSet<string>();

            while (true)
            {
                bool bEndOfStream;
                string line = reader.TryReadLine(out bEndOfStream);

                // A client that only lists the references closes here.
                if (bEndOfStream)
                    return;

                if (line == null)
                    break;

                if (!line.StartsWith("want "))
                    continue;

                string[] parts = line.Substring("want ".Length).Split(' ');
                wants.Add(new ObjectId(parts[0]));

                for (int i = 1; i < parts.Length; i++)
                    capabilities.Add(parts[i]);
            }

            if (wants.Count == 0)
                return;

            List<ObjectId> common = new List<ObjectId>();

            while (true)
            {
                string line = reader.ReadLine();

                if (line == null)
                {
                    if (common.Count == 0)
                        writer.WriteLine("NAK\n");

                    output.Flush();

                    if (bStateless)
                        return;

                    continue;
                }

                if (line.StartsWith("have "))
                {
                    ObjectId id = new ObjectId(line.Substring("have ".Length).Trim());

                    if (common.Contains(id) || !proxy.LookupCommit(id))
                        continue;

                    common.Add(id);

                    // Only the first common commit gets an ACK, with no "ACK continue" or "ACK
                    // ready". This is how git-upload-pack answers a client that did not ask for
                    // multi_ack, and this stub never offers multi_ack.
                    if (common.Count == 1)
                        writer.WriteLine("ACK " + id.Sha + "\n");

                    continue;
                }

                if (line == "done")
                {
                    if (common.Count == 0)
                        writer.WriteLine("NAK\n");
                    break;
                }

                throw SendError(writer, "Unexpected line from the git client: " + line);
            }

            writer.SetSideBand(
                capabilities.Contains("side-band-64k"),
                capabilities.Contains("side-band"),
                capabilities.Contains("no-progress"));

            SendPack(writer, output, proxy, wants, common);
        }

        static void SendPack(
            PktLineWriter writer,
            Stream output,
            IRepositoryProxy proxy,
            List<ObjectId> wants,
            List<ObjectId> common)
        {
            string packPath = null;
            try
            {
                packPath = proxy.GetPackFile(wants, common, (string message) =>
                {
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    writer.WriteBand(2, data, 0, data.Length);
                    output.Flush();
                });

                byte[] buffer = new byte[64 * 1024];
                using (FileStream pack = new FileStream(packPath, FileMode.Open, FileAccess.Read))
                {
                    int read;
                    while ((read = pack.Read(buffer, 0, buffer.Length)) > 0)
                        writer.WriteBand(1, buffer, 0, read);
                }

                if (writer.HasSideBand)
                    writer.WriteFlush();

                output.Flush();
            }
            catch (Exception ex)
            {
                if (!writer.HasSideBand)
                    throw SendError(writer, ex.Message, ex);

                byte[] error = Encoding.UTF8.GetBytes(ex.Message + "\n");
                writer.WriteBand(3, error, 0, error.Length);
                writer.WriteFlush();
                throw;
            }
            finally
            {
                if (packPath != null && File.Exists(packPath))
                    File.Delete(packPath);
            }
        }

        /// <summary>
        /// Reads the reference updates and the pack, hands both to the repository and answers
        /// with report-status when the client asked for it.
        /// </summary>
        static void ReceivePack(
            PktLineReader reader,
            Stream input,
            PktLineWriter writer,
            Stream output,
            IRepositoryProxy proxy)
        {
            List<PktCommand> commands = new List<PktCommand>();
            HashSet<string> capabilities = new HashSet<string>();

            while (true)
            {
                bool bEndOfStream;
                string line = reader.TryReadLine(out bEndOfStream);

                if (bEndOfStream || line == null)
                    break;

                int nul = line.IndexOf('\0');
                if (nul >= 0)
                {
                    foreach (string capability in line.Substring(nul + 1).Split(' '))
                        capabilities.Add(capability);

                    line = line.Substring(0, nul);
                }

                string[] parts = line.Split(' ');
                commands.Add(new PktCommand(
                    new ObjectId(parts[0]), new ObjectId(parts[1]), parts[2]));
            }

            if (commands.Count == 0)
                return;

            string unpackError = null;
            string idxPath = null;

            try
            {
                if (commands.Any(c => !c.New.Equals(ObjectId.Zero)))
                {
                    List<PackObject> objects = PackFile.Read(input);
                    idxPath = PackFile.Write(objects, Path.GetTempPath());
                }
            }
            catch (Exception ex)
            {
                unpackError = ex.Message;
            }

            List<CommandResult> results = new List<CommandResult>();
            Exception commandsError = null;

            if (unpackError == null)
            {
                try
                {
                    results.AddRange(proxy.Commands(commands, idxPath));
                }
                catch (Exception ex)
                {
                    commandsError = ex;
                    results = commands.Select(c => new CommandResult
                    {
                        Ok = false,
                        Refname = c.Refname,
                        Error = ex.Message
                    }).ToList();
                }
            }

            writer.SetSideBand(capabilities.Contains("side-band-64k"), false, true);

            if (capabilities.Contains("report-status"))
                SendReport(writer, output, unpackError, commands, results);

            if (commandsError != null)
                throw new InvalidOperationException(commandsError.Message, commandsError);

            if (unpackError != null)
                throw new InvalidDataException(unpackError);
        }

        static void SendReport(
            PktLineWriter writer,
            Stream output,
            string unpackError,
            List<PktCommand> commands,
            List<CommandResult> results)
        {
            List<string> lines = new List<string>();
            lines.Add(unpackError == null ? "unpack ok\n" : "unpack " + OneLine(unpackError) + "\n");

            foreach (PktCommand command in commands)
            {
                CommandResult result = results.FirstOrDefault(r => r.Refname == command.Refname);

                if (result == null)
                    lines.Add(string.Format("ng {0} {1}\n", command.Refname,
                        unpackError == null ? "not updated" : "unpacker error"));
                else if (result.Ok)
                    lines.Add(string.Format("ok {0}\n", command.Refname));
                else
                    lines.Add(string.Format("ng {0} {1}\n", command.Refname, OneLine(result.Error)));
            }

            if (!writer.HasSideBand)
            {
                foreach (string line in lines)
                    writer.WriteLine(line);
                writer.WriteFlush();
                return;
            }

            using (MemoryStream report = new MemoryStream())
            {
                PktLineWriter reportWriter = new PktLineWriter(report);
                foreach (string line in lines)
                    reportWriter.WriteLine(line);
                reportWriter.WriteFlush();

                byte[] data = report.ToArray();
                writer.WriteBand(1, data, 0, data.Length);
            }

            writer.WriteFlush();
            output.Flush();
        }

        static Exception SendError(PktLineWriter writer, string message, Exception inner = null)
        {
            writer.WriteLine("ERR " + OneLine(message) + "\n");
            writer.WriteFlush();
            return new InvalidOperationException(message, inner);
        }

        static string OneLine(string message)
        {
            return (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }

        const string HEAD = "HEAD";

        /// <summary>
        /// Fetch offers only the side-band and no-progress capabilities. git-upload-pack also
        /// advertises multi_ack, thin-pack, ofs-delta, shallow and others, so clients of this stub
        /// ask for none of those.
        /// </summary>
        const string UPLOAD_PACK_CAPABILITIES = "side-band-64k side-band no-progress";
        /// <summary>
        /// Push offers only these four capabilities. git-receive-pack also advertises delete-refs,
        /// and a git client sends no reference deletion to a server that does not list it.
        /// </summary>
        const string RECEIVE_PACK_CAPABILITIES = "report-status side-band-64k ofs-delta no-thin";
    }
}
