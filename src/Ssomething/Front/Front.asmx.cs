/*
 * ASMX web service with its own namespace and a credential header type holding EDIKEY, USERID and
 * PASSWORD. Its only web method returns a fixed greeting and does not read the header.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Newtonsoft.Json;
using MIVOTO.WebService.EDI.OpenAPI.Classes;
using System.Data.SqlClient;

namespace MIVOTO.WebService.EDI.OpenAPI.Ssomething.Front
{
    public class AuthHeader : SoapHeader
    {
        public string EDIKEY { get; set; }
        public string USERID { get; set; }
        public string PASSWORD { get; set; }
    }

    [WebService(Namespace = "http://openapi.empsystem.example/Ssomething/Front/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Front : System.Web.Services.WebService
    {
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }
    }
}
