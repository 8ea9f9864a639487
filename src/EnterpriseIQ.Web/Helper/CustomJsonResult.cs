/*
 * Writes controller data as JSON with Newtonsoft rather than the base serializer, using camelCase
 * property names and ISO dates. The CustomJson extension builds such a result from a controller
 * and allows GET by default. ExecuteResult sets the content type and encoding before it writes the
 * body.
 */
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.Mvc;

namespace EnterpriseIQ.Web.Helper
{
    public class CustomJsonResult : JsonResult
    {
        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            HttpResponseBase response = context.HttpContext.Response;

            response.ContentType = String.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;

            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            // Null data leaves the body empty, but the headers are still set.
            if (Data != null)
            {
                // Use JsonConvert with proper settings
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                };

                // A property named UserId is written as userId, and DateTime values become ISO
                // 8601 strings.
                string jsonData = JsonConvert.SerializeObject(Data, settings);
                response.Write(jsonData);
            }
        }
    }
    public static class ControllerExtensions
    {
        public static CustomJsonResult CustomJson(this Controller controller, object data, JsonRequestBehavior behavior = JsonRequestBehavior.AllowGet)
        {
            return new CustomJsonResult
            {
                Data = data,
                JsonRequestBehavior = behavior
            };
        }
    }
}
