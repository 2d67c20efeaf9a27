using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using Newtonsoft.Json;

namespace MIVOTO.WebService.EDI.OpenAPI.RalmeTro.Inventory
{
    /// <summary>
    /// Credentials carried in the SOAP header; Test selects which contract the service queries.
    /// </summary>
    public class AuthHeader : SoapHeader
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Test { get; set; }
    }

    /// <summary>
    /// Response object serialized to the SOAP caller and to the XML log file. ShipDate is a
    /// non-nullable DateTime, so it holds DateTime.MinValue when the order has no release rows.
    /// </summary>
    public class OrderStatus
    {
        public string Order { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public DateTime ShipDate { get; set; }
        public string CarrierServiceCode { get; set; }
        public string ShipCost { get; set; }
        public string[] TrackingNumbers { get; set; }
        public ItemInformation[] Details { get; set; }
    }

    /// <summary>
    /// One order line: the quantity ordered, the quantity counted as released, and the quantity
    /// counted as backordered by the second query.
    /// </summary>
    public class ItemInformation
    {
        public string PartNumber { get; set; }
        public int Ordered { get; set; }
        public int Shipped { get; set; }
        public int Backordered { get; set; }
    }

    [WebService(Namespace = "http://openapi.empsystem.example/RalmeTro/", Description = "OpenAPI for MIVOTO powered by SOLVETOR<p>To Use This API, Contact Your MIVOTO System Administrator<hr> ")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Inventory : System.Web.Services.WebService
    {
        /// <summary>
        /// Values in place before authentication; CheckAPIHeader overwrites the user, address, test
        /// flag and contract on each successful check.
        /// </summary>
        private int _CD_CONTRACT = 1;
        private string _CD_USER = "";
        private string _NO_IPADDRESS = "";
        private bool _isTest = true;

        /// <summary>
        /// Filled by the SOAP runtime from the header named in GetOrderStatus's SoapHeader
        /// attribute; it is null when the caller sends no header.
        /// </summary>
        public AuthHeader _AuthHeader;

        /// <summary>
        /// Maps both null and DBNull to defaultValue, so request values and database values can be
        /// tested the same way.
        /// </summary>
        public object ValidateDefaultValue(object inputValue, object defaultValue)
        {
            if (inputValue == null || inputValue == DBNull.Value) { return defaultValue; }
            return inputValue;
        }

        /// <summary>
        /// Normalizes a date to yyyyMMdd. Dashes and slashes are removed, and an 8-character
        /// remainder is read as year, month and day. Any other length, or a part that does not form
        /// a valid date (such as month 13), gives "".
        /// </summary>
        public string ValidateDateValue(object inputValue)
        {
            string value = ValidateDefaultValue(inputValue, "").ToString();

            try
            {
                value = value.Trim().Replace("-", "").Replace("/", "");
                if (value.Length == 8)
                {
                    DateTime objDate = Convert.ToDateTime(value.Substring(0, 4) + "-" + value.Substring(4, 2) + "-" + value.Substring(6, 2));
                    value = objDate.ToString("yyyyMMdd");
                }
                else
                {
                    value = "";
                }
            }
            catch (Exception)
            {
                value = "";
            }

            return value;
        }

        /// <summary>
        /// Returns "" on success, or the message of the first check that fails. The checks run in
        /// this order: header present, Username not null, Password not null, Username not empty,
        /// then a database match. On success it records the user, the Test flag and the contract in
        /// the instance fields.
        /// </summary>
        private string CheckAPIHeader()
        {
            System.Net.Dns.GetHostAddresses(System.Web.HttpContext.Current.Request.UserHostAddress);
            // The client address is captured before any check, so it is already set when the login
            // query passes it to the data layer.
            _NO_IPADDRESS = this.Context.Request.UserHostAddress;

            if (_AuthHeader == null)
            {
                return "Need API HEADER";
            }
            else
            {
                if (_AuthHeader.Username == null)
                {
                    return "Need API HEADER UserName";
                }
                else if (_AuthHeader.Password == null)
                {
                    return "Need API HEADER Password";
                }
                else if (ValidateDefaultValue(_AuthHeader.Username, "").ToString() == "")
                {
                    return "Need API HEADER UserName";
                }
                else
                {
                    using (DataManager dm = new DataManager())
                    {
                        SqlParameter[] arrParam = new SqlParameter[2];
                        arrParam[0] = new SqlParameter("@CD_USER", _AuthHeader.Username);
                        arrParam[1] = new SqlParameter("@EN_PWD", _AuthHeader.Password);
                        // The header password is sent as a parameter and passed through the
                        // database function dbo.EncString inside the WHERE clause. Exactly one
                        // matching row is required; zero rows or several rows both count as a
                        // failed login.
                        using (DataTable returnDT = dm.GetDataSetNoEncoding(-1, CommandType.Text, "SELECT * FROM T_USER WHERE CD_USER = @CD_USER AND EN_PWD = dbo.EncString(@EN_PWD)", arrParam, 1000, IsolationLevel.ReadCommitted, _AuthHeader.Username, _NO_IPADDRESS, this.ToString(), false).Tables[0])
                        {
                            if (returnDT.Rows.Count == 1)
                            {
                                _CD_USER = _AuthHeader.Username;
                            }
                            else
                            {
                                return "Invalid Username or Password";
                            }
                        }
                    }

                    // Test true selects contract 1 and false selects 100130; every query in
                    // GetOrderStatus filters on the chosen contract.
                    _isTest = _AuthHeader.Test;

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
            }
        }

        /// <summary>
        /// Serializes the status to a timestamped XML file in a fixed folder. Any exception, such
        /// as a missing folder, is swallowed, so this logging does not change the service's
        /// response.
        /// </summary>
        private void WriteXMLOrderStatus(OrderStatus ORD)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(OrderStatus));
                // The fractional-second part of the name lowers the chance that two calls in the
                // same second share a file; the F specifier drops trailing zeros.
                string filePathNm = "D:\\MIVOTOEdiLog\\OpenAPI\\GetOrderStatus_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_FFFFF") + ".xml";
                using (StreamWriter streWriter = new StreamWriter(filePathNm))
                {
                    ser.Serialize(streWriter, ORD);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the status of the order whose EX_UNIQUE1 equals orderNumber within the
        /// authenticated contract. A failed header check throws before the try block, so it is
        /// neither rewrapped nor logged to a file; any later error is rethrown as a new Exception
        /// carrying the original message.
        /// </summary>
        [WebMethod(Description = "Get Order Status (DorlaVia)", EnableSession = false)]
        [SoapHeader("_AuthHeader")]
        public OrderStatus GetOrderStatus(string orderNumber)
        {
            OrderStatus returnValue = null;
            string CheckHeader = CheckAPIHeader();

            if (CheckHeader != "")
            {
                throw new Exception("Header Information : " + CheckHeader);
            }

            try
            {
                // Null and empty order numbers are rejected; whitespace passes and matches no
                // rows.
                if (ValidateDefaultValue(orderNumber, "").ToString() == "")
                {
                    throw new Exception("OrderNumber Is Not Valid");
                }

                using (DataManager dm = new DataManager())
                {
                    SqlParameter[] arrParam = new SqlParameter[4];
                    arrParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    arrParam[1] = new SqlParameter("@EX_UNIQUE1", orderNumber);
                    arrParam[2] = new SqlParameter("@CD_USER", _CD_USER);
                    arrParam[3] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS);

                    // Two SELECTs in one batch return two tables. Table 0 has one row per distinct
                    // carrier code and tracking number, with the latest DT_INSYSDATE. Table 1 has
                    // the order lines whose CD_PM is '0', with quantities split by CD_OSTATE.
                    StringBuilder objSql = new StringBuilder();
                    objSql.AppendLine("	SELECT								                                                                    ");
                    objSql.AppendLine("	A.EX_UNIQUE1,                                                                               ");
                    objSql.AppendLine("	DT_INSYSDATE = MAX(B.DT_INSYSDATE),                                                                         ");
                    objSql.AppendLine("	B.CD_DELIOUT,                                                                                                ");
                    objSql.AppendLine("    B.NO_TNUM");
                    objSql.AppendLine("	FROM T_SALESONLINE A                                                                                        ");
                    objSql.AppendLine("		INNER JOIN T_RELEASEONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                     ");
                    objSql.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.EX_UNIQUE1 = @EX_UNIQUE1                                           ");
                    objSql.AppendLine("	GROUP BY                                                                                                    ");
                    objSql.AppendLine("	A.EX_UNIQUE1,                                                                                               ");
                    objSql.AppendLine("	B.CD_DELIOUT,                                                                                                ");
                    objSql.AppendLine("    B.NO_TNUM");
                    objSql.AppendLine("	                                                                                                            ");
                    objSql.AppendLine("	SELECT                                                                                                      ");
                    objSql.AppendLine("	B.EX_UNIQUE1,                                                                                               ");
                    objSql.AppendLine("	A.CD_PRODUCT,                                                                                               ");
                    objSql.AppendLine("	A.NO_TNUM,                                                                                                  ");
                    objSql.AppendLine("	B.EX_QTY,                                                                                                   ");
                    // Each line's quantity falls into at most one of the three columns, chosen by
                    // its state code. Backorder also requires either DT_CGDATE later than a
                    // non-empty DT_CFDATE, or YN_OUTDELAY equal to 'Y'.
                    objSql.AppendLine("	NO_QTYPROCESS = CASE WHEN A.CD_OSTATE IN ('30','40') THEN A.NO_QTY ELSE 0 END,                              ");
                    objSql.AppendLine("	NO_QTYRELEASE = CASE WHEN A.CD_OSTATE IN ('50') THEN A.NO_QTY ELSE 0 END,                                   ");
                    objSql.AppendLine("	NO_QTYBACKORDER = CASE WHEN A.CD_OSTATE IN ('10','20')                                                      ");
                    objSql.AppendLine("						AND ((A.DT_CGDATE > A.DT_CFDATE AND A.DT_CFDATE <> '') OR A.YN_OUTDELAY = 'Y') THEN A.NO_QTY      ");
                    objSql.AppendLine("					ELSE 0 END                                                                                          ");
                    objSql.AppendLine("	FROM T_SALESONLINEDETAIL A                                                                                  ");
                    objSql.AppendLine("		INNER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                       ");
                    objSql.AppendLine("	WHERE B.CD_CONTRACT = @CD_CONTRACT AND B.EX_UNIQUE1 = @EX_UNIQUE1 AND A.CD_PM = '0'                         ");

                    using (DataSet DT = dm.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text, objSql.ToString(), arrParam, 1000, IsolationLevel.ReadCommitted, _CD_USER, "", this.ToString(), false))
                    {
                        // Any release row makes the order report as shipped (C), even while some
                        // of its lines are still open.
                        if (DT.Tables[0].Rows.Count > 0)
                        {
                            returnValue = new OrderStatus();
                            returnValue.Order = DT.Tables[0].Rows[0]["EX_UNIQUE1"].ToString();
                            returnValue.Status = "C";
                            returnValue.StatusDescription = "Confirm Shipped";
                            // Order number, ship date and carrier come from the first release row
                            // only; other carriers show up only through their tracking numbers.
                            returnValue.ShipDate = Convert.ToDateTime(DT.Tables[0].Rows[0]["DT_INSYSDATE"]);
                            returnValue.CarrierServiceCode = DT.Tables[0].Rows[0]["CD_DELIOUT"].ToString();
                            returnValue.ShipCost = "";
                            // One entry per release row, in query order; for example, two rows
                            // with different NO_TNUM give a two-element array.
                            returnValue.TrackingNumbers = new string[DT.Tables[0].Rows.Count];
                            for (int iL = 0; iL < DT.Tables[0].Rows.Count; iL++)
                            {
                                returnValue.TrackingNumbers[iL] = DT.Tables[0].Rows[iL]["NO_TNUM"].ToString();
                            }

                            // When no lines match, Details stays null.
                            if (DT.Tables[1].Rows.Count > 0)
                            {
                                returnValue.Details = new ItemInformation[DT.Tables[1].Rows.Count];
                                for (int iL = 0; iL < DT.Tables[1].Rows.Count; iL++)
                                {
                                    returnValue.Details[iL] = new ItemInformation();
                                    returnValue.Details[iL].PartNumber = DT.Tables[1].Rows[iL]["CD_PRODUCT"].ToString();
                                    returnValue.Details[iL].Ordered = Convert.ToInt32(DT.Tables[1].Rows[iL]["EX_QTY"]);
                                    returnValue.Details[iL].Shipped = Convert.ToInt32(DT.Tables[1].Rows[iL]["NO_QTYRELEASE"]);
                                    returnValue.Details[iL].Backordered = Convert.ToInt32(DT.Tables[1].Rows[iL]["NO_QTYBACKORDER"]);
                                }
                            }
                        }
                        else if (DT.Tables[1].Rows.Count > 0)
                        {
                            // No release rows but existing order lines: the order is reported as
                            // incomplete (I), with no ship date, carrier or tracking numbers.
                            returnValue = new OrderStatus();
                            returnValue.Order = orderNumber;
                            returnValue.Status = "I";
                            returnValue.StatusDescription = "Incompleted";
                            returnValue.Details = new ItemInformation[DT.Tables[1].Rows.Count];
                            for (int iL = 0; iL < DT.Tables[1].Rows.Count; iL++)
                            {
                                returnValue.Details[iL] = new ItemInformation();
                                returnValue.Details[iL].PartNumber = DT.Tables[1].Rows[iL]["CD_PRODUCT"].ToString();
                                returnValue.Details[iL].Ordered = Convert.ToInt32(DT.Tables[1].Rows[iL]["EX_QTY"]);
                                returnValue.Details[iL].Shipped = Convert.ToInt32(DT.Tables[1].Rows[iL]["NO_QTYRELEASE"]);
                                returnValue.Details[iL].Backordered = Convert.ToInt32(DT.Tables[1].Rows[iL]["NO_QTYBACKORDER"]);
                            }
                        }
                        else
                        {
                            // When both tables are empty, a non-null status marked unknown is
                            // returned rather than an exception.
                            returnValue = new OrderStatus();
                            returnValue.Order = orderNumber;
                            returnValue.Status = "unknown";
                            returnValue.StatusDescription = "OrderNumber is Not Valid";
                        }
                    }
                }
                return returnValue;
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception with the original message text only.
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs after both success and failure once the header check has passed; after a
                // failure, returnValue may still be null.
                WriteXMLOrderStatus(returnValue);
            }
        }
    }
}
