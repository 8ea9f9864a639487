/*
 * Handles sign-in and sign-out against OpenID Connect backed by a cookie session, and stores a
 * per-user theme choice. SignIn sends an unauthenticated user to the identity provider. SignOut
 * clears both schemes and returns through SignOutCallback to the site root.
 */
using EnterpriseIQ.Web.Models;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using System;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using EnterpriseIQ.Web.Helper;

namespace EnterpriseIQ.Web.Controllers
{
    public class AccountController : Controller
    {
        private HistoryToDB historyToDB;

        public AccountController()
        {
            historyToDB = new HistoryToDB();
        }

        public void SignIn()
        {
            if (!Request.IsAuthenticated)
            {
                string redirectUrl = Request.QueryString["redirectUrl"];
                // Only a non-empty local URL is kept as the post-login target, so an absolute URL
                // to another host, or no URL at all, falls back to "/".
                if (string.IsNullOrEmpty(redirectUrl) || !Url.IsLocalUrl(redirectUrl))
                {
                    redirectUrl = "/";
                }
                // The SignIn method will initiate the challenge using OpenID Connect
                HttpContext.GetOwinContext().Authentication.Challenge(new AuthenticationProperties { RedirectUri = redirectUrl }, OpenIdConnectAuthenticationDefaults.AuthenticationType);
            }
        }

        public void SignOut()
        {
            // An absolute URL is built with the current request scheme because the identity
            // provider sends the browser back to this address after its own sign-out.
            var callbackUrl = Url.Action("SignOutCallback", "Account", routeValues: null,
                protocol: Request.Url.Scheme);

            // Handle authentication cleanup on logout
            HttpContext.GetOwinContext().Authentication.SignOut(new AuthenticationProperties { RedirectUri = callbackUrl },
                OpenIdConnectAuthenticationDefaults.AuthenticationType, CookieAuthenticationDefaults.AuthenticationType);
        }

        public ActionResult SignOutCallback()
        {
            return Redirect("/");
        }

        [HttpPost]
        public void UpdateTheme(string themeValue)
        {
            // The theme is stored against the signed-in user's name, so each user keeps a separate
            // choice.
            historyToDB.SaveTheme(base.User.Identity.Name, themeValue);
        }
    }
}
