/*
 * Checks the started site without signing in: the landing page answers at the root, a protected
 * page sends an anonymous visitor to sign-in, and build output and raw view files are not served.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace EnterpriseIQ.Web.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task LandingPageAnswersAtTheRoot()
        {
            using (var site = new Site())
            {
                var response = await site.Client.GetAsync("/");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("<h1>EnterpriseIQ</h1>", await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task AnonymousUserIsSentToSignIn()
        {
            using (var site = new Site())
            {
                // Site turns automatic redirects off, so the 302 and its Location header can be
                // checked directly instead of being followed.
                var response = await site.Client.GetAsync("/ManagementPortal/Index");
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/Account/SignIn", response.Headers.Location.OriginalString);
                // With isXHR=true the same kind of refusal comes back as JSON flags rather than a
                // redirect, and it must say sign-in is needed, not access denied.
                var json = await site.GetJson("/UserManagement/Users?isXHR=true");
                Assert.True((bool)json["redirectToSignIn"]);
                Assert.False((bool)json["redirectToAccessDenied"]);
            }
        }

        /// <summary>
        /// Each InlineData path runs as a separate test case, and each must answer 404.
        /// </summary>
        [Theory]
        [InlineData("/bin/EnterpriseIQ.Web.dll")]
        [InlineData("/Views/Home/Index.cshtml")]
        public async Task BuildOutputAndRawViewsAreHidden(string path)
        {
            using (var site = new Site())
            {
                Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync(path)).StatusCode);
            }
        }
    }
}
