/*
 * Requires an authenticated user and serves both kinds of API key from the one injected
 * ApiKeyStorage, through its Conn and User stores. The JSON actions answer page scripts, while
 * form posts redirect to Index or to a local return URL. A user key is made in two steps:
 * NewUserApiKey fills the form with a generated key, and CreateUserApiKey validates it and writes
 * it. User keys store a SEID, so the name resolver turns form names into SEIDs and back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// Lists, creates and deletes the API keys: connection keys, which plugs and mergebots connect
    /// with, and user keys, which call the Web API as a user. The key is the id of each entry.
    /// </summary>
    [Authorize]
    [Area("DevOps")]
    public class ApiKeysController : Controller
    {
        public ApiKeysController(
            ApiKeyStorage apiKeyStorage,
            ISeidNameResolver seidNameResolver)
        {
            mApiKeyStorage = apiKeyStorage;
            mSeidNameResolver = seidNameResolver;
        }

        /// <summary>
        /// Both stores are read on every page view.
        /// </summary>
        public IActionResult Index()
        {
            return View(new ApiKeysModel()
            {
                UserApiKeys = mApiKeyStorage.User.GetAll(),
                ConnApiKeys = mApiKeyStorage.Conn.GetAll()
            });
        }

        /// <summary>
        /// A new key that no stored key, user or connection, already has.
        /// </summary>
        public IActionResult GenerateApiKeyId()
        {
            // The generated key is only returned and not written; CreateConnApiKey or
            // CreateUserApiKey stores it later.
            return new JsonResult(new { success = true, apiKey = GenerateApiKey.Generate(mApiKeyStorage) });
        }

        public IActionResult GetAllConnApiKey()
        {
            return new JsonResult(mApiKeyStorage.Conn.GetAll());
        }

        public IActionResult GetConnApiKey(string apiKey)
        {
            // A missing key gives 404 instead of a JSON null.
            ConnApiKey result = mApiKeyStorage.Conn.Get(apiKey);

            if (result == null)
                return NotFound();

            return new JsonResult(result);
        }

        [HttpPost]
        public IActionResult CreateConnApiKey(string apiKey)
        {
            // No existence check is made here, unlike CreateUserApiKey, so what happens on a
            // duplicate key depends on Write.
            mApiKeyStorage.Conn.Write(apiKey);
            return new JsonResult(new { success = true });
        }

        [HttpPost]
        public IActionResult DeleteConnApiKey(string apiKey)
        {
            // Deleting a key that does not exist does nothing and still redirects, so posting the
            // same delete again has no effect.
            if (mApiKeyStorage.Conn.Exists(apiKey))
                mApiKeyStorage.Conn.Delete(apiKey);

            return RedirectToAction("Index");
        }

        public IActionResult GetAllUserApiKey()
        {
            return new JsonResult(mApiKeyStorage.User.GetAll());
        }

        public IActionResult GetUserApiKey(string apiKey)
        {
            UserApiKey result = mApiKeyStorage.User.Get(apiKey);

            if (result == null)
                return NotFound();

            return new JsonResult(result);
        }

        public IActionResult NewUserApiKey(string returnUrl)
        {
            // The return URL goes through ViewData so the form can post it back to
            // CreateUserApiKey.
            ViewData["ReturnUrl"] = returnUrl;

            return View(new UserApiKey()
            {
                Key = GenerateApiKey.Generate(mApiKeyStorage)
            });
        }

        /// <summary>
        /// The form gives the user by name; the key stores the user's SEID, the identity the Web
        /// API runs the key's calls as.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CreateUserApiKey(UserApiKey model, string returnUrl)
        {
            // Storage is only queried when binding and validation passed, so an invalid key is
            // never looked up.
            if (ModelState.IsValid && mApiKeyStorage.User.Exists(model.Key))
                ModelState.AddModelError("Key", "That API key already exists.");

            // The user is resolved even on an invalid form, so an unknown name adds its error and
            // all errors are shown together.
            SEID seid = ResolveUser(model.User);

            if (!ModelState.IsValid)
            {
                ViewData["ReturnUrl"] = returnUrl;
                return View("NewUserApiKey", model);
            }

            mApiKeyStorage.User.Write(model.Key, model.Description, seid.Data);

            return RedirectToReturnUrl(returnUrl);
        }

        public IActionResult EditUserApiKey(string apiKey)
        {
            UserApiKey model = mApiKeyStorage.User.Get(apiKey);

            if (model == null)
                return NotFound();

            // The stored User holds SEID data, which is turned back into a name for the form.
            model.User = mSeidNameResolver.ResolveSeidName(new SEID(model.User, false));
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditUserApiKey(UserApiKey model)
        {
            // A key missing from storage gives 404, so editing can only change existing keys,
            // never add them.
            if (ModelState.IsValid && !mApiKeyStorage.User.Exists(model.Key))
                return NotFound();

            SEID seid = ResolveUser(model.User);

            if (!ModelState.IsValid)
                return View(model);

            // Writing to an existing key replaces its description and its user.
            mApiKeyStorage.User.Write(model.Key, model.Description, seid.Data);

            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult DeleteUserApiKey(string apiKey)
        {
            if (mApiKeyStorage.User.Exists(apiKey))
                mApiKeyStorage.User.Delete(apiKey);

            return RedirectToAction("Index");
        }

        /// <summary>
        /// An empty name returns null with no model error, while an unknown name returns null and
        /// adds an error on the User field.
        /// </summary>
        SEID ResolveUser(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            SEID result = mSeidNameResolver.ResolveSeidFromName(userName);

            if (result == null)
                ModelState.AddModelError("User", string.Format("The user {0} does not exist.", userName));

            return result;
        }

        /// <summary>
        /// IsLocalUrl is false for absolute URLs to other hosts and for a null or empty value, so
        /// those requests fall back to Index.
        /// </summary>
        IActionResult RedirectToReturnUrl(string returnUrl)
        {
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);

            return RedirectToAction("Index");
        }

        readonly ApiKeyStorage mApiKeyStorage;
        readonly ISeidNameResolver mSeidNameResolver;
    }
}
