using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A label placed on a changeset.
    /// </summary>
    [Serializable]
    public class MarkerInfo : RepObjectInfo
    {
        /// <remarks>
        /// The label name of the source changeset.
        /// </remarks>
        public string Name;

        /// <remarks>
        /// The id of the source changeset.
        /// </remarks>
        public long Changeset;
    }

    /// <summary>
    /// Adds the branch of the labelled changeset.
    /// </summary>
    [Serializable]
    public class MarkerExtendedInfo : MarkerInfo
    {
        /// <remarks>
        /// The id of the source branch.
        /// </remarks>
        public long BranchId;

        /// <remarks>
        /// The name of the source branch.
        /// </remarks>
        public string BranchName;
    }
}
