/*
 * A typed note on an order; OrderImport copies a GuaranteeNumber note's text into one procedure
 * parameter.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders
{
    /// <summary>
    /// Summary description for OrderNote
    /// </summary>
    public class OrderNote
    {
        public string NoteType { get; set; }
        public string NoteText { get; set; }
    }
}
