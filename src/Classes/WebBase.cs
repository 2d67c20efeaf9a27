/*
 * Gives pages a common base with a helper for reading request values.
 */
using System.Web;
using System.Web.UI;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    public class WebBase : System.Web.UI.Page
    {
        public static string Req(HttpContext Context, string str)
        {
            // A missing or empty value returns an empty string, never null.
            if (Context.Request[str] != null && Context.Request[str] != "")
            {
                return Context.Request[str].ToString();
            }
            else
            {
                return "";
            }
        }
    }
}
