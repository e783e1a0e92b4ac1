using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class LinkInfo : RepObjectInfo
    {
        public string Name;
    }

    /// <summary>
    /// A link between a source and a destination object, named and typed by IdLink.
    /// </summary>
    [Serializable]
    public class LinkRealizationInfo : RepObjectInfo
    {
        /// <summary>
        /// The id of the link that describes this link.
        /// </summary>
        public long IdLink;
        public string LinkName;

        /// <remarks>
        /// The object link source.
        /// </remarks>
        public RepObjectInfo SourceObject;

        /// <remarks>
        /// The object link destination.
        /// </remarks>
        public RepObjectInfo DestinationObject;
    }

    /// <summary>
    /// A merge link that also keeps the base object used in the merge.
    /// </summary>
    [Serializable]
    public class MergeLinkRealizationInfo : LinkRealizationInfo
    {
        /// <remarks>
        /// The base object for merge link.
        /// </remarks>
        public RepObjectInfo BaseObject;
    }
}
