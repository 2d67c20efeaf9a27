namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders
{
    /// <summary>
    /// Summary description for OrderDetail
    /// </summary>
    public class OrderDetail
    {
        public string ItemID { get; set; }
        /// <summary>
        /// An int, so a missing Quantity arrives as 0 and OrderImport rejects the line.
        /// </summary>
        public int Quantity { get; set; }
        public decimal SalePrice { get; set; }
    }
}
