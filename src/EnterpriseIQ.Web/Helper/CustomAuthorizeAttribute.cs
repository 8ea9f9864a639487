using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Linq;


namespace EnterpriseIQ.Web.Helper
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="roles">The roles for setting the privileges of a user</param>
        public CustomAuthorizeAttribute(params string[] roles)
        {
            Roles = string.Join(",", roles);
        }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            // Ensure the handler is OK
            if (httpContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            // If the user isn't logged in, then redirect to the sign in page
            if (!httpContext.User.Identity.IsAuthenticated)
            {
                httpContext.Items["RedirectToSignIn"] = true;
                return false;
            }

            // If we get here the user has already logged in. Check their role to see if
            // they have permission to access this resource. If not we wil redirect them to
            // Access Denied.
            if (!string.IsNullOrEmpty(Roles) && !Roles.Split(',').Any(httpContext.User.IsInRole))
            {
                httpContext.Items["RedirectToAccessDenied"] = true;
                return false;
            }
            return true;
        }
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            var isXHR = filterContext.HttpContext.Request.QueryString["isXHR"];
            bool redirectToSignIn = filterContext.HttpContext.Items["RedirectToSignIn"] as bool? ?? false;
            bool redirectToAccessDenied = filterContext.HttpContext.Items["RedirectToAccessDenied"] as bool? ?? false;

            if (!string.IsNullOrEmpty(isXHR) && bool.TryParse(isXHR, out bool xhr) && xhr)
            {

                // This is an XHR request, send 200 success response (for our intents) with JSON payload (using ContentResult with StatusCode)
                var jsonData = new { success = true, message = "Unauthorized request", redirectToSignIn = redirectToSignIn, redirectToAccessDenied = redirectToAccessDenied };

                //Returning a success response here instead of a not found so that 
                //data layer module will not raise a javascript exception
                filterContext.Result = new JsonResult
                {
                    Data = jsonData,
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };

                filterContext.HttpContext.Response.StatusCode = 200;
                return;
            }

            // Redirect to login page or another unauthorized action
            if (redirectToSignIn)
            {
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary(new { Controller = "Account", Action = "SignIn" }));
                return;
            }

            // Otherwise show the access denied page
            filterContext.Result = new ViewResult
            {
                ViewName = "~/Views/Shared/AccessDenied.cshtml",
                ViewData = new ViewDataDictionary { { "ErrorMessage", "You are not authorized to access this resource." } }
            };
        }


    }
}
