/*
 * Keeps a mergebot form's model and posted values in the ASP.NET Core session across requests,
 * under two fixed keys. Set stores both. PopForEdit and PopForNew read them once, remove them, and
 * rebuild a full model through MergebotConfigModelBuilder with the saved values applied.
 * UpdateFieldIfExists changes one saved value in place.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotSession
    {
        const string MODEL_KEY = "MergebotModel";
        const string FORM_KEY = "MergebotFormState";

        internal static void Set(
            ISession session,
            MergebotConfigModel model,
            IFormCollection form)
        {
            session.Set(MODEL_KEY, model);
            session.Set(FORM_KEY, form.ToDictionary());
        }

        internal static MergebotConfigModel PopForEdit(
            ISession session,
            List<UserApiKey> userApiKeys,
            string mergebotName)
        {
            // With no saved model this returns null and leaves any saved form state in the
            // session.
            MergebotConfigModel model = session.Get<MergebotConfigModel>(MODEL_KEY);

            if (model == null)
                return null;

            Dictionary<string, string> form = session.Get<Dictionary<string, string>>(FORM_KEY);

            // Both keys are removed before the rebuild, so the saved state is used by a single
            // read and a later request gets null.
            session.Remove(MODEL_KEY);
            session.Remove(FORM_KEY);

            return MergebotConfigModelBuilder.BuildUpdatedModelForEdition(
                mergebotName,
                model,
                form,
                userApiKeys);
        }

        internal static MergebotConfigModel PopForNew(
            ISession session,
            List<UserApiKey> userApiKeys,
            string mergebotType)
        {
            MergebotConfigModel model = session.Get<MergebotConfigModel>(MODEL_KEY);

            if (model == null)
                return null;

            Dictionary<string, string> form = session.Get<Dictionary<string, string>>(FORM_KEY);

            session.Remove(MODEL_KEY);
            session.Remove(FORM_KEY);

            return MergebotConfigModelBuilder.BuildUpdatedModelForCreation(
                model,
                form,
                userApiKeys,
                mergebotType);
        }

        /// <summary>
        /// Does nothing when no form state is saved. Otherwise it sets the key, adding it if
        /// absent, and writes the dictionary back so the change reaches the session.
        /// </summary>
        internal static void UpdateFieldIfExists(ISession session, string key, string value)
        {
            var form = session.Get<Dictionary<string, string>>(FORM_KEY);

            if (form == null)
                return;

            session.Remove(FORM_KEY);
            form[key] = value;
            session.Set(FORM_KEY, form);
        }
    }
}
