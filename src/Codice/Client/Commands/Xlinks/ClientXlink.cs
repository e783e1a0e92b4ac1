/*
 * Adds a client-side changeset number to an Xlink, where -1 means the link is unresolved. It
 * formats the link as text in three layouts: a compact spec, a parenthesised form, and a readable
 * form that shows the changeset GUID when unresolved. Static helpers test whether a plain Xlink is
 * a ClientXlink and convert one by copying it into a new instance.
 */
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.Client.Commands.Xlinks
{
    public class ClientXlink : Xlink
    {
        /// <summary>
        /// Defaults to UNRESOLVED_CSET, so a new link is unresolved until a changeset is set.
        /// </summary>
        public long ChangesetId = -1;

        public const long UNRESOLVED_CSET = -1;

        /// <summary>
        /// Compares against the literal -1, the same value as UNRESOLVED_CSET.
        /// </summary>
        public bool IsUnresolved { get { return ChangesetId == -1; } }

        const string RELATIVE_CLAUSE = " [relative] ";
        const string UNRESOLVED_CLAUSE = " [unresolved]";

        public static bool IsClientXlink(Xlink xlink)
        {
            // The as cast yields null both for a null argument and for another Xlink type, so both
            // return false.
            return xlink as ClientXlink != null;
        }

        public static bool IsUnresolvedClientXlink(Xlink xlink)
        {
            if (xlink == null)
                return false;

            if (!IsClientXlink(xlink))
                return false;

            return ((ClientXlink)xlink).IsUnresolved;
        }

        public string GetClientSpec()
        {
            // [0][1:2@3@4@5]
            // 0: type
            // 1: name
            // 2: root
            // 3: changesetid
            // 4: repository name
            // 5: repository server

            string xlinkType = Writable ? XlinkConstants.WRITABLE_XLINK
                : XlinkConstants.READONLY_XLINK;

            // Relative flags are ignored here, unlike the other two formats. Example: a read-only
            // link named lib, root /, changeset 12, repo core, server srv gives
            // "xlink:lib:/@12@core@srv".
            return string.Format("{0}{1}:{2}@{3}@{4}@{5}",
                xlinkType, Name, Root, ChangesetId, RepSpec.Name, RepSpec.Server);
        }

        public string GetSpecForExtensions()
        {
            // (name -> [w]xlink -> root cs: changesetid rep:repname
            // on: repserver)

            string xlinkType = Writable ? "-> " + XlinkConstants.WRITABLE + " ->"
                : "-> " + XlinkConstants.READONLY + " ->";

            string repName = RepSpec.Name;
            string repserver = RepSpec.Server;

            // The relative clause is prefixed rather than replacing the name, so the name still
            // appears.
            if (RelativeRepository)
                repName = RELATIVE_CLAUSE + repName;

            if (RelativeServer)
                repserver = RELATIVE_CLAUSE + repserver;

            return string.Format("({0} {1} {2} cs: {3} rep:{4} on: {5})",
                Name, xlinkType, Root, ChangesetId, repName, repserver);
        }

        public string GetReadableSpec()
        {
            // name -> [w]xlink[ [unresolved]] -> root changeset@repositoryname@repserver

            string xlinkType = Writable ? "-> " + XlinkConstants.WRITABLE
                : "-> " + XlinkConstants.READONLY;

            if (IsUnresolved)
                xlinkType += UNRESOLVED_CLAUSE;

            xlinkType += " ->";

            string repName = RepSpec.Name;
            string repserver = RepSpec.Server;

            if (RelativeRepository)
                repName = RELATIVE_CLAUSE + repName;

            if (RelativeServer)
                repserver = RELATIVE_CLAUSE + repserver;

            // An unresolved link prints its ChangesetGuid instead of the -1 placeholder.
            string changesetSpec = IsUnresolved ?
                ChangesetGuid.ToString() : ChangesetId.ToString();

            return string.Format("{0} {1} {2} {3}@{4}@{5}",
               Name, xlinkType, Root, changesetSpec, repName, repserver);
        }

        /// <summary>
        /// Copy here binds to Copy(ClientXlink), which copies ChangesetId and then the base fields.
        /// </summary>
        public ClientXlink CloneClientXlink()
        {
            ClientXlink clientXlink = new ClientXlink();
            Copy(clientXlink);
            return clientXlink;
        }

        public static ClientXlink Clone(Xlink xlink)
        {
            ClientXlink clientXlink = new ClientXlink();
            // The call binds through the Xlink static type, not to the Copy(ClientXlink) overload
            // below.
            xlink.Copy(clientXlink);
            return clientXlink;
        }

        public void Copy(ClientXlink dstXlink)
        {
            // The object casts force a reference comparison; copying onto itself returns early.
            if ((object)this == (object)dstXlink)
                return;

            dstXlink.ChangesetId = ChangesetId;

            // Copies the inherited Xlink fields after ChangesetId.
            base.Copy(dstXlink);
        }
    }
}
