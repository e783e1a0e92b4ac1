/*
 * Deletes a shelve by deleting the changeset with the negated id through the item handler, passing
 * the caller's SEID. For example, shelve 5 is changeset -5, which matches how MergeToControl looks
 * up shelves. The caller must pass a positive id, and ShelvesController rejects ids below 2.
 */
namespace WebAdmin.WebApi.Controllers
{
    using Codice.CM.Common;
    using WebAdmin.WebApi.Controllers.Queries;

    internal static class ShelvesControl
    {
        internal static void Delete(RepId repId, int shelveId, SEID seid)
        {
            AuthenticatedCall.Run(seid,
                () => GetItemHandler().DeleteChangeset(repId, -shelveId));
        }

        static Codice.CM.Interfaces.IItemHandler GetItemHandler()
        {
            return (Codice.CM.Interfaces.IItemHandler)Codice.CM.Server.ServiceGarage.Get()
                .FindExternalService("ItemHandler");
        }
    }
}
