/*
 * MVC controller in the DevOps area for plugs and custom plug types. Plug create and edit actions
 * merge the posted model with the raw form fields and reject a display name that is already taken.
 * When the input is invalid they refill ViewData and re-render. Otherwise they save, push the new
 * name into the mergebot configuration session field named by formField, and redirect to a local
 * returnUrl. Custom plug type editing can stash an unsaved draft in the session, which the next
 * edit page load restores once. Delete actions catch failures and pass the message through
 * TempData to the page they redirect to.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Authorization;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Models;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.DevOps.Controllers
{
    [Authorize]
    [Area("DevOps")]
    public class PlugsController : Controller
    {
        /// <summary>
        /// The injected API key storage is used both to generate keys and to save plugs.
        /// </summary>
        public PlugsController(ApiKeyStorage storage)
        {
            mApiKeyStorage = storage;
        }

        public IActionResult Index()
        {
            PlugTypesModel model = PlugTypesModelBuilder.BuildModel();

            // TempData carries errors from the delete actions across their redirect; copying the
            // message to ViewData exposes it to this view.
            if (TempData.ContainsKey(ERROR_MESSAGE_KEY))
                ViewData[ERROR_MESSAGE_KEY] = TempData[ERROR_MESSAGE_KEY];

            return View(model);
        }

        public IActionResult AddCustomPlugType()
        {
            return View();
        }

        public IActionResult NewPlug(string plugTypeName, PlugType? plugType, string returnUrl, string formField)
        { 
            FillAvailablePlugTypes(ViewData, plugTypeName, plugType);
            FillReturnUrl(returnUrl);
            FillFormField(formField);

            // A fresh API key is generated for the creation form before anything is saved.
            string apiKey = GenerateApiKey.Generate(mApiKeyStorage);

            return View(PlugConfigModelBuilder.BuildForCreation(plugTypeName, plugType, apiKey));
        }

        [HttpPost]
        public IActionResult NewPlug(
            string plugTypeName,
            PlugType? plugType,
            PlugConfigModel model,
            string returnUrl,
            string formField)
        {
            // Besides the bound model, the builder receives every raw form field by name from
            // Request.Form.
            model = PlugConfigModelBuilder.BuildUpdatedModelForCreation(
                model,
                Request.Form.ToDictionary(),
                plugTypeName,
                plugType);

            // The duplicate check compares the display name against plugs already in the storage
            // path.
            if (PlugConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get()))
                ModelState.AddModelError(DISPLAY_NAME_KEY, BuildPlugAlreadyExistError(model));

            // ViewData does not survive between requests, so the select lists, return URL and form
            // field must be filled again before re-rendering.
            if (!ModelState.IsValid)
            {
                FillAvailablePlugTypes(ViewData, plugTypeName, plugType);
                FillReturnUrl(returnUrl);
                FillFormField(formField);

                return View(model);
            }

            // The plug is saved only after validation passes, and the API key storage is passed
            // along with the model.
            PlugConfigActions.SaveNew(plugTypeName, model, mApiKeyStorage, DevopsStoragePath.Get());

            // Writes the new plug name into the mergebot configuration session field named
            // formField, if that field exists, so the mergebot form can pick it up.
            SessionUpdater.UpdateMergebotConfigSession(this, formField, model.DisplayName);

            // RedirectToReturnUrl follows only local URLs.
            return RedirectToReturnUrl(returnUrl);
        }

        public IActionResult EditPlug(string plugName, string returnUrl, string formField)
        {
            FillReturnUrl(returnUrl);
            FillPlugName(plugName);
            FillFormField(formField);

            return View(PlugConfigModelBuilder.BuildForEdition(plugName));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditPlug(
            string plugName,
            PlugConfigModel model,
            string returnUrl,
            string formField)
        {
            model = PlugConfigModelBuilder.BuildUpdatedModelForEdition(
                plugName,
                model,
                Request.Form.ToDictionary());

            // The duplicate check runs only on rename, so saving a plug under its current name
            // does not collide with itself.
            if (plugName != model.DisplayName &&
                PlugConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get()))
                ModelState.AddModelError(DISPLAY_NAME_KEY, BuildPlugAlreadyExistError(model));

            if (!ModelState.IsValid)
            {
                FillReturnUrl(returnUrl);
                FillPlugName(plugName);
                FillFormField(formField);

                return View(model);
            }

            PlugConfigActions.SaveExisting(plugName, model, mApiKeyStorage, DevopsStoragePath.Get());

            SessionUpdater.UpdateMergebotConfigSession(this, formField, model.DisplayName);

            return RedirectToReturnUrl(returnUrl);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CheckPlugConnectionForCreation(
            string plugTypeName,
            PlugConfigModel model)
        {
            PlugConfigModel updatedModel = PlugConfigModelBuilder.BuildUpdatedModelForCreation(
                model,
                Request.Form.ToDictionary(),
                plugTypeName,
                null);

            // Failures come back as JSON with success false and the exception message, not as an
            // HTTP error status.
            try
            {
                CheckPlugConnection(model.DisplayName, model.ApiKey, model.ConfigurationFields);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, errorMessage = ex.Message });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CheckPlugConnectionForEdition(
            string plugName,
            PlugConfigModel model)
        {
            PlugConfigModel updatedModel = PlugConfigModelBuilder.BuildUpdatedModelForEdition(
                plugName,
                model,
                Request.Form.ToDictionary());

            try
            {
                CheckPlugConnection(model.DisplayName, model.ApiKey, model.ConfigurationFields);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, errorMessage = ex.Message });
            }
        }

        static void CheckPlugConnection(string plugName, string apiKey, List<object> configuration)
        {
            // The simulated check passes only when the name contains the lowercase text "ok",
            // compared ordinally and case-sensitively. For example, "build-ok" passes and
            // "Build-OK" throws.
            if (plugName != null && plugName.Contains("ok"))
                return;

            throw new Exception(
                "This is an unsuccesful check connection simulation. "
                + "To simulate a successful test connection, use a plug name that contains the word 'ok'.");
        }

        [HttpPost]
        public IActionResult NewAPIKey()
        {
            try
            {
                string apiKey = GenerateApiKey.Generate(mApiKeyStorage);
                return new JsonResult(new { success = true, apiKey = apiKey });
            }
            catch (Exception ex)
            {
                // Key generation errors are reported as JSON with success false instead of
                // propagating.
                return new JsonResult(new { success = false,  errorMessage = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult SaveEditCustomPlugType(CustomPlugTypeModel model)
        {
            // Stores the unsaved form so the following EditCustomPlugType GET can restore it;
            // nothing is written to storage.
            CustomPlugTypeSession.Set(HttpContext.Session, model);
            return new JsonResult(new { success = true });
        }

        [HttpPost]
        public IActionResult AddCustomPlugType(CustomPlugTypeModel model)
        {
            // Plug types follow the same duplicate-name rule as plugs, checked against existing
            // plug types.
            if (PlugTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
                ModelState.AddModelError(DISPLAY_NAME_KEY, BuildPlugTypeAlreadyExistError(model));

            // Invalid input re-renders the form with the posted model, and nothing is created.
            if (!ModelState.IsValid)
                return View(model);

            PlugTypesModelBuilder.Create(model, DevopsStoragePath.Get());

            return RedirectToAction(INDEX_ACTION); 
        }

        public IActionResult EditCustomPlugType(string plugTypeName)
        {
            // The running configurations and log are loaded for every edit view, whether the model
            // comes from the session draft or from storage.
            ViewData["RunningConfigurations"] = PlugTypesModelBuilder.GetRunningConfigurations(plugTypeName, DevopsStoragePath.Get());
            ViewData["Log"] = PlugTypesModelBuilder.GetLog(plugTypeName);

            // Pop clears the draft, so only the first load after SaveEditCustomPlugType shows it;
            // later loads read from storage.
            CustomPlugTypeModel model = CustomPlugTypeSession.Pop(HttpContext.Session);
            if (model != null)
            {
                // This flag is set only when a session draft is restored.
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = PlugTypesModelBuilder.Find(plugTypeName, DevopsStoragePath.Get());
            // An unknown plug type name with no draft gives 404.
            if (model == null)
                return NotFound();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditCustomPlugType(string plugTypeName, CustomPlugTypeModel model, EditCommand command)
        {
            // Again, only a changed display name is checked for duplicates.
            if (plugTypeName != model.DisplayName && PlugTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
                ModelState.AddModelError(DISPLAY_NAME_KEY, BuildPlugTypeAlreadyExistError(model));

            if (!ModelState.IsValid)
                return View(model);

            // The edit is saved before the optional restart.
            PlugTypesModelBuilder.Edit(model, DevopsStoragePath.Get());

            // ApplyAndRestart restarts the running plugs and returns to this type's edit page,
            // addressed by model.Name. Any other command goes back to Index.
            if (command == EditCommand.ApplyAndRestart)
            {
                RestartRunningPlugs.Restart(model.Name);
                return RedirectToAction("EditCustomPlugType", new { plugTypeName = model.Name });
            }

            return RedirectToAction(INDEX_ACTION);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteCustomPlugType(string plugTypeName)
        {
            try
            {
                // DeletePlugTypeOperation throws when a mergebot still uses the type. The
                // exception is caught here so the user sees the message rather than an error page.
                DeletePlugTypeOperation.Delete(plugTypeName, DevopsStoragePath.Get());
            }
            catch (Exception ex)
            {
                // The message survives the redirect in TempData, and Index moves it into ViewData.
                TempData[ERROR_MESSAGE_KEY] = ex.Message;
            }

            return RedirectToAction(INDEX_ACTION);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeletePlug(string plugName)
        {
            try
            {
                DeletePlugOperation.Delete(plugName, DevopsStoragePath.Get());
            }
            catch (Exception ex)
            {
                // Same pattern, but the redirect goes to the Dashboard's Index rather than this
                // controller's.
                TempData[ERROR_MESSAGE_KEY] = ex.Message;
            }

            return RedirectToAction(INDEX_ACTION, DASHBOARD_CONTROLLER);
        }

        [HttpGet]
        public IActionResult GetLog(string plugName)
        {
            try
            {
                // Failures return JSON with success false and the exception message.
                string log = PlugTypesModelBuilder.GetLog(plugName);
                return new JsonResult(new { success = true, log = log });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        /// <summary>
        /// An unknown or missing selection falls back to plugs[0]; with no plug type loaded,
        /// nothing is selected.
        /// </summary>
        void FillAvailablePlugTypes(
            ViewDataDictionary viewData,
            string selectedPlugTypeName,
            PlugType? plugType)
        {
            List<PlugDefinition> plugs = PlugConfigModelBuilder.LoadPlugTypes(DevopsStoragePath.Get(), plugType);

            // The two lists are parallel: index i in both refers to plugs[i].
            List<string> plugTypeNames = new List<string>();
            List<string> plugTypeDisplayNames = new List<string>();
            foreach (PlugDefinition plugDefinition in plugs)
            {
                plugTypeNames.Add(plugDefinition.Name);
                plugTypeDisplayNames.Add(plugDefinition.DisplayName);
            }

            PlugDefinition foundPlug = FindPlugDefinition.Find(selectedPlugTypeName, plugs);
            if (foundPlug == null && plugs.Count > 0)
                foundPlug = plugs[0];

            viewData[AVAILABLE_PLUG_TYPE_NAMES_KEY] = plugTypeNames;
            viewData[AVAILABLE_PLUG_TYPE_DISPLAY_NAMES_KEY] = plugTypeDisplayNames;
            // Stores an empty string, not null, when nothing is selected.
            viewData[SELECTED_PLUG_TYPE_NAME_KEY] = foundPlug?.Name ?? string.Empty;
            ViewData[PLUG_TYPE_FILTER_KEY] = plugType;
        }

        IActionResult RedirectToReturnUrl(string returnUrl)
        {
            // IsLocalUrl is false for null, empty and absolute URLs, so any of these falls back to
            // the dashboard.
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);

            return RedirectToAction(INDEX_ACTION, DASHBOARD_CONTROLLER);
        }

        void FillReturnUrl(string returnUrl)
        {
            // A missing return URL defaults to the dashboard index URL.
            ViewData[RETURN_URL_KEY] = returnUrl ?? Url.Action(INDEX_ACTION, DASHBOARD_CONTROLLER);
        }

        void FillFormField(string formField)
        {
            // Null is stored as an empty string.
            ViewData[FORM_FIELD_KEY] = formField ?? string.Empty;
        }

        void FillPlugName(string plugName)
        {
            ViewData[PLUG_NAME_KEY] = plugName;
        }

        static string BuildPlugAlreadyExistError(PlugConfigModel model)
        {
            return string.Format("A plug called {0} already exists. Choose another name.", model.DisplayName);
        }

        static string BuildPlugTypeAlreadyExistError(CustomPlugTypeModel model)
        {
            return string.Format("A plug type called {0} already exists. Choose another name.", model.DisplayName);
        }

        /// <summary>
        /// These are the key names for ViewData and TempData entries. DISPLAY_NAME_KEY is used as
        /// the ModelState key, so duplicate-name errors attach to the DisplayName field.
        /// </summary>
        readonly ApiKeyStorage mApiKeyStorage;
        const string INDEX_ACTION = "Index";
        const string ERROR_MESSAGE_KEY = "ErrorMessage";
        const string DASHBOARD_CONTROLLER = "Dashboard";
        const string FORM_FIELD_KEY = "FormField";
        const string DISPLAY_NAME_KEY = "DisplayName";
        const string RETURN_URL_KEY = "ReturnUrl";
        const string PLUG_NAME_KEY = "PlugName";
        const string PLUG_TYPE_FILTER_KEY = "PlugTypeFilter";
        const string AVAILABLE_PLUG_TYPE_NAMES_KEY = "AvailablePlugTypeNames";
        const string SELECTED_PLUG_TYPE_NAME_KEY = "SelectedPlugTypeName";
        const string AVAILABLE_PLUG_TYPE_DISPLAY_NAMES_KEY = "AvailablePlugTypeDisplayNames";
    }
}
