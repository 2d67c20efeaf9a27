/*
 * A SOAP web service that accepts batches of orders and records each order line through one stored
 * procedure. A client calls OrderImport with credentials in an AuthHeader SOAP header.
 * CheckAPIHeader checks them against T_USER and, on success, fills the private fields for user,
 * client IP, test flag and contract number that the import then reads. Each order line is
 * validated and sent in its own DataManager call, and every line's outcome is appended to a
 * slash-separated result string, so one bad line does not stop the batch. After processing, each
 * received order is serialized to its own XML file.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Net;
using System.Xml.Serialization;
using System.IO;

namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders
{
    /// <summary>
    /// Summary description for IncomingOrders
    /// </summary>
    [WebService(
        Namespace = "http://openapi.empsystem.example/RalmeTro/",
        Description = @"OpenAPI for MIVOTO powered by SOLVETOR<p>To Use This API, Contact Your MIVOTO System Administrator<hr> ")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class IncomingOrders : System.Web.Services.WebService
    {
        /// <summary>
        /// Filled from the incoming SOAP header through the SoapHeader attribute on OrderImport. It
        /// stays null when a request carries no header, which CheckAPIHeader reports as "Need API
        /// HEADER".
        /// </summary>
        public AuthHeader _AuthHeader;

        /// <summary>
        /// Returns defaultValue only for null or DBNull. Any other value, including an empty
        /// string, comes back unchanged, which is why callers still compare the result with "".
        /// </summary>
        public object ValidateDefaultValue(object inputValue, object defaultValue)
        {
            if (inputValue == null || inputValue == DBNull.Value)
            {
                return defaultValue;
            }

            return inputValue;
        }

        /// <summary>
        /// Normalizes a date-like value to yyyyMMdd text or returns an empty string. A null or
        /// DBNull value becomes "" first and ends up empty.
        /// </summary>
        public string ValidateDateValue(object inputValue)
        {
            string backValue = this.ValidateDefaultValue(inputValue, "").ToString();
            try
            {
                // Spaces are trimmed and dashes and slashes removed first, so yyyy-MM-dd,
                // yyyy/MM/dd and yyyyMMdd input all reduce to eight characters. A date written
                // with a one-digit month reduces to seven characters and yields an empty string.
                backValue = backValue.Trim().Replace("-", "").Replace("/", "");
                if (backValue.Length == 8)
                {
                    // Re-inserting dashes before Convert.ToDateTime rejects impossible values: a
                    // month of 13 or non-digit text throws, and the catch returns "". A valid date
                    // is written back out as yyyyMMdd.
                    DateTime dt = Convert.ToDateTime(backValue.Substring(0, 4) + "-" + backValue.Substring(4, 2) + "-" + backValue.Substring(6, 2));
                    backValue = dt.ToString("yyyyMMdd");
                }
                else
                {
                    backValue = "";
                }
            }
            catch (Exception)
            {
                backValue = "";
            }
            return backValue;
        }

        /// <summary>
        /// Returns "" when the header is valid and otherwise a short reason. As side effects it
        /// sets _NO_IPADDRESS, _CD_USER, _isTest and _CD_CONTRACT, so it must run before anything
        /// reads those fields.
        /// </summary>
        private string CheckAPIHeader()
        {
            Dns.GetHostAddresses(HttpContext.Current.Request.UserHostAddress);
            // The client address is stored before any check, so it is available to pass to
            // DataManager in the credential lookup below.
            _NO_IPADDRESS = Context.Request.UserHostAddress;

            if (this._AuthHeader == null)
            {
                return "Need API HEADER";
            }

            if (this._AuthHeader.Username == null)
            {
                return "Need API HEADER UserName";
            }

            // Null username and password are rejected here. An empty password is not rejected; it
            // goes on to the database lookup.
            if (this._AuthHeader.Password == null)
            {
                return "Need API HEADER Password";
            }

            // An empty username, which passes the null check above, is also rejected before any
            // database call is made.
            if (this.ValidateDefaultValue(this._AuthHeader.Username, "").ToString() == "")
            {
                return "Need API HEADER UserName";
            }

            using (DataManager dm = new DataManager())
            {
                SqlParameter[] SQLParam ={
                                             new SqlParameter("@CD_USER"		    , this._AuthHeader.Username)
				                            ,new SqlParameter("@EN_PWD"			, this._AuthHeader.Password)
                                         };
                // The password is sent as a parameter and compared in SQL after being passed
                // through dbo.EncString, so no password comparison happens in this class. -1 is
                // passed as the contract argument because no contract has been chosen yet.
                using (DataTable CheckDataTable = dm.GetDataSetNoEncoding(-1, System.Data.CommandType.Text, "SELECT * FROM T_USER WHERE CD_USER = @CD_USER AND EN_PWD = dbo.EncString(@EN_PWD)", SQLParam, 1000, System.Data.IsolationLevel.ReadCommitted, this._AuthHeader.Username, _NO_IPADDRESS, this.ToString(), false).Tables[0])
                {
                    // Exactly one matching row is required, so both zero rows and more than one
                    // row give "Invalid Username or Password".
                    if (CheckDataTable.Rows.Count == 1)
                    {
                        _CD_USER = this._AuthHeader.Username;
                    }
                    else
                    {
                        return "Invalid Username or Password";
                    }
                }
            }

            // The Test flag alone picks the contract: true sends every order to contract 1, false
            // to the fixed contract 100130. The authenticated user has no effect on which contract
            // is used.
            _isTest = this._AuthHeader.Test;
            if (_isTest)
            {
                _CD_CONTRACT = 1;
            }
            else
            {
                _CD_CONTRACT = 100130;
            }

            return "";
        }

        /// <summary>
        /// Writes each order to its own XML file. An error while writing one order is ignored and
        /// the loop moves on, so logging never changes the import result.
        /// </summary>
        private void WriteXMLOrder(Order[] ORD)
        {
            foreach (Order O in ORD)
            {
                try
                {
                    XmlSerializer xs = new XmlSerializer(typeof(Order));
                    // The file name joins the current time down to fractions of a second with the
                    // cleaned order number. FFFFF drops trailing zeros, and repeated imports of
                    // the same order therefore normally land in separate files.
                    string fileLoc = "D:\\MIVOTOEdiLog\\OpenAPI\\OrderImport_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_FFFFF") + "_" + ToFileNamePart(O.OrderNumber) + ".xml";
                    using (StreamWriter writer = new StreamWriter(fileLoc))
                    {
                        xs.Serialize(writer, O);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Makes an order number usable in a file name. null becomes "", and each character listed
        /// by Path.GetInvalidFileNameChars, such as a path separator, is replaced by an underscore.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (value == null)
            {
                return "";
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// OrderImport
        /// </summary>
        /// <param name="Orders"></param>
        /// <returns></returns>
        [SoapHeader("_AuthHeader")]
        [WebMethod(Description = "Set Order Information (DorlaVia)", EnableSession = false)]
        public string OrderImport(Order[] Orders)
        {
            // The header check runs before the try, so a header failure throws out of the web
            // method, which returns it as a SOAP fault. No XML is written in that case.
            string CheckHeader = CheckAPIHeader();
            if (CheckHeader != "")
            {
                throw new Exception("Header Information : " + CheckHeader);
            }

            string RESULT = "";
            try
            {
                // If Orders is null this foreach throws; the outer catch returns that exception's
                // message, and finally skips logging because Orders is null.
                foreach (Order psOrder in Orders)
                {
                    try
                    {
                        // An empty OrderDetails array fails the whole order with
                        // "Fail(OrderDetails)". A null array also fails the order, but with the
                        // null-reference message instead.
                        if (psOrder.OrderDetails.Length <= 0) { throw new Exception("OrderDetails"); }
                        foreach (OrderDetail psOrder_Line in psOrder.OrderDetails)
                        {
                            try
                            {
                                // Order-level fields are checked inside the per-line try, so an
                                // order missing ShipToName reports one "Fail(item:ShipToName)"
                                // entry for each of its lines. Each check throws the name of the
                                // first missing field.
                                using (DataManager dm = new DataManager())
                                {                                    
                                    string psOrderNumber = this.ValidateDefaultValue(psOrder.OrderNumber, "").ToString();
                                    if (psOrderNumber == "") { throw new Exception("OrderNumber"); }
                                    string psShipToName = this.ValidateDefaultValue(psOrder.ShipToName, "").ToString();
                                    if (psShipToName == "") { throw new Exception("ShipToName"); }
                                    string psShipToTelephone = this.ValidateDefaultValue(psOrder.ShipToTelephone, "").ToString();
                                    if (psShipToTelephone == "") { throw new Exception("ShipToTelephone"); }
                                    string psItemID = this.ValidateDefaultValue(psOrder_Line.ItemID, "").ToString();
                                    if (psItemID == "") { throw new Exception("ItemID"); }
                                    int piQuantity = Convert.ToInt32(this.ValidateDefaultValue(psOrder_Line.Quantity, 0));
                                    if (piQuantity <= 0) { throw new Exception("Quantity"); }

                                    // Every line repeats the order's header fields with its own
                                    // item, quantity and price, so an order with three lines makes
                                    // three procedure calls. ItemID fills @EX_PRODUCT, @EX_OPTION
                                    // and @CD_PRODUCT, and the ship-to telephone fills all four
                                    // phone parameters. A null address line adds nothing to
                                    // @EX_TADDR except its separating space.
                                    SqlParameter[] SQLParam ={
                                                              new SqlParameter("@CD_CONTRACT", _CD_CONTRACT)
                                                              ,new SqlParameter("@DT_ORDER", this.ValidateDefaultValue(psOrder.RequiredShipDate, DateTime.Now.ToString("yyyyMMdd")))
                                                              ,new SqlParameter("@EX_UNIQUE1", psOrder.OrderNumber)
                                                              ,new SqlParameter("@CD_COMPANYSL", "유랩코리아(주)")
                                                              ,new SqlParameter("@NM_ORDER", psOrder.CreateDate.ToString())
                                                              ,new SqlParameter("@EX_ONAME", psOrder.ShipToName)
                                                              ,new SqlParameter("@EX_OTEL", this.ValidateDefaultValue(psOrder.ShipToTelephone, "").ToString())
                                                              ,new SqlParameter("@EX_OCEL", this.ValidateDefaultValue(psOrder.ShipToTelephone, "").ToString())
                                                              ,new SqlParameter("@EX_TNAME", psOrder.ShipToName)
                                                              ,new SqlParameter("@EX_TTEL", this.ValidateDefaultValue(psOrder.ShipToTelephone, "").ToString())
                                                              ,new SqlParameter("@EX_TCEL", psOrder.ShipToTelephone)
                                                              ,new SqlParameter("@EX_TZIP", this.ValidateDefaultValue(psOrder.ShipToZip, "").ToString())
                                                              ,new SqlParameter("@EX_TADDR", psOrder.ShipToAddr1 + " " + psOrder.ShipToAddr2 + " " + psOrder.ShipToAddr3)
                                                              ,new SqlParameter("@EX_OMEMO", "")
                                                              ,new SqlParameter("@EX_TMEMO", "")
                                                              ,new SqlParameter("@EX_ETC1", this.ValidateDefaultValue(psOrder.OrderNumber, "").ToString())
                                                              ,new SqlParameter("@EX_ETC2", this.ValidateDefaultValue(psOrder.ShipToCustID, "").ToString())
                                                              ,new SqlParameter("@EX_ETC3", this.ValidateDefaultValue(psOrder.BillToCustID, "").ToString())
                                                              ,new SqlParameter("@EX_ETC4", this.ValidateDefaultValue(psOrder.RecipientEmailAddress, "").ToString())
                                                              ,new SqlParameter("@EX_ETC5", "")
                                                              ,new SqlParameter("@NO_PM1", "")
                                                              ,new SqlParameter("@EX_PRODUCT", this.ValidateDefaultValue(psOrder_Line.ItemID, "").ToString())
                                                              ,new SqlParameter("@EX_OPTION", this.ValidateDefaultValue(psOrder_Line.ItemID, "").ToString())
                                                              ,new SqlParameter("@CD_PRODUCT", psOrder_Line.ItemID)
                                                              ,new SqlParameter("@CD_COLOR", "")
                                                              ,new SqlParameter("@CD_SIZE", "")
                                                              ,new SqlParameter("@CD_BARCODE", "")
                                                              ,new SqlParameter("@EX_LOT", "")
                                                              ,new SqlParameter("@NO_QTY", psOrder_Line.Quantity)
                                                              ,new SqlParameter("@PR_SELL", this.ValidateDefaultValue(psOrder_Line.SalePrice, 0))
                                                              ,new SqlParameter("@RT_MARGIN", SqlDbType.Decimal) { Value = 0d }                                                              
                                                              ,new SqlParameter("@NO_PM2", "")
                                                              ,new SqlParameter("@CD_OSTATE", "")
                                                              ,new SqlParameter("@CD_USER", this._AuthHeader.Username)
                                                              ,new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS)
                                         };

                                    // OrderNotes is optional; only notes with NoteType exactly
                                    // "GuaranteeNumber" are used.
                                    if (psOrder.OrderNotes != null && psOrder.OrderNotes.Length > 0)
                                    {
                                        foreach (OrderNote psNote in psOrder.OrderNotes)
                                        {
                                            if (psNote.NoteType == "GuaranteeNumber")
                                            {
                                                // Index 19 is @EX_ETC5, so adding or removing a
                                                // parameter before it in the array changes which
                                                // value this overwrites. When several
                                                // GuaranteeNumber notes exist, the last one wins.
                                                SQLParam[19].Value = psNote.NoteText;
                                            }
                                        }
                                    }

                                    dm.ExecuteProcedure(_CD_CONTRACT, "API_Set_OrderMasterDetailInformation", SQLParam, 1000, System.Data.IsolationLevel.ReadCommitted, this._AuthHeader.Username, _NO_IPADDRESS, this.ToString(), false);
                                    // Entries accumulate per line. For example, order A1 with item
                                    // X quantity 2 and item Y quantity 0 yields
                                    // "A1:Success(X)/A1:Fail(Y:Quantity)/".
                                    RESULT += psOrder.OrderNumber + ":Success(" + psOrder_Line.ItemID + ")/";
                                }
                            }
                            catch (Exception ex)
                            {
                                RESULT += psOrder.OrderNumber + ":Fail(" + psOrder_Line.ItemID + ":" + ex.Message + ")/";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RESULT += psOrder.OrderNumber + ":Fail(" + ex.Message + ")/";
                    }

                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-order handling, such as a null Orders
                // array. The results gathered so far are discarded, and only this message is
                // returned.
                return ex.Message;
            }
            finally
            {
                // Runs on success and on the outer-catch return path, so every received order is
                // logged even when some lines failed.
                if (Orders != null) WriteXMLOrder(Orders);
            }

            return RESULT;
        }


        /// <summary>
        /// These defaults hold only until CheckAPIHeader overwrites them during a request.
        /// </summary>
        private int _CD_CONTRACT = 1;
        private string _CD_USER = "";
        private string _NO_IPADDRESS = "";
        private bool _isTest = true;
    }
}
