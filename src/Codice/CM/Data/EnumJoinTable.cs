/*
 * Join targets numbered from 0 in declaration order; only enSeid is pinned, so inserting a member
 * shifts every value after it.
 */
namespace Codice.CM.Data
{
    public enum EnumJoinTable
    {
        enSeid = 0,
        enAttributeRealization,
        enLinkRealization,
        enRevisionBySrc,
        enRevisionByDst,
        enRevision,
        enReplicationLog,
        enReplicationSource,
        enReplicationChangeset,
        enReplicationChangesetObject,
        enReplicationBranchObject,
        enChangesetRevisionCount,
        enData,
        enChangesetBySrc,
        enChangesetByIntervalDst,
        enLinkRealiaztionBySrc,
        enChangesetByDst,
        enBranchChangeset,
        enBranchChangesetObject,
        enReviewUser,
        enReviewUserSeid
    } ;
}
