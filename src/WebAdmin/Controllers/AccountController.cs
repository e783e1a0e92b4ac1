/*
 * Runs the password-only sign-in flow for the admin site. Index asks AccountView.GetMode whether
 * to show the first-password form, the configure page or the login form. The Register and Login
 * posts write or check the password in the web admin file through SecurityConfiguration, then call
 * Signin and RedirectToUrl. Every signed-in session carries the same single Name claim, so
 * sessions are told apart by nothing but the password that opened them.
 */
using System;
using System.Security.Claims;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.Security;
using WebAdmin.Configuration.Controllers;

using WebAdmin.Models;
using WebAdmin.Shared;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// Each action requires a signed-in user unless it is marked AllowAnonymous; in this class only
    /// Logout is not marked.
    /// </summary>
    [Authorize]
    public class AccountController : Controller
    {
        [AllowAnonymous]
        public IActionResult Index()
        {
            // GetMode reads the password file and may query every repository, so the choice is
            // made again on each request.
            AccountView.Mode accountView = AccountView.GetMode();

            switch (accountView)
            {
                // Register and Login start with RememberMe set to true, so the form's checkbox
                // starts ticked.
                case AccountView.Mode.Register: return View("Register", new RegisterViewModel() { RememberMe = true });
                case AccountView.Mode.Configure: return View("Configure");
                case AccountView.Mode.Login: return View("Login", new LoginViewModel() { RememberMe = true });
            }

            // Reached only for a Mode value that has no case above.
            throw new Exception(string.Format("Not supported account view mode {0}", accountView));
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult Register(string returnUrl = null)
        {
            ViewData["ReturnUrl"] = returnUrl;
            return View(new RegisterViewModel() { RememberMe = true });
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public IActionResult Register(RegisterViewModel model, string returnUrl)
        {
            // Once a password is stored, registration is closed: the post goes back to Index,
            // which then shows Login, so this action never replaces an existing password.
            if (SecurityConfiguration.PasswordExists(ConfigurationFiles.GetWebAdminFilePath()))
                return this.RedirectToAction(nameof(AccountController.Index));

            // An invalid model here includes a missing Password or a ConfirmPassword that fails
            // the Compare check on RegisterViewModel.
            if (!ModelState.IsValid)
                return View(model);

            // The new password is stored first and the user is then signed in at once, so there is
            // no separate login step after registering.
            SecurityConfiguration.ChangePassword(
                model.Password,
                ConfigurationFiles.GetWebAdminFilePath());

            Signin(rememberMe: model.RememberMe);
            return RedirectToUrl(returnUrl);
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult Login(string returnUrl = null)
        {
            ViewData["ReturnUrl"] = returnUrl;
            return View(new LoginViewModel() { RememberMe = true });
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public IActionResult Login(LoginViewModel model, string returnUrl)
        {
            if (!ModelState.IsValid)
                return View(model);

            // A wrong password adds an error under the key "LoginError" and returns the same
            // model, so the RememberMe choice is kept for the next try.
            if (!SecurityConfiguration.IsValidPassword(
                model.Password,
                ConfigurationFiles.GetWebAdminFilePath()))
            {
                ModelState.AddModelError("LoginError", "Invalid login attempt.");
                return View(model);
            }

            Signin(rememberMe: model.RememberMe);
            return RedirectToUrl(returnUrl);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Logout()
        {
            // After sign-out, Index chooses the view again, which is Login whenever a password is
            // already stored.
            Signout();
            return this.RedirectToAction(nameof(AccountController.Index));
        }

        private void Signin(bool rememberMe)
        {
            var principal = BuildAdminClaimsPrincipal();

            // The seven days run from sign-in and AllowRefresh is false, so later requests do not
            // push the expiry forward; IsPersistent follows the Remember me checkbox.
            var authProperties = new AuthenticationProperties()
            {
                ExpiresUtc = DateTime.Now.AddDays(7),
                IsPersistent = rememberMe,
                AllowRefresh = false
            };

            // The action is synchronous, so it blocks here until sign-in finishes and only then
            // builds the redirect.
            HttpContext.SignInAsync(AUTHENTICATION_SCHEME,
                principal, authProperties).Wait();
        }

        private void Signout()
        {
            HttpContext.SignOutAsync(AUTHENTICATION_SCHEME).Wait();
        }

        private IActionResult RedirectToUrl(string returnUrl)
        {
            // Url.IsLocalUrl is false for null or for a URL on another host, so those requests
            // land on the Network page of the Configuration area.
            if (Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);

            return this.RedirectToAction(nameof(NetworkController.Index),
                "Network",
                new { area = NavigationSections.Configuration });
        }

        private static ClaimsPrincipal BuildAdminClaimsPrincipal()
        {
            //this user/pass are fixed as it is enforced by our security without users (password only)
            Claim userNameClaim = new Claim(ClaimTypes.Name, ADMIN_CLAIM);
            // A non-empty authentication type is what makes Identity.IsAuthenticated true, and
            // HomeController.Index depends on that check.
            ClaimsIdentity claimsIdentity = new ClaimsIdentity(
                new Claim[] { userNameClaim }, CLAIMS_TYPE);
            ClaimsPrincipal principal = new ClaimsPrincipal(claimsIdentity);
            return principal;
        }

        const string AUTHENTICATION_SCHEME = "CodiceCookieAuthenticationScheme";
        const string ADMIN_CLAIM = "Administrator";
        const string CLAIMS_TYPE = "Basic";
    }

    internal static class AccountView
    {
        internal enum Mode
        {
            Register,
            Configure,
            Login
        }

        /// <summary>
        /// The password check comes first, so once a password exists the repository query in
        /// HasUsage is never run. With no password, a server that already has repositories with
        /// changesets gets Configure; otherwise Register.
        /// </summary>
        internal static Mode GetMode()
        {
            if (SecurityConfiguration.PasswordExists(ConfigurationFiles.GetWebAdminFilePath()))
                return Mode.Login;

            if (RepositoryServerUsage.HasUsage())
                return Mode.Configure;

            return Mode.Register;
        }
    }
}
