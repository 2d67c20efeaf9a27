using MIVOTO.Shared.Common;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.UI.WebControls;

namespace MIVOTO.WebService.EDI.OpenAPI
{
    /// <summary>
    /// SOAP header carrying the partner key and user ID; both default to empty strings rather than
    /// null.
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
    /// <summary>
    /// Base for SOAP data shapes: Do names the requested operation and ret_ReturnValue carries the
    /// outcome back.
    /// </summary>
    public class SOAPBase
    {
        public enum enumDo { INSERT, UPDATE, DELETE, SELECT }
        public enumDo Do { get; set; }
        public string ret_ReturnValue { get; set; }
    }

    /// <summary>
    /// Prefixes mark field roles: key_ identifies the record, nec_ is required, opt_ is optional
    /// and ret_ is filled in by the service on return.
    /// </summary>
    public class Company : SOAPBase
    {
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

        public int ret_SlipNumber { get; set; }

        /// <summary>
        /// Product lines for one inbound schedule; each line gets its own ret_SlipSequence and
        /// ret_ReturnValue.
        /// </summary>
        public ProductDetailQuantity[] nec_ProductQuantity { get; set; }
    }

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
    /// One flat record per order line, so order header fields repeat for every product in the same
    /// order.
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

        public string ret_SalesKeyNumber { get; set; }

        public string opt_ProductName { get; set; }
        public string opt_OptionName { get; set; }
        public string nec_ProductCode { get; set; }
        public string opt_ColorCode { get; set; }
        public string opt_SizeCode { get; set; }
        public string opt_BarCode { get; set; }
        public string opt_LotNumber { get; set; }
        public int nec_Quantity { get; set; }
        public decimal opt_Price { get; set; }
        public decimal opt_PrifitRate { get; set; }

        public int ret_SalesSequence { get; set; }
        public string ret_OrderState { get; set; }
        public string ret_ReturnValue { get; set; }
    }

    /// <summary>
    /// Cancels by order date and number together; CancelOrderSalesKeyNumber cancels by the
    /// service-issued sales key instead.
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

        public int QuantityTotal { get; set; }
        public int QuantityAvailable { get; set; }
        public int QuantityBad { get; set; }
        public int QuantityReturn { get; set; }
        public int QuantitySample { get; set; }
        public int QuantityETC { get; set; }
    }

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

        public int WarehousingQuantityIn { get; set; }
        public int WarehousingQuantityOut { get; set; }
        public int ReleaseQuantity { get; set; }
        public int ReturnQuantity { get; set; }
        public int AdjustQuantity { get; set; }
    }
}

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    /// <summary>
    /// Page endpoint that maps product codes to barcodes for the contract owning the posted EDI
    /// key.
    /// </summary>
    public class ProductBarcode : MIVOTO.WebService.EDI.OpenAPI.Classes.WebBase
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Field names match the JSON keys partners send and receive, so renaming them changes the
        /// wire format.
        /// </summary>
        public class JsonRequest_DATA
        {
            public string CD_PRODUCT;
        }

        public class JsonRequest_DATA_LIST
        {
            public string EDI_KEY;
            public JsonRequest_DATA[] DATA_LIST;
        }

        public class JsonResonse_RESULT
        {
            public string CD_PRODUCT;
            public string CD_BARCODE;
        }

        public class JsonResonse_RESULT_LIST
        {
            public JsonResonse_RESULT[] RESULT_LIST;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The posted body is read as raw form text and URL-decoded whole, so a partner must
            // send the JSON itself as the body; a '+' inside a product code would decode to a
            // space.
            string JSONDATA = Request.Form.ToString();

            JSONDATA = System.Web.HttpUtility.UrlDecode(JSONDATA);

            int nCD_CONTRACT = -1;
            string ret_msg = "";

            JsonRequest_DATA_LIST JSON = new JsonRequest_DATA_LIST();

            if (JSONDATA != "")
            {
                // Every JSON null becomes an empty string before parsing; a JSON null for
                // DATA_LIST becomes "" and the Length read below then throws.
                JSONDATA = MIVOTO.WebService.EDI.OpenAPI.Classes.CommonFunction.JsonNullToEmpty(JSONDATA);

                JSON = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(JSONDATA);

                
                JsonResonse_RESULT_LIST JSONRESULT = new JsonResonse_RESULT_LIST();
                JsonResonse_RESULT[] RESULT = new JsonResonse_RESULT[JSON.DATA_LIST.Length];
                MIVOTO.WebService.EDI.OpenAPI.Classes.Login login = new MIVOTO.WebService.EDI.OpenAPI.Classes.Login();
                login.LoginCheck(JSON.EDI_KEY, out nCD_CONTRACT, out ret_msg);
                // Response.End aborts the request here, so an unknown or disabled key gets an
                // empty reply and nothing is logged for it.
                if (nCD_CONTRACT <= 0) Response.End();

                // The request is logged before any lookup so the returned sequence can be updated
                // with the reply; the log row exists even if a lookup later fails.
                int newEdiLogSeq = MIVOTO.WebService.EDI.OpenAPI.Classes.CommonFunction.EDI_LOG_INS(nCD_CONTRACT, "샘플 상품바코드 EDI", "IN", "", JSONDATA, "", "");

                SqlParameter[] sqlPar = new SqlParameter[2];
                string strBARCODE = "";

                StringBuilder sb = new StringBuilder();
                // The query text is the same for every item and only the parameters change per
                // loop pass.
                sb.AppendLine("SELECT * FROM T_PRODUCTDETAIL WHERE CD_CONTRACT = @CD_CONTRACT AND CD_PRODUCT = @CD_PRODUCT    ");

                for (int i = 0; i < JSON.DATA_LIST.Length; i++)
                {
                    // Reset per item so a failed or empty lookup returns an empty barcode instead
                    // of the previous item's value.
                    strBARCODE = "";

                    try
                    {
                        sqlPar = new SqlParameter[2];
                        sqlPar[0] = new SqlParameter("@CD_CONTRACT", nCD_CONTRACT);
                        sqlPar[1] = new SqlParameter("@CD_PRODUCT", JSON.DATA_LIST[i].CD_PRODUCT);

                        using (DataManager mgr = new DataManager())
                        {
                            // The stored procedure layer gets a 1800 second timeout and
                            // read-uncommitted isolation, so a barcode changed in an open
                            // transaction can be returned.
                            using (System.Data.DataSet ds = mgr.GetDataSetNoEncoding(nCD_CONTRACT, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, System.DBNull.Value.ToString(), System.DBNull.Value.ToString(), this.ToString(), false))
                            {
                                if ((ds != null) && (ds.Tables[0].Rows.Count > 0))
                                {

                                    // Only the first matching row is used; if a product has
                                    // several detail rows, which barcode is returned depends on
                                    // row order from the database.
                                    strBARCODE = ds.Tables[0].Rows[0]["CD_BARCODE"].ToString();
                                }
                            }

                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Results keep the request order and length, one entry per requested product,
                    // including duplicates.
                    RESULT[i] = new JsonResonse_RESULT();
                    RESULT[i].CD_PRODUCT = JSON.DATA_LIST[i].CD_PRODUCT;
                    RESULT[i].CD_BARCODE = strBARCODE;
                }

                JSONRESULT.RESULT_LIST = RESULT;

                string jsonData = "";
                jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(JSONRESULT);

                // The last two values are the total item count and the count with no barcode
                // found, e.g. 5 requested with 2 empty gives 5 and 2.
                MIVOTO.WebService.EDI.OpenAPI.Classes.CommonFunction.EDI_LOG_UPD(nCD_CONTRACT, newEdiLogSeq, "OUT", jsonData, RESULT.Length, RESULT.Count(x => x.CD_BARCODE.Length == 0));

                Response.Write(jsonData);
            }

            // Reached also when the body is empty, which ends the request with no output.
            Response.End();
        }
    }
}
namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    public class Login
    {
        /// <summary>
        /// Password login: succeeds when a matching active user row exists, even if no EDI-enabled
        /// contract is found, in which case CD_CONTRACT stays -1 and NM_ERROR says so.
        /// </summary>
        public bool LoginCheck(string CD_CUST, string CD_USER, string CD_PWD, out int CD_CONTRACT, out string NM_ERROR)
        {
            try
            {
                int nReturnValue = 0;
                CD_CONTRACT = -1;
                NM_ERROR = "";

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("SELECT * FROM T_USER WHERE CD_CUST = @CD_CUST AND CD_USER = @CD_USER AND EN_PWD = dbo.EncString(@EN_PWD) AND YN_USE = 'Y'");
                // Two result sets come back from one batch: table 0 is the user match and table 1
                // the contract, read by index below.
                sb.AppendLine("SELECT TOP 1 CD_CONTRACT FROM T_CONTRACT WHERE CD_CUSTCHARGE = @CD_CUST AND YN_USE = 'Y' AND YN_EDI = 'Y'");
                SqlParameter[] sqlPar = new SqlParameter[3];


                sqlPar[0] = new SqlParameter("@CD_CUST", SqlDbType.VarChar);
                sqlPar[1] = new SqlParameter("@CD_USER", SqlDbType.VarChar);
                sqlPar[2] = new SqlParameter("@EN_PWD", SqlDbType.VarChar);

                sqlPar[0].Value = CD_CUST;
                // User IDs are stored with the customer code appended after '@', so the caller's
                // plain user ID is combined here before matching.
                sqlPar[1].Value = CD_USER + "@" + CD_CUST;
                sqlPar[2].Value = CD_PWD;

                DataManager mgr = new DataManager();
                DataSet ds = mgr.GetDataSetNoEncoding(-1, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, CD_USER, "", this.ToString(), false);

                if (ds != null)
                {
                    nReturnValue = ds.Tables[0].Rows.Count;

                    if (ds.Tables[1].Rows.Count > 0)
                    {
                        CD_CONTRACT = Convert.ToInt32(ds.Tables[1].Rows[0]["CD_CONTRACT"]);

                    }

                    if (nReturnValue == 0)
                    {
                        NM_ERROR = "계정정보가 맞지 않습니다.";
                    }
                    else if (CD_CONTRACT == -1)
                    {
                        NM_ERROR = "CD_CONTRACT 를 찾지 못했습니다.";
                    }
                }
                // If the data manager returns null, the result is false with an empty NM_ERROR.
                return nReturnValue > 0;
            }
            catch (Exception ex)
            {
                // Only the message is rethrown; the original stack trace and exception type are
                // lost.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Key login: the key alone selects the contract, and success means a positive contract
        /// code on an active, EDI-enabled contract.
        /// </summary>
        public bool LoginCheck(string EDI_KEY, out int CD_CONTRACT, out string NM_ERROR)
        {
            try
            {
                CD_CONTRACT = -1;
                NM_ERROR = "";

                StringBuilder sb = new StringBuilder();

                // CD_EDIKEY is converted to text so the string key sent by the partner can be
                // compared to it directly.
                sb.AppendLine("SELECT TOP 1 CD_CONTRACT FROM T_CONTRACT WHERE CONVERT(VARCHAR(100), CD_EDIKEY) = @CD_EDIKEY AND YN_USE = 'Y' AND YN_EDI = 'Y'");
                SqlParameter[] sqlPar = new SqlParameter[1];

                sqlPar[0] = new SqlParameter("@CD_EDIKEY", EDI_KEY ?? "");

                DataManager mgr = new DataManager();
                DataSet ds = mgr.GetDataSetNoEncoding(-1, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, "", "", this.ToString(), false);

                if (ds != null)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        CD_CONTRACT = Convert.ToInt32(ds.Tables[0].Rows[0]["CD_CONTRACT"]);
                    }
                    else
                    {
                        NM_ERROR = "EDI_KEY 확인이 필요합니다.";
                    }
                }
                // A contract code of zero or below counts as failure even if a row was found.
                return CD_CONTRACT > 0;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
