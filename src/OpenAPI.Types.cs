/*
 * Plain data shapes for the SOAP side of the API: a SOAP header with an EDI key and a user id, a
 * base class holding a requested operation and a returned value, and records for companies,
 * warehousing schedules and receipts, orders and their cancellation, releases, back orders,
 * returns, stock and stock history. No member holds logic. Every property is a plain get and set,
 * so nothing here checks formats, required fields or ranges. Several classes mark their properties
 * with the prefixes key_, nec_, opt_ and ret_, while the later records use bare names.
 */
namespace MIVOTO.WebService.EDI.OpenAPI
{
    /// <summary>
    /// Deriving from SoapHeader lets an ASP.NET web service bind this object from the request's
    /// SOAP header. Both values start as empty strings rather than null, but the setters store
    /// whatever they are given, including null.
    /// </summary>
    public class APIHeader : System.Web.Services.Protocols.SoapHeader
    {
        private string _EDIKEY = "";
        public string EDIKey
        {
            set { _EDIKEY = value; }
            get { return _EDIKEY; }
        }
        private string _USERID = "";
        public string USERID
        {
            set { _USERID = value; }
            get { return _USERID; }
        }
    }
    public class SOAPBase
    {
        /// <summary>
        /// An object whose Do was never set reads as INSERT, because INSERT is the enum's first
        /// member and so its default value 0.
        /// </summary>
        public enum enumDo { INSERT, UPDATE, DELETE, SELECT }
        public enumDo Do { get; set; }
        public string ret_ReturnValue { get; set; }
    }

    public class Company : SOAPBase
    {
        /// <summary>
        /// For the same reason, nec_CompanyType defaults to forBuying when it is not given.
        /// </summary>
        public enum enumCompanyType { forBuying, forSales }
        public string key_CompanyCode { get; set; }
        public string nec_CompanyName { get; set; }
        public enumCompanyType nec_CompanyType { get; set; }
        public string opt_ContactName { get; set; }
        public string opt_ContactPhone { get; set; }
        public string opt_ContactZip { get; set; }
        public string opt_ContactAddress { get; set; }
        public string opt_CompanyMemo { get; set; }
    }

    public class WarehousingSchedule : SOAPBase
    {
        public string key_Date { get; set; }
        public string key_CompanyCode { get; set; }
        public string nec_WarehouseCode { get; set; }
        public string opt_Memo { get; set; }

        /// <summary>
        /// Zero until filled, so a zero slip number cannot be told apart from one that was never
        /// set.
        /// </summary>
        public int ret_SlipNumber { get; set; }

        /// <summary>
        /// Null until assigned, so code that reads it must allow for a missing array as well as an
        /// empty one.
        /// </summary>
        public ProductDetailQuantity[] nec_ProductQuantity { get; set; }
    }

    /// <summary>
    /// Does not derive from SOAPBase, so it has no Do and carries a separate ret_ReturnValue for
    /// each product line.
    /// </summary>
    public class ProductDetailQuantity
    {
        public string key_ProductCode { get; set; }
        public string opt_Barcode { get; set; }
        public int nec_Quantity { get; set; }
        public string opt_BoxNumber { get; set; }

        public int ret_SlipSequence { get; set; }
        public string ret_ReturnValue { get; set; }
    }

    /// <summary>
    /// One object holds both the order-level fields and a single product line's fields. It does not
    /// derive from SOAPBase, although it declares its own ret_ReturnValue.
    /// </summary>
    public class OrderMasterDetail 
    {
        public string key_OrderDate { get; set; }
        public string key_OrderNumber { get; set; }
        public string nec_CompanyCode { get; set; }
        public string opt_OrderName { get; set; }
        public string nec_BuyerName { get; set; }
        public string opt_BuyerTelephone { get; set; }
        public string opt_BuyerCellphone { get; set; }
        public string nec_ReceiverName { get; set; }
        public string opt_ReceiverTelephone { get; set; }
        public string nec_ReceiverCellphone { get; set; }
        public string opt_ReceiverZip { get; set; }
        public string nec_ReceiverAddress { get; set; }
        public string opt_OrderMemo { get; set; }
        public string opt_ReceiverMemo { get; set; }
        public string opt_UnitInformation1 { get; set; }
        public string opt_Information2 { get; set; }
        public string opt_Information3 { get; set; }
        public string opt_Information4 { get; set; }
        public string opt_Information5 { get; set; }

        /// <summary>
        /// ret_ fields such as this one are settable like every other property; nothing here stops
        /// a caller from filling them in.
        /// </summary>
        public string ret_SalesKeyNumber { get; set; }

        public string opt_ProductName { get; set; }
        public string opt_OptionName { get; set; }
        public string nec_ProductCode { get; set; }
        public string opt_ColorCode { get; set; }
        public string opt_SizeCode { get; set; }
        public string opt_BarCode { get; set; }
        public string opt_LotNumber { get; set; }
        /// <summary>
        /// Numeric fields default to 0, so an absent quantity or price reads as 0 rather than as
        /// missing.
        /// </summary>
        public int nec_Quantity { get; set; }
        public decimal opt_Price { get; set; }
        public decimal opt_PrifitRate { get; set; }

        public int ret_SalesSequence { get; set; }
        public string ret_OrderState { get; set; }
        public string ret_ReturnValue { get; set; }
    }

    /// <summary>
    /// The two cancellation shapes identify an order either by date and order number together or by
    /// a sales key number alone.
    /// </summary>
    public class CancelOrderByOrderNumber
    {
        public string key_OrderDate { get; set; }
        public string key_OrderNumber { get; set; }
    }

    public class CancelOrderSalesKeyNumber
    {
        public string key_SalesKeyNumber { get; set; }
    }

    /// <summary>
    /// Unlike the classes above, this record and the ones after it use names without prefixes.
    /// </summary>
    public class CancelOrderDetail
    {
        public string OrderDate { get; set; }
        public string OrderNumber { get; set; }
        public string ProductCode { get; set; }        
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public int Quantity { get; set; }
        public string SalesKeyNumber { get; set; }
        public int SalesSequence { get; set; }
        public string ReturnMessage { get; set; }
    }
    
    public class Warehousing
    {
        /// <summary>
        /// Dates here and in the records below are strings, so these types neither enforce nor
        /// parse any date format.
        /// </summary>
        public string Date { get; set; }
        public string CompanyCode { get; set; }
        public int SlipNumber { get; set; }
        public string WarehouseCode { get; set; }

        public string Memo { get; set; }

        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }
        public int NormalQuantity { get; set; }
        public int BadQuantity { get; set; }
    }

    public class Release
    {
        public string ReleaseDate { get; set; }
        public int SlipNumber { get; set; }
        public int SlipSequence { get; set; }

        public string WMSDate { get; set; }
        public string OrderDate { get; set; }
        public string OrderNumber { get; set; }
        public string SalesKeyNumber { get; set; }
        public int SalesSequence { get; set; }

        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }
        public int Quantity { get; set; }

        public string TrackingNumber { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }
    }

    public class BackOrder
    {
        public string WMSDate { get; set; }
        public string OrderDate { get; set; }
        public string OrderNumber { get; set; }
        public string SalesKeyNumber { get; set; }
        public int SalesSequence { get; set; }

        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public int Quantity { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }

        public string BackOrderState { get; set; }
        public string BackOrderPauseState { get; set; }
        public string BackOrderDate { get; set; }
    }

    public class Return
    {
        public string ReturnDate { get; set; }
        public int SlipNumber { get; set; }
        public int SlipSequence { get; set; }

        public string OrderDate { get; set; }
        public string OrderNumber { get; set; }
        public string SalesKeyNumber { get; set; }
        public int SalesSequence { get; set; }
   

        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }
        public int Quantity { get; set; }

        public string ReleaseTrackingNumber { get; set; }
        public string ReturnTrackingNumber { get; set; }
    }

    /// <summary>
    /// Holds its rows in an array that stays null until it is assigned.
    /// </summary>
    public class WarehouseStock
    {
        public ProductStock[] ProductQuantity { get; set; }
    }

    public class ProductStock
    {
        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Six separate counts; nothing here ties QuantityTotal to the sum of the others.
        /// </summary>
        public int QuantityTotal { get; set; }
        public int QuantityAvailable { get; set; }
        public int QuantityBad { get; set; }
        public int QuantityReturn { get; set; }
        public int QuantitySample { get; set; }
        public int QuantityETC { get; set; }
    }

    /// <summary>
    /// Like WarehouseStock, its array stays null until it is assigned.
    /// </summary>
    public class WarehouseHistory
    {
        public ProductHistory[] ProductQuantity { get; set; }
    }

    public class ProductHistory
    {
        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public string BarCode { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Five per-movement counts, each 0 by default; no net figure is computed here.
        /// </summary>
        public int WarehousingQuantityIn { get; set; }
        public int WarehousingQuantityOut { get; set; }
        public int ReleaseQuantity { get; set; }
        public int ReturnQuantity { get; set; }
        public int AdjustQuantity { get; set; }
    }
}
