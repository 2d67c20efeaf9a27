/*
 * A SOAP header that carries the caller's credentials and a test flag, which the order service
 * reads before importing.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders
{
    public class AuthHeader : SoapHeader
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Test { get; set; }
    }
}
