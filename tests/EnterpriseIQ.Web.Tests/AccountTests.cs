/*
 * Drives the site over HTTP through a Site instance and its shared client. The tests check where
 * sign-in and sign-out redirect, which pages and JSON answers a user's role gets, that a forged
 * token leaves no auth cookie, and that each user keeps one theme document.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace EnterpriseIQ.Web.Tests
{
    public class AccountTests
    {
        [Fact]
        public async Task AdminSignsInAndReachesThePortal()
        {
            using (var site = new Site())
            {
                var response = await site.SignIn("ada.admin@contoso.test", "/ManagementPortal/Index");
                // The response from SignIn redirects to the requested local path, given as a
                // relative location.
                Assert.Equal("/ManagementPortal/Index", response.Headers.Location.OriginalString);
                var page = await site.Client.GetAsync("/ManagementPortal/Index");
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Contains("Signed in as ada.admin@contoso.test", await page.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task NonLocalRedirectLandsOnTheRoot()
        {
            using (var site = new Site())
            {
                var response = await site.SignIn("ada.admin@contoso.test", "http://elsewhere.example/");
                // An absolute URL on another host is not used as the target; the redirect falls
                // back to the root path.
                Assert.Equal("/", response.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task UnknownUserGetsNoTokenAndNoCookie()
        {
            using (var site = new Site())
            {
                var challenge = await site.Client.GetAsync("/Account/SignIn");
                // Adds a login hint for a user the sign-in service does not know; it answers 400,
                // and its page has no id_token field to post.
                var page = await site.Client.GetAsync(challenge.Headers.Location + "&login_hint=stranger@contoso.test");
                Assert.Equal(HttpStatusCode.BadRequest, page.StatusCode);
                Assert.Null(Site.Field(await page.Content.ReadAsStringAsync(), "id_token"));

                // a token that the sign-in service did not sign is refused
                var forged = await site.Client.PostAsync("/signin-oidc", new FormUrlEncodedContent(new[] {
                    new System.Collections.Generic.KeyValuePair<string, string>("id_token", "eyJhbGciOiJub25lIn0.eyJ1cG4iOiJ4In0."),
                    new System.Collections.Generic.KeyValuePair<string, string>("state", "x") }));
                // A token that fails validation on the redirect path gives 401 and adds no auth
                // cookie.
                Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
                Assert.Equal(0, site.Cookies.GetCookies(new System.Uri(Site.Address)).Cast<Cookie>().Count(c => c.Name == ".EnterpriseIQ.Auth"));
                // Without the cookie, the portal answers with a redirect (302) instead of the
                // page.
                Assert.Equal(HttpStatusCode.Found, (await site.Client.GetAsync("/ManagementPortal/Index")).StatusCode);
            }
        }

        [Fact]
        public async Task SignOutEndsTheSession()
        {
            using (var site = new Site())
            {
                await site.SignIn("ada.admin@contoso.test");
                // Sign-out expires the auth cookie and redirects to the end-session endpoint,
                // which sends the client back to the post-logout address.
                var endSession = await site.Client.GetAsync("/Account/SignOut");
                var back = await site.Client.GetAsync(endSession.Headers.Location);
                Assert.Equal(Site.Address + "/Account/SignOutCallback", back.Headers.Location.ToString());
                // That callback redirects to the root; with the cookie gone, the portal then
                // redirects to /Account/SignIn.
                Assert.Equal("/", (await site.Client.GetAsync(back.Headers.Location)).Headers.Location.OriginalString);
                Assert.Equal("/Account/SignIn", (await site.Client.GetAsync("/ManagementPortal/Index")).Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task UserWithoutTheRoleIsDenied()
        {
            using (var site = new Site())
            {
                await site.SignIn("paul.power@contoso.test");
                var page = await site.Client.GetAsync("/UserManagement/Users");
                // A signed-in user without the role gets the access-denied text on a page request.
                // With isXHR=true it gets JSON telling the client to show access denied, not to
                // sign in again.
                Assert.Contains("You are not authorized to access this resource.", await page.Content.ReadAsStringAsync());
                var json = await site.GetJson("/UserManagement/Users?isXHR=true");
                Assert.True((bool)json["redirectToAccessDenied"]);
                Assert.False((bool)json["redirectToSignIn"]);
            }
        }

        /// <summary>
        /// Exposes the protected AuthorizeCore so the check can be called directly, with no HTTP
        /// request.
        /// </summary>
        private class AuthorizeProbe : Helper.CustomAuthorizeAttribute
        {
            public bool Allows(HttpContextBase context) => AuthorizeCore(context);
        }

        [Fact]
        public void WithNoRolesNamedAnySignedInUserIsLetIn()
        {
            Cosmos.SignedIn("grace.group@contoso.test", "proj-beta");
            // The probe names no roles, so a user who merely has an identity passes.
            Assert.True(new AuthorizeProbe().Allows(new HttpContextWrapper(HttpContext.Current)));
            // HttpContext.Current is cleared so that code running after this test does not see
            // this user.
            HttpContext.Current = null;
        }

        [Fact]
        public async Task ThemeIsOneDocumentPerUser()
        {
            using (var site = new Site())
            {
                await site.SignIn("grace.group@contoso.test");
                foreach (var theme in new[] { "dark", "light" })
                {
                    await site.Client.PostAsync("/Account/UpdateTheme", new FormUrlEncodedContent(new[] {
                        new System.Collections.Generic.KeyValuePair<string, string>("themeValue", theme) }));
                    // Polls until one document for the user holds this value; writing a new
                    // document on each change would leave two, which the Single check below also
                    // catches.
                    Cosmos.Eventually(docs => docs.Count == 1 && (string)docs[0]["themevalue"] == theme,
                        "AppTheme", "SELECT * FROM c WHERE c.upn = @p0", "grace.group@contoso.test");
                }
                var saved = Cosmos.Query("AppTheme", "SELECT * FROM c WHERE c.upn = @p0", "grace.group@contoso.test");
                Assert.Single(saved);
                Assert.Equal("light", (string)saved[0]["themevalue"]);
            }
        }
    }
}
