/*
 * Describes a workspace for transmission, with equality and hashing based only on its Guid Id.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common
{
    /// <summary>
    /// Info about the workspace for transmission
    /// </summary>
    [Serializable]
    public class WorkspaceInfo : ObjectInfo
    {
        public string Name;
        public Guid Id = Guid.Empty;

        public string ClientPath;

        /// <remarks>
        /// The MachineName of this workspace.
        /// </remarks>
        public string ClientMachine;

        public WorkspaceInfo(string name, string path)
        {
            Name = name;
            ClientPath = path;
            // Captured from the machine that runs the constructor.
            ClientMachine = CmEnvironment.MachineName;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is WorkspaceInfo))
                return false;

            WorkspaceInfo wi = (WorkspaceInfo)obj;
            // Name and path are ignored, so two workspaces still holding the default id compare
            // equal.
            return wi.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public string ServerName
        {
            // Reads the current machine name rather than a stored value, so it can differ from
            // ClientMachine once the object is deserialized elsewhere.
            get { return CmEnvironment.MachineName; }
        }
    }
}
