/*
 * Carries a custom mergebot type model across requests in the session, stored under one fixed key
 * so each Set replaces the previous model.
 */
using Microsoft.AspNetCore.Http;

using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public class CustomMergebotTypeSession
    {
        const string MODEL_KEY = "CustomMergebotTypeModel";

        internal static void Set(ISession session, CustomMergebotTypeModel model)
        {
            SessionExtensions.Set(session, MODEL_KEY, model);
        }

        internal static CustomMergebotTypeModel Pop(ISession session)
        {
            CustomMergebotTypeModel nodeModel =
                SessionExtensions.Get<CustomMergebotTypeModel>(
                    session, MODEL_KEY);
            if (nodeModel == null) { return null; }

            // Pop is one-shot: a found model is removed, so a second Pop returns null.
            session.Remove(MODEL_KEY);

            return nodeModel;
        }
    }
}
