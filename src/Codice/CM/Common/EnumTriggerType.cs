/*
 * Operations a trigger can attach to.
 */
namespace Codice.CM.Common
{
    public enum EnumTriggerType
    {
        /// <summary>
        /// Only add is pinned to 0, and each later member takes the next number, so inserting a
        /// member renumbers every member after it.
        /// </summary>
        add = 0,
        checkin,
        mkworkspace,
        setselector,
        merge,
        mkrep,
        rmrep,
        mkbranch,
        mklabel,
        mkatt,
        mkreview,
        editreview,
        update,
        clientcheckout,
        clientcheckin,
        security,
        replicationread,
        replicationwrite,
        chattvalue,
        rmchangeset,
        rmbranch,
        rmlabel,
        rmattribute,
    }
}
