// Stand-in for Katana's cookie and OpenID Connect middleware (Microsoft.Owin.Security.Cookies / .OpenIdConnect,
// Microsoft.Owin.Host.SystemWeb; not served): an IHttpModule that keeps the signed-in user in a protected cookie,
// sends a challenge to the sign-in service, validates its id_token at the redirect URI, and signs out.
using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectModule : IHttpModule
    {
        internal const string AuthCookie = ".EnterpriseIQ.Auth";
        internal const string NonceCookie = ".EnterpriseIQ.Nonce";
        internal static readonly string ClientId = ConfigurationManager.AppSettings["idaClientId"];
        internal static readonly string RedirectUri = ConfigurationManager.AppSettings["idaRedirectUri"];
        private static readonly string Authority = (ConfigurationManager.AppSettings["loginUrl"] ?? "https://login.microsoftonline.com").TrimEnd('/')
            + "/" + ConfigurationManager.AppSettings["idaTenantId"] + "/v2.0";
        private static readonly ConfigurationManager<OpenIdConnectConfiguration> metadata = new ConfigurationManager<OpenIdConnectConfiguration>(
            Authority + "/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever { RequireHttps = Authority.StartsWith("https:") });

        internal static OpenIdConnectConfiguration Metadata()
        {
            return Task.Run(() => metadata.GetConfigurationAsync(CancellationToken.None)).Result;
        }

        internal static string Protect(string text, string purpose)
        {
            return HttpServerUtility.UrlTokenEncode(MachineKey.Protect(Encoding.UTF8.GetBytes(text), purpose));
        }

        internal static string Unprotect(string text, string purpose)
        {
            return Encoding.UTF8.GetString(MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(text), purpose));
        }

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == new Uri(RedirectUri).AbsolutePath)
            {
                Callback(context);
                return;
            }
            var cookie = context.Request.Cookies[AuthCookie];
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                return;
            }
            try
            {
                var claims = Unprotect(cookie.Value, AuthCookie).Split('\n')
                    .Select(line => line.Split(new[] { '\t' }, 2))
                    .Select(pair => new Claim(pair[0], pair[1]));
                context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, Cookies.CookieAuthenticationDefaults.AuthenticationType, "upn", "roles"));
            }
            catch (Exception)
            {
                // a cookie that does not unprotect signs no one in
            }
        }

        private static void Callback(HttpContext context)
        {
            try
            {
                var config = Metadata();
                var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                var principal = handler.ValidateToken(context.Request.Form["id_token"], new TokenValidationParameters
                {
                    ValidIssuer = config.Issuer,
                    ValidAudience = ClientId,
                    IssuerSigningKeys = config.SigningKeys
                }, out SecurityToken token);
                var nonce = context.Request.Cookies[NonceCookie]?.Value;
                if (string.IsNullOrEmpty(nonce) || ((JwtSecurityToken)token).Payload.Nonce != nonce)
                {
                    throw new SecurityTokenValidationException("The nonce does not match.");
                }
                var redirectUri = Unprotect(context.Request.Form["state"], NonceCookie);
                var claims = string.Join("\n", principal.Claims.Select(c => c.Type + "\t" + c.Value));
                context.Response.Cookies.Add(new HttpCookie(AuthCookie, Protect(claims, AuthCookie)) { HttpOnly = true });
                context.Response.Cookies.Add(new HttpCookie(NonceCookie) { HttpOnly = true, Expires = DateTime.UtcNow.AddDays(-1) });
                context.Response.Redirect(redirectUri, false);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 401;
                context.Response.Write("Sign-in failed: " + HttpUtility.HtmlEncode(ex.Message));
            }
            context.ApplicationInstance.CompleteRequest();
        }
    }

    internal class OwinContext : IOwinContext, IAuthenticationManager
    {
        private readonly HttpContextBase context;

        public OwinContext(HttpContextBase context)
        {
            this.context = context;
        }

        public IAuthenticationManager Authentication => this;

        /// <summary>
        /// This stub ignores authenticationTypes and writes the redirect to the authorization
        /// endpoint at once. In Katana, Challenge only records a 401 challenge for the named types,
        /// and the OpenID Connect middleware turns it into the redirect as the response goes out.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            var nonce = Guid.NewGuid().ToString("N");
            context.Response.Cookies.Add(new HttpCookie(OpenIdConnectModule.NonceCookie, nonce) { HttpOnly = true });
            context.Response.Redirect(OpenIdConnectModule.Metadata().AuthorizationEndpoint
                + "?client_id=" + Uri.EscapeDataString(OpenIdConnectModule.ClientId)
                + "&response_type=id_token&response_mode=form_post&scope=openid%20profile"
                + "&redirect_uri=" + Uri.EscapeDataString(OpenIdConnectModule.RedirectUri)
                + "&nonce=" + nonce
                + "&state=" + OpenIdConnectModule.Protect(properties.RedirectUri, OpenIdConnectModule.NonceCookie), false);
        }

        /// <summary>
        /// This stub always expires the auth cookie and redirects to the end-session endpoint,
        /// whatever authenticationTypes holds. In Katana, SignOut records a sign-out, and the
        /// cookie and OpenID Connect middleware each act on it only for their own named type.
        /// </summary>
        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            context.Response.Cookies.Add(new HttpCookie(OpenIdConnectModule.AuthCookie) { HttpOnly = true, Expires = DateTime.UtcNow.AddDays(-1) });
            context.Response.Redirect(OpenIdConnectModule.Metadata().EndSessionEndpoint
                + "?post_logout_redirect_uri=" + Uri.EscapeDataString(properties.RedirectUri), false);
        }
    }
}
