/*
 * Forwards a plug's new name to MergebotSession, which updates the named field in the mergebot
 * session data only when that field exists.
 */
using Microsoft.AspNetCore.Mvc;

using WebAdmin.DevOps.Controllers.Mergebots;

namespace WebAdmin.DevOps.Controllers
{
    public static class SessionUpdater
    {
        internal static void UpdateMergebotConfigSession(
            Controller controller,
            string fieldName,
            string newValue)
        {
            MergebotSession.UpdateFieldIfExists(
                controller.HttpContext.Session,
                fieldName,
                newValue);
        }
    }
}
