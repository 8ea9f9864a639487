/*
 * Plain data holder carrying a single settable title string, with no logic of its own.
 */
namespace EnterpriseIQ.Web.Controllers
{
    public class JsonData
    {
        public string Title { get; set; }
    }
}
