/*
 * Keeps one unsaved custom plug type draft in the session as JSON under a fixed key; Pop returns
 * and clears it, so the draft is restored only once.
 */
using Microsoft.AspNetCore.Http;

using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    public class CustomPlugTypeSession
    {
        internal static void Set(ISession session, CustomPlugTypeModel model)
        {
            session.Set(MODEL_KEY, model);
        }

        internal static CustomPlugTypeModel Pop(ISession session)
        {
            CustomPlugTypeModel model = session.Get<CustomPlugTypeModel>(MODEL_KEY);
            if (model == null)
                return null;

            // Removal happens only on a hit; a miss returns null and leaves the session unchanged.
            session.Remove(MODEL_KEY);
            return model;
        }

        const string MODEL_KEY = "CustomPlugTypeModel";
    }
}
