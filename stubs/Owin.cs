// Stand-in for Katana (Microsoft.Owin, Microsoft.Owin.Security.*, Microsoft.Owin.Host.SystemWeb; not served):
// only the types that AccountController uses.
using Microsoft.Owin;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        Security.IAuthenticationManager Authentication { get; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public string RedirectUri { get; set; }
    }

    public interface IAuthenticationManager
    {
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignOut(AuthenticationProperties properties, params string[] authenticationTypes);
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public static class OpenIdConnectAuthenticationDefaults
    {
        public const string AuthenticationType = "OpenIdConnect";
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            // Each call in this stub builds a new context over the request. Katana instead returns
            // the request's single OWIN context and throws when the request has none.
            return new OwinContext(context);
        }
    }
}
