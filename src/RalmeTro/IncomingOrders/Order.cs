/*
 * The shape of one incoming order as received by OrderImport. XmlSerializer also writes it to the
 * per-order XML file. Its ship-to, customer and date fields are copied into the stored-procedure
 * parameters, and each OrderDetails entry becomes one procedure call.
 */
using System;
using System.Web.Services;

namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders
{
    /// <summary>
    /// Summary description for Order
    /// </summary>
    public class Order
    {
        public string SiteID { get; set; }
        public string OrderNumber { get; set; }
        public string ShipToCustID { get; set; }
        public string BillToCustID { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime RequiredShipDate { get; set; }
        public string Carrier { get; set; }
        public string CarrierServiceCode { get; set; }
        public string ThirdPartyAccountNumber { get; set; }
        public string PrepaidOrCollect { get; set; }
        public string ShipToContact { get; set; }
        public string ShipToName { get; set; }
        public string ShipToAddr1 { get; set; }
        public string ShipToAddr2 { get; set; }
        public string ShipToAddr3 { get; set; }
        public string ShipToCity { get; set; }
        public string ShipToState { get; set; }
        public string ShipToZip { get; set; }
        public string ShipToCountry { get; set; }
        public string ShipToTelephone { get; set; }
        public string ShipToFax { get; set; }
        public string CustPoNum { get; set; }
        public string BillToPoNum { get; set; }
        public string RecipientEmailAddress { get; set; }
        public string CustomData1 { get; set; }
        public string CustomData2 { get; set; }
        public string CustomData3 { get; set; }
        public string DropShip { get; set; }
        public string ResidentialFlag { get; set; }
        public string PackSlipRequired { get; set; }
        /// <summary>
        /// Must hold at least one line; OrderImport records each line separately and reports each
        /// line's success or failure on its own.
        /// </summary>
        public OrderDetail[] OrderDetails { get; set; }
        public OrderNote[] OrderNotes { get; set; }
    }
}
