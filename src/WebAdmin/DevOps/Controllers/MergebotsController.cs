/*
 * Handles creating, editing and deleting mergebot configurations and custom mergebot types, all
 * stored under the path from DevopsStoragePath. A form can be saved mid-edit into the HTTP session
 * through the JSON Save...Session actions. The next GET pops that draft and flags the view to
 * restore its scroll position, instead of building a fresh model. POST handlers add a model error
 * for a duplicate display name and save only when ModelState is valid. Otherwise they redisplay
 * the form, and after a save they redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.DevOps.Controllers
{
    [Authorize]
    [Area("DevOps")]
    public class MergebotsController : Controller
    {
        /// <summary>
        /// The API key storage supplies the user keys offered in the mergebot forms and is passed
        /// on when a new mergebot is saved.
        /// </summary>
        public MergebotsController(ApiKeyStorage apiKeyStorage)
        {
            mApiKeyStorage = apiKeyStorage;
        }

        public IActionResult Index()
        {
            MergebotTypesModel model = MergebotTypesModelBuilder.BuildModel();
            return View(model);
        }

        public IActionResult AddCustomMergebotType()
        {
            return View();
        }

        public IActionResult NewMergebotConfigSession()
        {
            // Starts a new setup with the first stored mergebot type. When there is none, no type
            // page can be redirected to, so the page is shown here without a form.
            string mergebotTypeName = GetDefaultMergebotName();
            if (string.IsNullOrEmpty(mergebotTypeName))
            {
                FillAvailableMergebotTypes(ViewData, mergebotTypeName);
                return View("NewMergebot");
            }

            // The anonymous object becomes the mergebotTypeName route value for the GET
            // NewMergebot action.
            return RedirectToAction("NewMergebot", new { mergebotTypeName });
        }

        public IActionResult NewMergebot(string mergebotTypeName)
        {
            // The type lists are filled on both paths below, because the view needs them for a
            // restored draft as well as for a fresh model.
            FillAvailableMergebotTypes(ViewData, mergebotTypeName);

            // A non-null result is a draft kept in the session for this type. Null means there is
            // none, and a fresh creation model is built below.
            MergebotConfigModel model =
                MergebotSession.PopForNew(
                    HttpContext.Session,
                    mApiKeyStorage.User.GetAll(),
                    mergebotTypeName);

            if (model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = MergebotConfigModelBuilder.BuildForCreation(
                mergebotTypeName, mApiKeyStorage.User.GetAll());

            return View(model);
        }

        [HttpPost]
        public IActionResult NewMergebot(string mergebotTypeName, MergebotConfigModel model)
        {
            // The bound model is replaced by one the builder makes from the whole form as a
            // dictionary, the user keys and the type name. All later checks use this rebuilt
            // model.
            model = MergebotConfigModelBuilder.BuildUpdatedModelForCreation(
                model, Request.Form.ToDictionary(), mApiKeyStorage.User.GetAll(), mergebotTypeName);

            // When creating, any stored mergebot with the same display name blocks the save.
            bool isExisting = MergebotConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get());
            if (isExisting)
                ModelState.AddModelError("DisplayName", BuildMergebotAlreadyExistError(model));

            if (!ModelState.IsValid)
            {
                // ViewData from the GET request is gone by now, so the type lists must be filled
                // again before the form is redisplayed.
                FillAvailableMergebotTypes(ViewData, mergebotTypeName);
                return View(model);
            }

            MergebotConfigActions.SaveNew(
                mergebotTypeName, model, mApiKeyStorage, DevopsStoragePath.Get());

            return RedirectToAction("Index", "Dashboard");
        }

        public IActionResult EditMergebot(string mergebotName, string returnUrl)
        {
            // Without a returnUrl, the edit page points back to the dashboard.
            ViewData["ReturnUrl"] = returnUrl ?? Url.Action("Index", "Dashboard");
            ViewData["MergebotName"] = mergebotName;

            MergebotConfigModel model =
                MergebotSession.PopForEdit(HttpContext.Session, mApiKeyStorage.User.GetAll(), mergebotName);

            if (model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            // With no session draft, the model is built from the stored configuration of this
            // mergebot.
            model = MergebotConfigModelBuilder.BuildForEdition(mergebotName, mApiKeyStorage.User.GetAll());

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditMergebot(string mergebotName, MergebotConfigModel model, string returnUrl)
        {
            model = MergebotConfigModelBuilder.BuildUpdatedModelForEdition(
                mergebotName, model, Request.Form.ToDictionary(), mApiKeyStorage.User.GetAll());

            // A name clash counts only when the display name changed. Keeping the current name
            // would otherwise always match the mergebot's own stored entry.
            if ((mergebotName != model.DisplayName)
                && MergebotConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError("DisplayName", BuildMergebotAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                // These values are set again because the invalid form is redrawn without passing
                // through the GET action.
                ViewData["ReturnUrl"] = returnUrl;
                ViewData["MergebotName"] = mergebotName;
                return View(model);
            }

            // The old name is passed together with the model, whose display name may be new.
            MergebotConfigActions.SaveExisting(mergebotName, model, DevopsStoragePath.Get());

            // The user is sent to returnUrl only when IsReturnUrlOnThisSite accepts it. Anything
            // else leads to the dashboard.
            if (!IsReturnUrlOnThisSite(returnUrl))
                return RedirectToAction("Index", "Dashboard");

            return Redirect(returnUrl);
        }

        private bool IsReturnUrlOnThisSite(string returnUrl)
        {
            if (string.IsNullOrEmpty(returnUrl))
                return false;

            if (Url.IsLocalUrl(returnUrl))
                return true;

            Uri uri;
            return Uri.TryCreate(returnUrl, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase);
        }

        [HttpPost]
        public IActionResult AddCustomMergebotType(CustomMergebotTypeModel model)
        {
            // A custom type with the same display name as a stored type makes the form invalid.
            if (MergebotTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
                ModelState.AddModelError("DisplayName", BuildMergebotTypeAlreadyExistError(model));

            if (!ModelState.IsValid)
                return View(model);

            MergebotTypesModelBuilder.Create(model, DevopsStoragePath.Get());

            // After a successful create, the user returns to the list of mergebot types.
            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult SaveNewMergebotSession(MergebotConfigModel model)
        {
            // The model and the raw form are stored in the session, and the answer is always
            // success. PopForNew or PopForEdit later picks the draft up, depending on which page
            // is opened.
            MergebotSession.Set(HttpContext.Session, model, Request.Form);
            return new JsonResult(new { success = true });
        }

        [HttpPost]
        public IActionResult SaveEditMergebotSession(MergebotConfigModel model)
        {
            MergebotSession.Set(HttpContext.Session, model, Request.Form);
            return new JsonResult(new { success = true });
        }

        public IActionResult GetRandomBotName()
        {
            try
            {
                // Next(Count) yields 0 to Count - 1, so with 38 names the index runs from 0 to 37.
                int randomIndex = mRandom.Next(mBotNames.Count);
                string botName = mBotNames[randomIndex];
                return new JsonResult(new { success = true, botName = botName });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        public IActionResult EditCustomMergebotType(string mergebotTypeName)
        {
            // The running configurations and the log are loaded on every GET, including when a
            // session draft is restored.
            ViewData["RunningConfigurations"] =
                MergebotTypesModelBuilder.GetRunningConfigurations(
                    mergebotTypeName, DevopsStoragePath.Get());

            ViewData["Log"] = MergebotTypesModelBuilder.GetLog(mergebotTypeName);

            CustomMergebotTypeModel model = CustomMergebotTypeSession.Pop(HttpContext.Session);
            if (model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = MergebotTypesModelBuilder.Find(mergebotTypeName, DevopsStoragePath.Get());

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditCustomMergebotType(
            string mergebotTypeName, CustomMergebotTypeModel model, EditCommand command)
        {
            // As with mergebots, a clash counts only when the display name differs from the type
            // being edited.
            if ((mergebotTypeName != model.DisplayName)
                && MergebotTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError("DisplayName", BuildMergebotTypeAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
                return View(model);

            MergebotTypesModelBuilder.Edit(model, DevopsStoragePath.Get());

            // ApplyAndRestart also restarts the running mergebots of this type by model.Name and
            // reopens its edit page. Any other command returns to the type list.
            if (command == EditCommand.ApplyAndRestart)
            {
                RestartRunningMergebots.Restart(model.Name);
                return RedirectToAction(
                    "EditCustomMergebotType", new { mergebotTypeName = model.Name });
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteCustomMergebotType(string mergebotTypeName)
        {
            DeleteMergebotTypeOperation.Delete(mergebotTypeName, DevopsStoragePath.Get());
            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteMergebot(string mergebotName)
        {
            DeleteMergebotOperation.Delete(mergebotName, DevopsStoragePath.Get());
            return RedirectToAction("Index", "Dashboard");
        }

        [HttpPost]
        public IActionResult SaveEditCustomMergebotType(CustomMergebotTypeModel model)
        {
            // Stores the custom type form as a session draft, which the next
            // EditCustomMergebotType GET pops.
            CustomMergebotTypeSession.Set(HttpContext.Session, model);
            return new JsonResult(new { success = true });
        }

        [HttpGet]
        public IActionResult GetLog(string mergebotName)
        {
            try
            {
                // The name goes to the same GetLog used by the type edit page. Any exception comes
                // back as success false with its message.
                return new JsonResult(
                    new { success = true, content = MergebotTypesModelBuilder.GetLog(mergebotName) });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        /// <summary>
        /// Returns the Name of the first stored definition, so storage order decides which type a
        /// new setup starts with.
        /// </summary>
        static string GetDefaultMergebotName()
        {
            List<PlugDefinition> definitions = MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath.Get());

            // An empty name means that no type is stored.
            if (definitions == null || definitions.Count == 0)
                return string.Empty;

            return definitions[0].Name;
        }

        /// <summary>
        /// Fills parallel name and display name lists, where index i in both lists refers to the
        /// same definition, and records the selected type's name and description for the view.
        /// </summary>
        static void FillAvailableMergebotTypes(IDictionary<string, object> viewData, string selectedMergebotTypeName)
        {
            List<PlugDefinition> definitions = MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath.Get());

            List<string> mergebotTypeNames = new List<string>();
            List<string> mergebotTypeDisplayNames = new List<string>();
            foreach (PlugDefinition def in definitions)
            {
                mergebotTypeNames.Add(def.Name);
                mergebotTypeDisplayNames.Add(def.DisplayName);
            }

            PlugDefinition selectedMergebotTypeDefinition = FindPlugDefinition.Find(selectedMergebotTypeName, definitions);
            // An unknown or empty name selects the first type. When no type exists, nothing is
            // selected.
            if (selectedMergebotTypeDefinition == null && definitions.Count > 0)
                selectedMergebotTypeDefinition = definitions[0];

            viewData["AvailableMergebotTypeNames"] = mergebotTypeNames;
            viewData["AvailableMergebotTypeDisplayNames"] = mergebotTypeDisplayNames;
            // With types A and B and an unknown selection "X", A is selected. With no types, the
            // name is empty and the description is null.
            viewData["SelectedMergebotTypeName"] = selectedMergebotTypeDefinition?.Name ?? string.Empty;
            viewData["SelectedMergebotTypeDescription"] = selectedMergebotTypeDefinition?.Description;
        }

        /// <summary>
        /// For example, the display name "Tars" gives "A mergebot called Tars already exists.
        /// Choose another name."
        /// </summary>
        static string BuildMergebotAlreadyExistError(MergebotConfigModel model)
        {
            return string.Format(
                "A mergebot called {0} already exists. Choose another name.",
                model.DisplayName);
        }

        static string BuildMergebotTypeAlreadyExistError(CustomMergebotTypeModel model)
        {
            return string.Format(
                "A mergebot type called {0} already exists. Choose another name.",
                model.DisplayName);
        }

        readonly ApiKeyStorage mApiKeyStorage;
        /// <summary>
        /// Each controller instance gets its own generator, seeded from the tick count.
        /// </summary>
        readonly Random mRandom = new Random(Environment.TickCount);
        /// <summary>
        /// These are the names GetRandomBotName picks from, offered as suggested mergebot names.
        /// </summary>
        static readonly List<string> mBotNames = new List<string>
        {
            "Hal",
            "Ultron",
            "Mazinger",
            "Wall-e",
            "Shrimp",
            "Max",
            "Gearz",
            "Kitt",
            "Edi",
            "Eve",
            "Harlie",
            "Uyox",
            "Sam",
            "Plier",
            "Ben",
            "Herbie",
            "Combot",
            "Crowby",
            "K-9",
            "Twobit",
            "Plexi",
            "Spud",
            "Rusty",
            "Spark",
            "Cybel",
            "Corius",
            "Screwie",
            "Tera",
            "Ed-209",
            "Johnny 5",
            "Robbie",
            "Optimus Prime",
            "Roomba",
            "Terminator",
            "R2D2",
            "Bender",
            "Tars",
            "Case",
        };
    }
}
