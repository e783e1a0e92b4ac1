namespace Codice.CM.Common
{
    /// <summary>
    /// Byte-backed with implicit numbers, from NotClassified (0) to CalculateCopyMerge (14). A
    /// default value is NotClassified. Inserting a member renumbers every later one.
    /// </summary>
    public enum MergeCandidateStatus : byte
    {
        /// <summary>
        /// It hasn't been classified yet
        /// </summary>
        NotClassified,
        /// <summary>
        /// One of the revisions is not loaded
        /// </summary>
        NotLoaded,
        /// <summary>
        /// The source revision and the destination are the same
        /// </summary>
        SameRevision,
        /// <summary>
        /// If the source revision is similar to the destination or vice versa.
        /// In both situations, the destination is the result.
        /// </summary>
        ConnectedRevision,
        /// <summary>
        /// None of them is similar to the other (they have different ancestors).
        /// A manual merge is needed.
        /// </summary>
        NotConnectedRevision,
        /// <summary>
        /// The revision can't be merged due to exclusive mergelinks with different operations
        /// </summary>
        AlreadySubtracted,
        /// <summary>
        /// Copymerge candidate (includes the merge ancestor of a copy)
        /// </summary>
        CopyMerge,
        /// <summary>
        ///  Merge candidate
        /// </summary>
        Merge,
        /// <summary>
        /// Only source has changes comparing to the ancestor
        /// </summary>
        SourceChanged,
        /// <summary>
        /// Only destination has changes comparing to the ancestor
        /// </summary>
        DestinationChanged,
        /// <summary>
        /// Source and destination have changes comparing to the ancestor
        /// </summary>
        BothChanged,
        /// <summary>
        /// There is no difference between the source and destination
        /// </summary>
        NoneChanged,
        /// <summary>
        /// We are going to mark as 'SourceChanged' or 'DestinationChanged' to calculate the 'ConnectedRevision'
        /// </summary>
        CalculateConnected,
        /// <summary>
        /// We are going to mark as 'SourceChanged' or 'DestinationChanged' to calculate the 'SameRevision'
        /// </summary>
        CalculateConnectedSameRevision,
        /// <summary>
        /// We are going to mark as 'SourceChanged' or 'DestinationChanged' to calculate the 'CopyMerge'
        /// </summary>
        CalculateCopyMerge,
    };
}
