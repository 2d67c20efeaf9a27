/*
 * Runs a SOAP web service through which a caller, identified by an API key and user ID in a SOAP
 * header, pushes company, order and cancellation data and pulls warehousing, back-order, return,
 * release, stock and stock-history lists. Each web method first calls CheckAPIHeader, which
 * records the client address and resolves the key to a contract number through GetContract. That
 * contract number, the header user ID and the address then go into a SqlParameter array that
 * scopes a stored procedure or inline query to one contract through DataManager. Inputs are
 * normalized by ValidateDefaultValue and ValidateDateValue, and a missing required field raises an
 * exception whose message is the field's own name. The Set_ methods catch that and report it in a
 * return field on the object they hand back, while the Get_ methods rethrow it as a fault. Result
 * rows are copied one by one from a DataTable into the response objects.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using MIVOTO.WebService.EDI.OpenAPI.Classes;
using System.Net;

namespace MIVOTO.WebService.EDI.OpenAPI
{
    /// <summary>
    /// OpenAPI for MIVOTO powered by SOLVETOR,MIVOTO 사의 OpenAPI를 제공합니다.
    /// API를 사용하려면 MIVOTO 담당자에게 문의해 주십시요.
    /// </summary>
    [WebService(
        Namespace = "http://openapi.example/",
        Description = "OpenAPI for MIVOTO powered by SOLVETOR" + 
            "<p>" +
            "To Use This API, Contact Your MIVOTO System Administrator" +
            "<hr> ")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class API : System.Web.Services.WebService
    {
        private Boolean isTestMode;
        public APIHeader _APIHeader;
        private int _CD_CONTRACT;
        private String _NO_IPADDRESS = "";
     
        /// <summary>
        /// 계약정보를 추출하는 메소드 입니다.
        /// </summary>
        /// <param name="CD_EDIKEY">HEADER에 전달된 CD_EDIKEY 입니다.</param>
        /// <returns>계약번호를 반환합니다. 오류시 오류 메세지가 발생합니다.</returns>
        public int GetContract(string CD_EDIKEY)
        {
            // Starts at -1 and is overwritten through LoginCheck's out parameter. The method
            // returns only from the success branch below, so a caller gets either the number
            // LoginCheck produced or an exception, never this initial value on its own.
            int CD_CONTRACT = -1;
            string NM_CONTRACT = "";

            try
            {
                Login objLogin = new Login();
                // LoginCheck reports through its bool result whether the key was recognized and
                // fills the contract number and name through out parameters. A true result returns
                // the number straight away. A false result is turned into an exception, so
                // GetContract has no "not found" return value for callers to test.
                if ( objLogin.LoginCheck(CD_EDIKEY, out CD_CONTRACT, out NM_CONTRACT) )
                {
                    return CD_CONTRACT;
                }
                else
                {
                    // Thrown inside the try, so the catch just below wraps it as well. The caller
                    // therefore never sees this text at the top level; it ends up as the
                    // InnerException of the login message.
                    throw new Exception("Cannot Identify Contract Information");
                }
            }
            catch(Exception ex)
            {
                // Every failure in the block, whether thrown by LoginCheck itself or by the
                // rejection above, leaves here as this one message with the original kept as
                // InnerException. CheckAPIHeader catches it in turn and replaces it with its own
                // fixed text, so the inner detail is only visible to code that calls GetContract
                // directly.
                throw new Exception("Cannot Identify Login Information", ex);                
            }

        }

        /// <summary>
        /// API HEADER 체크하는 메소드입니다.
        /// </summary>
        private String CheckAPIHeader()
        {
            Dns.GetHostAddresses(HttpContext.Current.Request.UserHostAddress);
            // The client address is captured before any header check, so it is filled even when
            // the request is then rejected. It later feeds @NO_IPADDRESS and the address argument
            // of the DataManager calls.
            _NO_IPADDRESS = Context.Request.UserHostAddress;

            if (isTestMode == true)
            {
                return "Need API HEADER";
            }

            // Checks run in a fixed order and the first failure decides the message: missing
            // header, empty key, empty user ID, then contract lookup. The SOAP runtime leaves
            // _APIHeader null when the request carries no header element, which is caught here
            // before any of its properties are read.
            if (_APIHeader == null)
            {
                return "Need API HEADER";
            }

            // Only the empty string is compared here. The key is used for nothing but the contract
            // lookup below, so anything it cannot resolve is reported through the contract failure
            // message rather than this one.
            if (_APIHeader.EDIKey == "")
            {
                return "Need API KEY";
            }

            // The user ID must be present because every later parameter array sends it as @CD_USER
            // and every DataManager call receives it as the user argument.
            if (_APIHeader.USERID == "")
            {
                return "Need API USER ID";
            }


            try
            {
                // The only assignment of _CD_CONTRACT. Returning an empty string is the success
                // signal; every web method compares the result with "" and stops if it is anything
                // else.
                _CD_CONTRACT = GetContract(_APIHeader.EDIKey);
                return "";

            }
            catch(Exception ex)
            {

                // Any exception from GetContract, including the wrapped login failure, becomes
                // this fixed text. The web methods do not pass the text on: for any non-empty
                // result they throw "Header Information", so a client sees the same fault
                // whichever check failed.
                return "Cannot Find Contract Informaion";
            }
            
        }

        /// <summary>
        /// DataRow객체 또는 Object의 값이 DBNull, Null일경우 defaultValue를 지정합니다.
        /// </summary>
        public object ValidateDefaultValue(object inputValue, object defaultValue)
        {
            // Treats both a CLR null and DBNull.Value as absent, so the same helper serves
            // web-method inputs and DataRow cells. Example: ValidateDefaultValue(null,
            // "").ToString() gives "" and ValidateDefaultValue(5, 0) gives back the boxed 5
            // unchanged. The result is typed object, so callers apply ToString or Convert.ToInt32
            // themselves. No trimming happens here, so a value of two spaces stays two spaces and
            // passes the callers' == "" checks.
            if (inputValue == null || inputValue == DBNull.Value)
            {
                return defaultValue;
            }
            else
            {
                return inputValue;
            }
        }

        /// <summary>
        /// 입력된 값이 DateTime 형태의 문자인지 체크하며, Datetime형태의 문자가 아닐경우
        /// 공백을 반환, 아닐경우 날짜를 반환합니다.
        /// </summary>
        public String ValidateDateValue(object inputValue)
        {
            // Null or DBNull turns into "", which has length 0 and ends in the empty branch below
            // instead of throwing on ToString.
            String value = ValidateDefaultValue(inputValue, "").ToString();
            try
            {
                // Trimming and removing every '-' and '/' reduces yyyy-MM-dd, yyyy/MM/dd and
                // yyyyMMdd input to the same eight characters. Other separators, such as dots or
                // spaces inside the value, are kept and push the length away from eight, which
                // makes the result empty.
                value = value.Trim().Replace("-", "").Replace("/", "");
                // Only an exact length of eight is attempted. Example: a six-character yyMMdd
                // value or a value carrying a time part has the wrong length and comes back as ""
                // without any parse being tried.
                if (value.Length == 8)
                {
                    // Characters 0 to 3 are used as the year, 4 and 5 as the month and 6 and 7 as
                    // the day, then rejoined with dashes for Convert.ToDateTime. Example: eight
                    // digits whose month part is 13, or any letter among the eight characters,
                    // make the conversion throw, and the catch below turns that into "".
                    DateTime dt = Convert.ToDateTime(value.Substring(0, 4)
                        + "-" + value.Substring(4, 2) + "-" + value.Substring(6, 2));
                    // Formatting the parsed date again gives a canonical eight-digit yyyyMMdd
                    // string, so what reaches SQL is always that form or an empty string. Callers
                    // test for "" to reject the input with the field name as their message.
                    value = dt.ToString("yyyyMMdd");

                }
                else
                {
                    value = "";
                }
            }
            catch(Exception ex)
            {
                // A parse failure and a wrong length both collapse to "", so callers cannot tell
                // which rule failed; each simply reports the field name.
                value = "";
            }
            
            
            return value;
        }

        /// <summary>
        /// 거래처 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Set or Get Company Information [거래처 송신]", EnableSession = false), SoapHeader("_APIHeader")]
        public Company Set_CompanyInformation(Company company)
        {
            // The header check sits outside the try, so a bad header reaches the client as a SOAP
            // fault, while every later problem is reported in ret_ReturnValue of the returned
            // object. The specific text from CheckAPIHeader is not forwarded.
            String errorHeader = CheckAPIHeader();
            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {

                // The company code is required. An absent or empty value throws with the field
                // name as its message, and the catch at the end of this method copies that name
                // into ret_ReturnValue.
                String CD_COMPANY = ValidateDefaultValue(company.key_CompanyCode, "").ToString();
                if (CD_COMPANY == "")
                {
                    throw new Exception("key_CompanyCode");
                }

                // The company name is required in the same way and is checked only after the code,
                // so a request missing both reports key_CompanyCode alone.
                String NM_COMPANY = ValidateDefaultValue(company.nec_CompanyName, "").ToString();
                if (NM_COMPANY == "")
                {
                    throw new Exception("nec_CompanyName");
                }

                // Optional contact fields default to "" so the procedure and the read-back never
                // receive a null for them.
                String NM_CONTACT = ValidateDefaultValue(company.opt_ContactName, "").ToString();
                String NO_CONTACT = ValidateDefaultValue(company.opt_ContactPhone, "").ToString();
                String NO_ZIP = ValidateDefaultValue(company.opt_ContactZip, "").ToString();
                String NM_ADDR = ValidateDefaultValue(company.opt_ContactAddress, "").ToString();
                String MM_MEMO = ValidateDefaultValue(company.opt_CompanyMemo, "").ToString();

                using (DataManager manager = new DataManager())
                {

                    // The array is sized exactly to the twelve slots filled below and is used
                    // twice: by the write procedure and by the read-back query, which refers only
                    // to @CD_CONTRACT and @CD_COMPANY. Adding a parameter means growing this size
                    // as well.
                    SqlParameter[] queryParam = new SqlParameter[12];
                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    // company.Do and nec_CompanyType are sent as text through ToString, not as
                    // their numeric values.
                    queryParam[1] = new SqlParameter("@DO", company.Do.ToString());
                    queryParam[2] = new SqlParameter("@CD_COMPANY", CD_COMPANY);
                    queryParam[3] = new SqlParameter("@NM_COMPANY", NM_COMPANY);
                    queryParam[4] = new SqlParameter("@CD_COMPANYSLTYPE", company.nec_CompanyType.ToString());
                    queryParam[5] = new SqlParameter("@NM_CONTACT", NM_CONTACT);
                    queryParam[6] = new SqlParameter("@NO_CONTACT", NO_CONTACT);
                    queryParam[7] = new SqlParameter("@NO_ZIP", NO_ZIP);
                    queryParam[8] = new SqlParameter("@NM_ADDR", NM_ADDR);
                    queryParam[9] = new SqlParameter("@MM_MEMO", MM_MEMO);
                    // @CD_USER and @NO_IPADDRESS carry the caller identity that CheckAPIHeader
                    // captured, so the procedure can record who made the change and from where.
                    queryParam[10] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[11] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS);

                    // The write procedure runs only for the INSERT, UPDATE and DELETE members of
                    // SOAPBase.enumDo. Any other value skips straight to the read-back, which
                    // makes the same web method usable as a plain lookup of one company.
                    if (company.Do == SOAPBase.enumDo.INSERT
                        || company.Do == SOAPBase.enumDo.UPDATE
                        || company.Do == SOAPBase.enumDo.DELETE)
                    {
                        // Besides the parameter array, the contract number, user ID and client
                        // address are passed again as separate arguments, with a 1000 timeout
                        // argument and ReadCommitted isolation; this.ToString() is the last
                        // argument, as in every DataManager call in this class.
                        manager.ExecuteProcedure(_CD_CONTRACT, "API_Set_CompanyInformation"
                            , queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, _NO_IPADDRESS, this.ToString());

                        // Success is recorded before the read-back, so the row check that follows
                        // can still replace it with "Not Exist".
                        company.ret_ReturnValue = "Success";
                    }
                    else
                    {
                        // An empty marker records that no write ran; the read-back turns it into
                        // Success only when the row is found.
                        company.ret_ReturnValue = "";
                    }

                    StringBuilder query = new StringBuilder();

                    // The table and key column depend on nec_CompanyType: forSales reads
                    // T_COMPANYSL by CD_COMPANYSL, and forBuying reads T_COMPANYIP by
                    // CD_COMPANYIP. Both use the same @CD_COMPANY parameter, so one code value
                    // serves either table.
                    if(company.nec_CompanyType == Company.enumCompanyType.forSales)
                    {
                        query.AppendLine("SELECT * FROM T_COMPANYSL WHERE CD_CONTRACT = @CD_CONTRACT AND CD_COMPANYSL = @CD_COMPANY");
                    }
                    else if(company.nec_CompanyType == Company.enumCompanyType.forBuying)
                    {
                        query.AppendLine("SELECT * FROM T_COMPANYIP WHERE CD_CONTRACT = @CD_CONTRACT AND CD_COMPANYIP = @CD_COMPANY");
                    }
                    // Tables[0] of the returned DataSet is the only result used, and the using
                    // block disposes the table when mapping ends. Unlike the write call, an empty
                    // string is passed in the address position here.
                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // Exactly one row counts as found; zero rows, or more than one, report
                        // "Not Exist". Example: a DELETE sets Success, then the read finds 0 rows
                        // and the caller receives "Not Exist", which also overwrites the earlier
                        // Success.
                        if (dt.Rows.Count == 1)
                        {
                            if (company.nec_CompanyType == Company.enumCompanyType.forSales)
                            {
                                // Every response field is overwritten with the stored value, so
                                // the caller gets back what the database holds after the write
                                // rather than what it sent. Sales-side columns carry the SL
                                // suffix; MM_MEMO has none and is read under the same name from
                                // either table.
                                company.key_CompanyCode = dt.Rows[0]["CD_COMPANYSL"].ToString();
                                company.nec_CompanyName = dt.Rows[0]["NM_COMPANYSL"].ToString();
                                company.opt_ContactName = dt.Rows[0]["NM_CONTACTSL"].ToString();
                                company.opt_ContactPhone = dt.Rows[0]["NO_CONTACTSL"].ToString();
                                company.opt_ContactZip = dt.Rows[0]["NO_ZIPSL"].ToString();
                                company.opt_ContactAddress = dt.Rows[0]["NM_ADDRSL"].ToString();
                                company.opt_CompanyMemo = dt.Rows[0]["MM_MEMO"].ToString();
                            }
                            else if (company.nec_CompanyType == Company.enumCompanyType.forBuying)
                            {
                                // Buying-side columns carry the IP suffix and fill the same
                                // response fields as the sales branch, so a client reads either
                                // kind of company through one set of properties.
                                company.key_CompanyCode = dt.Rows[0]["CD_COMPANYIP"].ToString();
                                company.nec_CompanyName = dt.Rows[0]["NM_COMPANYIP"].ToString();
                                company.opt_ContactName = dt.Rows[0]["NM_CONTACTIP"].ToString();
                                company.opt_ContactPhone = dt.Rows[0]["NO_CONTACTIP"].ToString();
                                company.opt_ContactZip = dt.Rows[0]["NO_ZIPIP"].ToString();
                                company.opt_ContactAddress = dt.Rows[0]["NM_ADDRIP"].ToString();
                                company.opt_CompanyMemo = dt.Rows[0]["MM_MEMO"].ToString();
                            }
                            // A lookup without a write ends with Success here; after a write the
                            // value is already Success and is left alone.
                            if (company.ret_ReturnValue == "")
                            {
                                company.ret_ReturnValue = "Success";
                            }
                        }
                        else
                        {
                            company.ret_ReturnValue = "Not Exist";
                        }
                        

                    }
                }

                return company;

            }
            catch (Exception ex)
            {
                // Every exception inside the try, including the missing-field ones, ends the call
                // normally with its message in ret_ReturnValue. For a missing required field that
                // message is just the field name, such as "nec_CompanyName", so the client must
                // inspect this field rather than expect a fault.
                company.ret_ReturnValue = ex.Message;
                return company;
            }
                        
        }

        /// <summary>
        /// 주문정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Set Order Information Master & Detail [주문정보 송신]", EnableSession = false), SoapHeader("_APIHeader")]
        public OrderMasterDetail Set_OrderMasterDetailInformation(OrderMasterDetail orderMasterDetail)
        {
            // As in the company method, a bad header leaves as a SOAP fault before any field is
            // read, while field errors come back in ret_ReturnValue.
            String errorHeader = CheckAPIHeader();
            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {

                // The order date must reduce to eight digits that form a real date; otherwise
                // ValidateDateValue returns "" and the field name becomes the error.
                String DT_ORDER = ValidateDateValue(orderMasterDetail.key_OrderDate);
                if (DT_ORDER == "")
                {
                    throw new Exception("key_OrderDate");
                }
                
                // Required fields are checked in this fixed order and the first missing one ends
                // the call. Example: a request missing both key_OrderNumber and nec_BuyerName
                // reports only "key_OrderNumber".
                String EX_UNIQUE1 = ValidateDefaultValue(orderMasterDetail.key_OrderNumber, "").ToString();
                if (EX_UNIQUE1 == "")
                {
                    throw new Exception("key_OrderNumber");
                }

                String CD_COMPANYSL = ValidateDefaultValue(orderMasterDetail.nec_CompanyCode, "").ToString();
                if (CD_COMPANYSL == "")
                {
                    throw new Exception("nec_CompanyCode");
                }

                String EX_ONAME = ValidateDefaultValue(orderMasterDetail.nec_BuyerName, "").ToString();
                if (EX_ONAME == "")
                {
                    throw new Exception("nec_BuyerName");
                }

                String EX_TNAME = ValidateDefaultValue(orderMasterDetail.nec_ReceiverName, "").ToString();
                if (EX_TNAME == "")
                {
                    throw new Exception("nec_ReceiverName");
                }

                String EX_TCEL = ValidateDefaultValue(orderMasterDetail.nec_ReceiverCellphone, "").ToString();
                if (EX_TCEL == "")
                {
                    throw new Exception("nec_ReceiverCellphone");
                }

                String EX_TADDR = ValidateDefaultValue(orderMasterDetail.nec_ReceiverAddress, "").ToString();
                if (EX_TADDR == "")
                {
                    throw new Exception("nec_ReceiverAddress");
                }


                String CD_PRODUCT = ValidateDefaultValue(orderMasterDetail.nec_ProductCode, "").ToString();
                if (CD_PRODUCT == "")
                {
                    throw new Exception("nec_ProductCode");
                }

                // Color, size and barcode are optional and default to "", so a product can be sent
                // by code alone.
                String CD_COLOR = ValidateDefaultValue(orderMasterDetail.opt_ColorCode, "").ToString();
                String CD_SIZE = ValidateDefaultValue(orderMasterDetail.opt_SizeCode, "").ToString();
                String CD_BARCODE = ValidateDefaultValue(orderMasterDetail.opt_BarCode, "").ToString();
                
                // A null quantity becomes 0 and is rejected along with every other value that is
                // not positive: 3 passes, 0 and -2 fail with "nec_Quantity". If the value cannot
                // be converted to an integer, Convert.ToInt32 throws, and the catch returns that
                // conversion message instead of the field name.
                int NO_QTY = Convert.ToInt32(ValidateDefaultValue(orderMasterDetail.nec_Quantity, 0));
                if (NO_QTY <= 0)
                {
                    throw new Exception("nec_Quantity");
                }

                using (DataManager manager = new DataManager())
                {

                    // The array is sized exactly to the thirty-five slots filled below; SQL binds
                    // them by name, so their order matters only to keep the slots filled, and
                    // adding a parameter means growing this size too.
                    SqlParameter[] queryParam = new SqlParameter[35];
                    queryParam[0] = new SqlParameter("@CD_CONTRACT",        _CD_CONTRACT);
                    // The date is normalized again rather than passed raw, so the procedure
                    // receives the same yyyyMMdd form that DT_ORDER was checked against.
                    queryParam[1] = new SqlParameter("@DT_ORDER",           ValidateDateValue(orderMasterDetail.key_OrderDate));
                    // Required values are passed exactly as received; the checks above already
                    // ensured none of them is null or empty.
                    queryParam[2] = new SqlParameter("@EX_UNIQUE1",         orderMasterDetail.key_OrderNumber);
                    queryParam[3] = new SqlParameter("@CD_COMPANYSL",       orderMasterDetail.nec_CompanyCode);

                    // Optional text fields are defaulted to "" one by one so none of them reaches
                    // the procedure as null.
                    queryParam[4] = new SqlParameter("@NM_ORDER",           ValidateDefaultValue(orderMasterDetail.opt_OrderName, "").ToString());
                    queryParam[5] = new SqlParameter("@EX_ONAME",           orderMasterDetail.nec_BuyerName);
                    queryParam[6] = new SqlParameter("@EX_OTEL",            ValidateDefaultValue(orderMasterDetail.opt_BuyerTelephone, "").ToString());
                    queryParam[7] = new SqlParameter("@EX_OCEL",            ValidateDefaultValue(orderMasterDetail.opt_BuyerCellphone, "").ToString());
                    queryParam[8] = new SqlParameter("@EX_TNAME",           orderMasterDetail.nec_ReceiverName);
                    queryParam[9] = new SqlParameter("@EX_TTEL",            ValidateDefaultValue(orderMasterDetail.opt_ReceiverTelephone, "").ToString());
                    queryParam[10] = new SqlParameter("@EX_TCEL",           orderMasterDetail.nec_ReceiverCellphone);

                    queryParam[11] = new SqlParameter("@EX_TZIP",           ValidateDefaultValue(orderMasterDetail.opt_ReceiverZip, "").ToString());
                    queryParam[12] = new SqlParameter("@EX_TADDR",          orderMasterDetail.nec_ReceiverAddress);
                    queryParam[13] = new SqlParameter("@EX_OMEMO",          ValidateDefaultValue(orderMasterDetail.opt_OrderMemo, "").ToString());
                    queryParam[14] = new SqlParameter("@EX_TMEMO",          ValidateDefaultValue(orderMasterDetail.opt_ReceiverMemo, "").ToString());
                    queryParam[15] = new SqlParameter("@EX_ETC1",           ValidateDefaultValue(orderMasterDetail.opt_UnitInformation1, "").ToString());
                    queryParam[16] = new SqlParameter("@EX_ETC2",           ValidateDefaultValue(orderMasterDetail.opt_Information2, "").ToString());
                    queryParam[17] = new SqlParameter("@EX_ETC3",           ValidateDefaultValue(orderMasterDetail.opt_Information3, "").ToString());
                    queryParam[18] = new SqlParameter("@EX_ETC4",           ValidateDefaultValue(orderMasterDetail.opt_Information4, "").ToString());
                    queryParam[19] = new SqlParameter("@EX_ETC5",           ValidateDefaultValue(orderMasterDetail.opt_Information5, "").ToString());

                    // @NO_PM1 is sent empty. The procedure's result row carries a column of the
                    // same name, which is read back into ret_SalesKeyNumber below.
                    queryParam[20] = new SqlParameter("@NO_PM1",            "");
                    queryParam[21] = new SqlParameter("@EX_PRODUCT",        ValidateDefaultValue(orderMasterDetail.opt_ProductName, "").ToString());
                    queryParam[22] = new SqlParameter("@EX_OPTION",         ValidateDefaultValue(orderMasterDetail.opt_OptionName, "").ToString());
                    queryParam[23] = new SqlParameter("@CD_PRODUCT",        orderMasterDetail.nec_ProductCode);
                    queryParam[24] = new SqlParameter("@CD_COLOR",          CD_COLOR);
                    queryParam[25] = new SqlParameter("@CD_SIZE",           CD_SIZE);
                    queryParam[26] = new SqlParameter("@CD_BARCODE",        CD_BARCODE);
                    queryParam[27] = new SqlParameter("@EX_LOT",            ValidateDefaultValue(orderMasterDetail.opt_LotNumber, "").ToString());
                    // The raw quantity field is passed, not the NO_QTY integer computed above, so
                    // the parameter's SQL type follows the field's own type.
                    queryParam[28] = new SqlParameter("@NO_QTY",            orderMasterDetail.nec_Quantity);
                    // Price and margin default to 0 when absent, so the procedure always receives
                    // a number for them.
                    queryParam[29] = new SqlParameter("@PR_SELL",           ValidateDefaultValue(orderMasterDetail.opt_Price, 0));
                    queryParam[30] = new SqlParameter("@RT_MARGIN",         ValidateDefaultValue(orderMasterDetail.opt_PrifitRate, 0));
                    // The ret_ fields that a caller received from an earlier call can be sent back
                    // in here; when absent they default to 0 and "".
                    queryParam[31] = new SqlParameter("@NO_PM2",            ValidateDefaultValue(orderMasterDetail.ret_SalesSequence, 0));
                    queryParam[32] = new SqlParameter("@CD_OSTATE",         ValidateDefaultValue(orderMasterDetail.ret_OrderState, "").ToString());
                    
                    // The caller identity closes the array, as in every web method here.
                    queryParam[33] = new SqlParameter("@CD_USER",           _APIHeader.USERID);
                    queryParam[34] = new SqlParameter("@NO_IPADDRESS",      _NO_IPADDRESS);

                    // Unlike the plain procedure call in the company method, this call returns a
                    // DataSet whose first table is read for the values the procedure produced; the
                    // using block disposes it after mapping.
                    using (DataSet dsReturn = manager.ExecuteProcedureOutNoEncoding(_CD_CONTRACT, "API_Set_OrderMasterDetailInformation"
                                    , queryParam, 1000
                                    , System.Data.IsolationLevel.ReadCommitted
                                    , _APIHeader.USERID
                                    , _NO_IPADDRESS
                                    , this.ToString()))
                    {
                        // Both counts are checked, so a procedure that returns no result set, or
                        // an empty one, leaves the ret_ fields as the caller sent them while the
                        // call still reports Success.
                        if (dsReturn.Tables.Count > 0)
                        {
                            if (dsReturn.Tables[0].Rows.Count > 0)
                            {
                                orderMasterDetail.ret_SalesKeyNumber = dsReturn.Tables[0].Rows[0]["NO_PM1"].ToString();
                                // Convert.ToInt32 throws if NO_PM2 comes back as DBNull or text;
                                // that exception reaches the catch and its message replaces the
                                // result text.
                                orderMasterDetail.ret_SalesSequence = Convert.ToInt32(dsReturn.Tables[0].Rows[0]["NO_PM2"]);
                                orderMasterDetail.ret_OrderState = dsReturn.Tables[0].Rows[0]["CD_OSTATE"].ToString();
                            }
                        }
                    }
                }
                // Success is set only after the procedure returned without an exception, whether
                // or not a result row came back.
                orderMasterDetail.ret_ReturnValue = "Success";
                return orderMasterDetail;

            }
            catch (Exception ex)
            {
                // Exceptions from validation, conversion or the procedure all come back here as
                // the message text in ret_ReturnValue, with the rest of the object returned as it
                // stood at that moment.
                orderMasterDetail.ret_ReturnValue = ex.Message;
                return orderMasterDetail;
            }

        }


        /// <summary>
        /// 취소 정보를 송수신 합니다. 취소 후 원정보 반환
        /// </summary>
        [WebMethod(Description = "Set Cancel Order By Order Number [주문번호 취소 송신]", EnableSession = false), SoapHeader("_APIHeader")]
        public CancelOrderDetail[] Set_CancelOrderByOrderNumber(CancelOrderByOrderNumber cancelorder)
        {
            // The header is checked before the result array is declared; cancelOrderDetail starts
            // null, and the catch relies on that null to know whether any rows were mapped yet.
            String errorHeader = CheckAPIHeader();
            CancelOrderDetail[] cancelOrderDetail = null;

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {

                // The order date has to normalize to eight digits; the normalized value, not the
                // raw input, is the one sent as @DT_DATE.
                String DT_DATE = ValidateDateValue(cancelorder.key_OrderDate);
                if (DT_DATE == "")
                {
                    throw new Exception("key_OrderDate");
                }

                // Together with the date, the order number picks out the order to cancel; both
                // must be non-empty before any database work starts.
                String EX_UNIQUE1 = ValidateDefaultValue(cancelorder.key_OrderNumber, "").ToString();
                if (EX_UNIQUE1 == "")
                {
                    throw new Exception("key_OrderNumber");
                }

                using (DataManager manager = new DataManager())
                {

                    // Five parameters serve both the cancel procedure and the follow-up query; the
                    // query itself refers only to @CD_CONTRACT, @DT_DATE and @EX_UNIQUE1.
                    SqlParameter[] queryParam = new SqlParameter[5];
                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_DATE", DT_DATE);
                    queryParam[2] = new SqlParameter("@EX_UNIQUE1", cancelorder.key_OrderNumber);
                    queryParam[3] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[4] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS);

                    // The cancel procedure runs before the read, so the rows returned below show
                    // the state after the cancellation was applied.
                    manager.ExecuteProcedure(_CD_CONTRACT, "API_Set_CancelOrderByOrderNumber"
                        , queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID
                        , _NO_IPADDRESS
                        , this.ToString());


                    StringBuilder query = new StringBuilder();
                    // Lists detail lines joined to their order header on contract and NO_PM1 and
                    // to product detail on product, color and size for the barcode. Only lines
                    // with CD_PM '0' and CD_OSTATE '15' are kept, one result row per line.
                    query.AppendLine("	SELECT  										                                                                        ");
                    query.AppendLine("	B.DT_DATE,                                                                                                              ");
                    query.AppendLine("	B.EX_UNIQUE1,                                                                                                           ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                                              ");
                    query.AppendLine("	C.CD_BARCODE,                                                                                                           ");
                    query.AppendLine("	A.NO_QTY,                                                                                                               ");
                    query.AppendLine("	A.NO_PM1,                                                                                                               ");
                    query.AppendLine("	A.NO_PM2,                                                                                                               ");
                    query.AppendLine("	A.NO_PM3,                                                                                                               ");
                    query.AppendLine("	A.NO_PM4                                                                                                                ");
                    query.AppendLine("	FROM T_SALESONLINEDETAIL A                                                                                              ");
                    query.AppendLine("		INNER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                                 ");
                    query.AppendLine("		INNER JOIN T_PRODUCTDETAIL C ON A.CD_CONTRACT = C.CD_CONTRACT AND A.CD_PRODUCT = C.CD_PRODUCT AND A.CD_COLOR = C.CD_COLOR AND A.CD_SIZE = C.CD_SIZE ");
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND B.DT_DATE = @DT_DATE and B.EX_UNIQUE1 = @EX_UNIQUE1 and CD_PM = '0'               ");
                    query.AppendLine("	AND A.CD_OSTATE IN ('15')                                                                                               ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // When nothing matches, the array stays null and null is returned; the
                        // client gets no entries and no error text.
                        if(dt.Rows.Count > 0)
                        {
                            // One response entry per result row, sized from the row count before
                            // the loop fills it.
                            cancelOrderDetail = new CancelOrderDetail[dt.Rows.Count];

                            for(int i = 0; i < dt.Rows.Count; i++)
                            {
                                cancelOrderDetail[i] = new CancelOrderDetail();
                                cancelOrderDetail[i].OrderDate = dt.Rows[i]["DT_DATE"].ToString();
                                cancelOrderDetail[i].OrderNumber = dt.Rows[i]["EX_UNIQUE1"].ToString();
                                cancelOrderDetail[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                cancelOrderDetail[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                cancelOrderDetail[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                cancelOrderDetail[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                // Quantity and sequence go through Convert.ToInt32, which throws
                                // on DBNull. A throw here leaves the array partly filled, and the
                                // catch then tags the entry that has no message yet.
                                cancelOrderDetail[i].Quantity = Convert.ToInt32(dt.Rows[i]["NO_QTY"]);
                                cancelOrderDetail[i].SalesKeyNumber = dt.Rows[i]["NO_PM1"].ToString();
                                cancelOrderDetail[i].SalesSequence = Convert.ToInt32(dt.Rows[i]["NO_PM2"]);
                                // Every fully mapped entry gets Success, which is how the catch
                                // distinguishes finished entries from the one that failed.
                                cancelOrderDetail[i].ReturnMessage = "Success";
                            }
                        }
                    }
                }

                return cancelOrderDetail;

            }
            catch (Exception ex)
            {
                // An error before any row was read, such as a missing field or a procedure
                // failure, yields a single blank entry so the caller still receives an array that
                // carries the message.
                if (cancelOrderDetail == null)
                {
                    cancelOrderDetail = new CancelOrderDetail[] { new CancelOrderDetail() };
                }

                // Only the first entry whose ReturnMessage is null or empty receives the error
                // text; the break stops there, so entries already marked Success keep it.
                foreach (CancelOrderDetail orderDetail in cancelOrderDetail)
                {
                    if (orderDetail.ReturnMessage == null || orderDetail.ReturnMessage == "")
                    {
                        orderDetail.ReturnMessage = ex.Message;
                        break;
                    }
                }

                // The catch returns normally rather than rethrowing, so field and database errors
                // reach the client as data in ReturnMessage, while header errors remain faults.
                return cancelOrderDetail;
            }

        }


        /// <summary>
        /// 취소 정보를 송수신 합니다. 취소 후 원정보 반환
        /// </summary>
        [WebMethod(Description = "Set Cancel Order By Sales Key Number [판매번호 취소 송신]", EnableSession = false), SoapHeader("_APIHeader")]
        public CancelOrderDetail[] Set_CancelOrderBySalesKeyNumber(CancelOrderSalesKeyNumber cancelorder)
        {
            // Same flow as cancelling by order number, but the order is located by its sales key,
            // so no date is required.
            String errorHeader = CheckAPIHeader();
            CancelOrderDetail[] cancelOrderDetail = null;

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {

                // The sales key is the only required input; an absent or empty value reports
                // "key_SalesKeyNumber".
                String NO_PM1 = ValidateDefaultValue(cancelorder.key_SalesKeyNumber, "").ToString();
                if (NO_PM1 == "")
                {
                    throw new Exception("key_SalesKeyNumber");
                }

                using (DataManager manager = new DataManager())
                {

                    // Four parameters feed both the cancel procedure and the follow-up query; the
                    // query uses only @CD_CONTRACT and @NO_PM1.
                    SqlParameter[] queryParam = new SqlParameter[4];
                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@NO_PM1", cancelorder.key_SalesKeyNumber);
                    queryParam[2] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[3] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS);

                    // The cancellation runs first so the detail read that follows reflects the
                    // cancelled state.
                    manager.ExecuteProcedure(_CD_CONTRACT, "API_Set_CancelOrderBySalesKeyNumber"
                        , queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID
                        , _NO_IPADDRESS
                        , this.ToString());

                    StringBuilder query = new StringBuilder();
                    // The same column list and joins as the order-number variant, so both cancel
                    // methods return CancelOrderDetail entries of the same shape.
                    query.AppendLine("	SELECT  										                                                                        ");
                    query.AppendLine("	B.DT_DATE,                                                                                                              ");
                    query.AppendLine("	B.EX_UNIQUE1,                                                                                                           ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                                              ");
                    query.AppendLine("	C.CD_BARCODE,                                                                                                           ");
                    query.AppendLine("	A.NO_QTY,                                                                                                               ");
                    query.AppendLine("	A.NO_PM1,                                                                                                               ");
                    query.AppendLine("	A.NO_PM2,                                                                                                               ");
                    query.AppendLine("	A.NO_PM3,                                                                                                               ");
                    query.AppendLine("	A.NO_PM4                                                                                                                ");
                    query.AppendLine("	FROM T_SALESONLINEDETAIL A                                                                                              ");
                    query.AppendLine("		INNER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                                 ");
                    query.AppendLine("		INNER JOIN T_PRODUCTDETAIL C ON A.CD_CONTRACT = C.CD_CONTRACT AND A.CD_PRODUCT = C.CD_PRODUCT AND A.CD_COLOR = C.CD_COLOR AND A.CD_SIZE = C.CD_SIZE ");
                    // The header is matched on NO_PM1 instead of date and order number; the CD_PM
                    // '0' and CD_OSTATE '15' filters are the same as in the other cancel method.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND B.NO_PM1 = @NO_PM1 and CD_PM = '0'                                              ");
                    query.AppendLine("	AND A.CD_OSTATE IN ('15')                                                                                               ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // No matching row leaves the array null, and null is what the client
                        // receives.
                        if (dt.Rows.Count > 0)
                        {
                            cancelOrderDetail = new CancelOrderDetail[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                cancelOrderDetail[i] = new CancelOrderDetail();
                                cancelOrderDetail[i].OrderDate = dt.Rows[i]["DT_DATE"].ToString();
                                cancelOrderDetail[i].OrderNumber = dt.Rows[i]["EX_UNIQUE1"].ToString();
                                cancelOrderDetail[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                cancelOrderDetail[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                cancelOrderDetail[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                cancelOrderDetail[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                cancelOrderDetail[i].Quantity = Convert.ToInt32(dt.Rows[i]["NO_QTY"]);
                                cancelOrderDetail[i].SalesKeyNumber = dt.Rows[i]["NO_PM1"].ToString();
                                cancelOrderDetail[i].SalesSequence = Convert.ToInt32(dt.Rows[i]["NO_PM2"]);
                                // Success marks an entry as complete, which the catch uses to skip
                                // it when placing an error message.
                                cancelOrderDetail[i].ReturnMessage = "Success";
                            }
                        }
                    }
                }

                return cancelOrderDetail;

            }
            catch (Exception ex)
            {
                // An early failure still returns one entry, blank except for the message set just
                // below.
                if (cancelOrderDetail == null)
                {
                    cancelOrderDetail = new CancelOrderDetail[] { new CancelOrderDetail() };
                }

                // The first entry without a message takes the error text and the loop stops there.
                foreach (CancelOrderDetail orderDetail in cancelOrderDetail)
                {
                    if (orderDetail.ReturnMessage == null || orderDetail.ReturnMessage == "")
                    {
                        orderDetail.ReturnMessage = ex.Message;
                        break;
                    }
                }

                return cancelOrderDetail;
            }

        }


        /// <summary>
        /// 입고 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Warehousing Information [입고 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public Warehousing[] Get_WarehousingList(String nec_WarehousDateFrom, String nec_WarehouseDateTo, String nec_WarehouseCode)
        {
            // The result stays null unless rows are found, so an empty search returns null rather
            // than an empty array.
            Warehousing[] warehousing = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // Both ends of the range must normalize to yyyyMMdd; each failure names its own
                // parameter, and the from-date is checked first.
                String DT_FROM = ValidateDateValue(nec_WarehousDateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_WarehousDateFrom");
                }

                String DT_TO = ValidateDateValue(nec_WarehouseDateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_WarehouseDateTo");
                }

                // A warehouse code is required because the query filters on it; an empty value
                // reports "nec_WarehouseCode".
                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                using (DataManager manager = new DataManager())
                {
                    // Six parameters; the query uses the first four, while @CD_USER and
                    // @NO_IPADDRESS are sent in the same shape as every other call here.
                    SqlParameter[] queryParam = new SqlParameter[6];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT",    _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM",        DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO",          DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP",  nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@CD_USER",        _APIHeader.USERID);
                    queryParam[5] = new SqlParameter("@NO_IPADDRESS",   _NO_IPADDRESS);

                    StringBuilder query = new StringBuilder();

                    // Groups the T_IP rows by date, supplier, slip, warehouse, memo, product,
                    // color, size, barcode, lot and expiration, and sums normal and bad quantities
                    // within each group. Example: two rows of one slip and product with NO_QTYNOR
                    // 4 and 6 come back as a single row with 10.
                    query.AppendLine("	SELECT   									                                ");
                    query.AppendLine("	A.DT_DATE,                                                                  ");
                    query.AppendLine("	A.CD_COMPANYIP,                                                             ");
                    query.AppendLine("	A.NO_IPSLIP,                                                                ");
                    query.AppendLine("	A.CD_WAREHOUSEP,                                                            ");
                    query.AppendLine("	A.NM_MEMO,                                                                  ");
                    query.AppendLine("	A.CD_PRODUCT,                                                               ");
                    query.AppendLine("	A.CD_COLOR,                                                                 ");
                    query.AppendLine("	A.CD_SIZE,                                                                  ");
                    query.AppendLine("	A.CD_BARCODE,                                                               ");
                    query.AppendLine("	A.NM_LOT,                                                                   ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                            ");
                    query.AppendLine("	NO_QTYNOR = SUM(A.NO_QTYNOR),                                               ");
                    query.AppendLine("	NO_QTYBAD = SUM(A.NO_QTYBAD)                                                ");
                    query.AppendLine("	FROM T_IP A                                                                 ");
                    // The warehouse and contract filters use the parameters built above; the
                    // warehouse parameter is the raw input, which the check above proved
                    // non-empty.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.CD_WAREHOUSEP = @CD_WAREHOUSEP     ");
                    // BETWEEN includes both ends, and both bounds are eight-character yyyyMMdd
                    // strings from ValidateDateValue, so a from-date equal to the to-date returns
                    // that single day.
                    query.AppendLine("	AND A.DT_DATE BETWEEN @DT_FROM AND @DT_TO                                   ");
                    // Only T_IP rows whose CD_IP is '0' are summed.
                    query.AppendLine("	AND A.CD_IP = '0'                                                           ");
                    query.AppendLine("	GROUP BY                                                                    ");
                    query.AppendLine("	A.DT_DATE,                                                                  ");
                    query.AppendLine("	A.CD_COMPANYIP,                                                             ");
                    query.AppendLine("	A.NO_IPSLIP,                                                                ");
                    query.AppendLine("	A.CD_WAREHOUSEP,                                                            ");
                    query.AppendLine("	A.NM_MEMO,                                                                  ");
                    query.AppendLine("	A.CD_PRODUCT,                                                               ");
                    query.AppendLine("	A.CD_COLOR,                                                                 ");
                    query.AppendLine("	A.CD_SIZE,                                                                  ");
                    query.AppendLine("	A.CD_BARCODE,                                                               ");
                    query.AppendLine("	A.NM_LOT,                                                                   ");
                    query.AppendLine("	A.DT_EXPIRATION                                                             ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // One Warehousing object per grouped row; with zero rows the method
                        // returns null.
                        if (dt.Rows.Count > 0)
                        {
                            warehousing = new Warehousing[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                warehousing[i] = new Warehousing();
                                warehousing[i].Date = dt.Rows[i]["DT_DATE"].ToString();
                                warehousing[i].CompanyCode = dt.Rows[i]["CD_COMPANYIP"].ToString();
                                // The slip number and both quantity sums go through
                                // Convert.ToInt32, which throws on DBNull or values outside the
                                // int range; the catch turns that into a fault.
                                warehousing[i].SlipNumber = Convert.ToInt32(dt.Rows[i]["NO_IPSLIP"]);
                                warehousing[i].WarehouseCode = dt.Rows[i]["CD_WAREHOUSEP"].ToString();
                                warehousing[i].Memo = dt.Rows[i]["NM_MEMO"].ToString();
                                warehousing[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                warehousing[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                warehousing[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                warehousing[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                warehousing[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                warehousing[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                warehousing[i].NormalQuantity = Convert.ToInt32(dt.Rows[i]["NO_QTYNOR"]);
                                warehousing[i].BadQuantity = Convert.ToInt32(dt.Rows[i]["NO_QTYBAD"]);
                            }
                        }
                    }
                }

                return warehousing;

            }
            catch (Exception ex)
            {
                // Get_ methods rethrow only the message, so the client sees, for example,
                // "nec_WarehouseDateTo" as the fault text, while the original exception type and
                // stack are dropped.
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 백오더 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get BackOrder Information [백오더 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public BackOrder[] Get_BackOrderList(String nec_OrderDateFrom, String nec_OrderDateTo, String nec_WarehouseCode, String opt_OrderNumber)
        {
            // Returns null when nothing matches; any field or database error is rethrown as a
            // fault.
            BackOrder[] backOrder = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // Both dates are required and must normalize to yyyyMMdd before any query runs.
                String DT_FROM = ValidateDateValue(nec_OrderDateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_OrderDateFrom");
                }

                String DT_TO = ValidateDateValue(nec_OrderDateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_OrderDateTo");
                }

                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                // The optional order number is normalized to "" when absent, so the query's CASE
                // expression can treat "no filter" and "empty filter" the same way.
                opt_OrderNumber = ValidateDefaultValue(opt_OrderNumber, "").ToString();

                using (DataManager manager = new DataManager())
                {
                    // Seven parameters including the optional @EX_UNIQUE1, which may be the empty
                    // string.
                    SqlParameter[] queryParam = new SqlParameter[7];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT"         , _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM"             , DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO"               , DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP"       , nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@EX_UNIQUE1"          , opt_OrderNumber);
                    queryParam[5] = new SqlParameter("@CD_USER"             , _APIHeader.USERID);
                    queryParam[6] = new SqlParameter("@NO_IPADDRESS"        , _NO_IPADDRESS); 

                    StringBuilder query = new StringBuilder();

                    // Lists detail lines joined to their order header and to product detail,
                    // returning order, product, receiver and back-order columns for each line.
                    query.AppendLine("	SELECT										                                                                        ");
                    query.AppendLine("	A.DT_CFDATE,                                                                                                            ");
                    query.AppendLine("	B.DT_DATE,                                                                                                              ");
                    query.AppendLine("	B.EX_UNIQUE1,                                                                                                           ");
                    query.AppendLine("	A.NO_PM1,                                                                                                               ");
                    query.AppendLine("	A.NO_PM2,                                                                                                               ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                                              ");
                    query.AppendLine("	C.CD_BARCODE,                                                                                                           ");
                    query.AppendLine("	A.NO_QTY,                                                                                                               ");
                    query.AppendLine("	B.EX_TNAME,                                                                                                             ");
                    query.AppendLine("	B.EX_TADDR,                                                                                                             ");
                    query.AppendLine("	A.CD_CGSTATE,                                                                                                           ");
                    query.AppendLine("	A.YN_OUTDELAY,                                                                                                          ");
                    query.AppendLine("	A.DT_CGDATE                                                                                                             ");
                    query.AppendLine("	FROM T_SALESONLINEDETAIL A                                                                                              ");
                    query.AppendLine("		INNER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                                 ");
                    query.AppendLine("		INNER JOIN T_PRODUCTDETAIL C ON A.CD_CONTRACT = C.CD_CONTRACT AND A.CD_PRODUCT = C.CD_PRODUCT AND A.CD_COLOR = C.CD_COLOR AND A.CD_SIZE = C.CD_SIZE ");
                    // The warehouse is matched against A.CD_WAREHOUSEINOUT and the date range
                    // against the detail line's own DT_DATE; both bounds are inclusive.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.CD_WAREHOUSEINOUT = @CD_WAREHOUSEP AND A.DT_DATE BETWEEN @DT_FROM AND @DT_TO                                                   ");
                    query.AppendLine("		AND A.CD_PM = '0'                                                                                                   ");
                    // A line is listed when YN_OUTDELAY is 'Y' or CD_CGSTATE is one of '40', '50'
                    // or '60'; either condition alone is enough.
                    query.AppendLine("		AND (A.YN_OUTDELAY = 'Y' OR A.CD_CGSTATE IN ('40','50','60'))                                                                                       ");
                    // Optional order-number filter. With @EX_UNIQUE1 empty, the CASE returns
                    // B.EX_UNIQUE1 itself, so every row whose EX_UNIQUE1 is not NULL matches; with
                    // a value such as 'A100', only rows with that order number match. A row whose
                    // EX_UNIQUE1 is NULL never matches, because comparing NULL yields unknown.
                    query.AppendLine("    AND B.EX_UNIQUE1 = CASE ISNULL(@EX_UNIQUE1,'') WHEN '' THEN B.EX_UNIQUE1 ELSE @EX_UNIQUE1 END ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // One BackOrder per row; zero rows return null.
                        if (dt.Rows.Count > 0)
                        {
                            backOrder = new BackOrder[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                backOrder[i] = new BackOrder();
                                backOrder[i].WMSDate = dt.Rows[i]["DT_CFDATE"].ToString();
                                backOrder[i].OrderDate = dt.Rows[i]["DT_DATE"].ToString();
                                backOrder[i].OrderNumber = dt.Rows[i]["EX_UNIQUE1"].ToString();
                                backOrder[i].SalesKeyNumber = dt.Rows[i]["NO_PM1"].ToString();
                                // NO_PM2 and NO_QTY are converted to int and throw on DBNull,
                                // which ends the call with a fault carrying the conversion
                                // message.
                                backOrder[i].SalesSequence = Convert.ToInt32(dt.Rows[i]["NO_PM2"]);
                                backOrder[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                backOrder[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                backOrder[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                backOrder[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                backOrder[i].Quantity = Convert.ToInt32(dt.Rows[i]["NO_QTY"]);
                                backOrder[i].ReceiverName = dt.Rows[i]["EX_TNAME"].ToString();
                                backOrder[i].ReceiverAddress = dt.Rows[i]["EX_TADDR"].ToString();
                                backOrder[i].BackOrderState = dt.Rows[i]["CD_CGSTATE"].ToString();
                                backOrder[i].BackOrderPauseState = dt.Rows[i]["YN_OUTDELAY"].ToString();
                                backOrder[i].BackOrderDate = dt.Rows[i]["DT_CGDATE"].ToString();
                            }
                        }
                    }
                }
               
                return backOrder;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 반품 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Return Information [반품 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public Return[] Get_ReturnList(String nec_ReturnDateFrom, String nec_ReturnDateTo, String nec_WarehouseCode, String opt_OrderNumber)
        {
            // Same pattern as the other list methods: null for no rows, fault for any error.
            Return[] returnResult = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // The return date range is required and normalized like the other date inputs.
                String DT_FROM = ValidateDateValue(nec_ReturnDateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_ReturnDateFrom");
                }

                String DT_TO = ValidateDateValue(nec_ReturnDateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_ReturnDateTo");
                }

                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                // An absent optional order number becomes "" and then means no order filter.
                opt_OrderNumber = ValidateDefaultValue(opt_OrderNumber, "").ToString();

                using (DataManager manager = new DataManager())
                {
                    SqlParameter[] queryParam = new SqlParameter[7];
                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM", DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO", DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@EX_UNIQUE1", opt_OrderNumber);
                    queryParam[5] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[6] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 

                    StringBuilder query = new StringBuilder();

                    // Selects return lines with their slip number and sequence, the originating
                    // sales key, product, lot, quantity and both tracking numbers.
                    query.AppendLine("	SELECT										                                                                        ");
                    query.AppendLine("	A.DT_BPDATE,                                                                                                            ");
                    query.AppendLine("	A.NO_BPNO,                                                                                                              ");
                    query.AppendLine("	A.NO_BPNO2,                                                                                                             ");
                    // The header columns are wrapped in ISNULL because of the outer join below: a
                    // return line without a matching sales header gets "" instead of DBNull, so
                    // the ToString calls in the mapping loop return empty text.
                    query.AppendLine("	DT_DATE = ISNULL(B.DT_DATE,''),                                                                                         ");
                    query.AppendLine("	EX_UNIQUE1 = ISNULL(B.EX_UNIQUE1,''),                                                                                   ");
                    query.AppendLine("	A.NO_PM1,                                                                                                               ");
                    query.AppendLine("	A.NO_PM2,                                                                                                               ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                                              ");
                    query.AppendLine("	A.CD_BARCODE,                                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                                        ");
                    query.AppendLine("	A.NO_QTY,                                                                                                               ");
                    query.AppendLine("	A.NO_TNUM,                                                                                                              ");
                    query.AppendLine("	A.NO_TNUMIN,                                                                                                            ");
                    query.AppendLine("	A.NM_TNAME,                                                                                                             ");
                    query.AppendLine("	A.NM_TADDR                                                                                                              ");
                    query.AppendLine("	FROM T_RETURNONLINE A                                                                                                   ");
                    // LEFT OUTER JOIN keeps return lines even when no T_SALESONLINE row shares
                    // their NO_PM1, unlike the inner joins in the release and back-order queries.
                    query.AppendLine("		LEFT OUTER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                               ");
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.DT_BPDATE BETWEEN @DT_FROM AND @DT_TO AND CD_WAREHOUSEP = @CD_WAREHOUSEP        ");
                    // Both sides are wrapped in ISNULL so that with no filter a return line
                    // lacking an order header still matches: ISNULL(NULL,'') = '' holds. With
                    // @EX_UNIQUE1 set to a value, only lines whose header carries that order
                    // number remain.
                    query.AppendLine("    AND ISNULL(B.EX_UNIQUE1,'') = CASE ISNULL(@EX_UNIQUE1,'') WHEN '' THEN ISNULL(B.EX_UNIQUE1,'') ELSE @EX_UNIQUE1 END ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // One Return per row; zero rows return null.
                        if (dt.Rows.Count > 0)
                        {
                            returnResult = new Return[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                returnResult[i] = new Return();
                                returnResult[i].ReturnDate = dt.Rows[i]["DT_BPDATE"].ToString();
                                // Slip number, slip sequence, sales sequence and quantity are
                                // converted to int and throw on DBNull, ending the call with a
                                // fault.
                                returnResult[i].SlipNumber = Convert.ToInt32(dt.Rows[i]["NO_BPNO"]);
                                returnResult[i].SlipSequence = Convert.ToInt32(dt.Rows[i]["NO_BPNO2"]);
                                returnResult[i].OrderDate = dt.Rows[i]["DT_DATE"].ToString();
                                returnResult[i].OrderNumber = dt.Rows[i]["EX_UNIQUE1"].ToString();
                                returnResult[i].SalesKeyNumber = dt.Rows[i]["NO_PM1"].ToString();
                                returnResult[i].SalesSequence = Convert.ToInt32(dt.Rows[i]["NO_PM2"]);
                                returnResult[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                returnResult[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                returnResult[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                returnResult[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                returnResult[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                returnResult[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                returnResult[i].Quantity = Convert.ToInt32(dt.Rows[i]["NO_QTY"]);
                                returnResult[i].ReleaseTrackingNumber = dt.Rows[i]["NO_TNUM"].ToString();
                                returnResult[i].ReturnTrackingNumber = dt.Rows[i]["NO_TNUMIN"].ToString();
                            }
                        }
                    }
                }
 
                return returnResult;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 배송 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Release Information [배송 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public Release[] Get_ReleaseList(String nec_ReleaseDateFrom, String nec_ReleaseDateTo, String nec_WarehouseCode, String opt_OrderNumber)
        {
            // Null for no matching release rows; errors become faults.
            Release[] release = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // The release date range is required and must normalize to eight digits.
                String DT_FROM = ValidateDateValue(nec_ReleaseDateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_ReleaseDateFrom");
                }

                String DT_TO = ValidateDateValue(nec_ReleaseDateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_ReleaseDateTo");
                }

                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                // The optional order number defaults to "", which the query treats as "no filter".
                opt_OrderNumber = ValidateDefaultValue(opt_OrderNumber, "").ToString();

                using (DataManager manager = new DataManager())
                {
                    SqlParameter[] queryParam = new SqlParameter[7];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM", DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO", DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@EX_UNIQUE1", opt_OrderNumber);
                    queryParam[5] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[6] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 
                    
                    StringBuilder query = new StringBuilder();

                    // Selects release lines with slip number and sequence, the DT_CFDATE value,
                    // order header fields, product, lot, quantity, tracking number and receiver.
                    query.AppendLine("	SELECT										                                                                        ");
                    query.AppendLine("	A.DT_CHDATE,                                                                                                            ");
                    query.AppendLine("	A.NO_CHNO,                                                                                                              ");
                    query.AppendLine("	A.NO_CHNO2,                                                                                                             ");
                    query.AppendLine("	A.DT_CFDATE,                                                                                                            ");
                    query.AppendLine("	B.DT_DATE,                                                                                                              ");
                    query.AppendLine("	B.EX_UNIQUE1,                                                                                                           ");
                    query.AppendLine("	A.NO_PM1,                                                                                                               ");
                    query.AppendLine("	A.NO_PM2,                                                                                                               ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                                              ");
                    query.AppendLine("	A.CD_BARCODE,                                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                                        ");
                    query.AppendLine("	A.NO_QTY,                                                                                                               ");
                    query.AppendLine("	A.NO_TNUM,                                                                                                              ");
                    query.AppendLine("	A.NM_TNAME,                                                                                                             ");
                    query.AppendLine("	A.NM_TADDR                                                                                                              ");
                    query.AppendLine("	FROM T_RELEASEONLINE A                                                                                                  ");
                    // INNER JOIN drops any release line without a matching sales header, so every
                    // row returned has an order date and number.
                    query.AppendLine("		INNER JOIN T_SALESONLINE B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1                                 ");
                    // The range is applied to A.DT_CHDATE, the release date, and includes both
                    // ends.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.DT_CHDATE BETWEEN @DT_FROM AND @DT_TO AND CD_WAREHOUSEP = @CD_WAREHOUSEP       ");
                    // With @EX_UNIQUE1 empty, the CASE compares B.EX_UNIQUE1 with itself and every
                    // row whose value is not NULL passes; a non-empty value keeps only that order.
                    query.AppendLine("    AND B.EX_UNIQUE1 = CASE ISNULL(@EX_UNIQUE1,'') WHEN '' THEN B.EX_UNIQUE1 ELSE @EX_UNIQUE1 END ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000
                            , System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID,"", this.ToString()).Tables[0])
                    {
                        // One Release per row; zero rows return null.
                        if (dt.Rows.Count > 0)
                        {
                            release = new Release[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                release[i] = new Release();
                                release[i].ReleaseDate = dt.Rows[i]["DT_CHDATE"].ToString();
                                // Slip number and sequence, sales sequence and quantity are
                                // converted to int, and a DBNull in any of them throws and becomes
                                // a fault.
                                release[i].SlipNumber = Convert.ToInt32(dt.Rows[i]["NO_CHNO"]);
                                release[i].SlipSequence = Convert.ToInt32(dt.Rows[i]["NO_CHNO2"]);
                                release[i].WMSDate = dt.Rows[i]["DT_CFDATE"].ToString();
                                release[i].OrderDate = dt.Rows[i]["DT_DATE"].ToString();
                                release[i].OrderNumber = dt.Rows[i]["EX_UNIQUE1"].ToString();
                                release[i].SalesKeyNumber = dt.Rows[i]["NO_PM1"].ToString();
                                release[i].SalesSequence = Convert.ToInt32(dt.Rows[i]["NO_PM2"]);
                                release[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                release[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                release[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                release[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                release[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                release[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                release[i].Quantity = Convert.ToInt32(dt.Rows[i]["NO_QTY"]);
                                release[i].TrackingNumber = dt.Rows[i]["NO_TNUM"].ToString();
                                release[i].ReceiverName = dt.Rows[i]["NM_TNAME"].ToString();
                                release[i].ReceiverAddress = dt.Rows[i]["NM_TADDR"].ToString();
                            }
                        }
                    }
                }

                return release;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            
        }

        /// <summary>
        /// 상품재고 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Product Stock Information [상품재고 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public ProductStock[] Get_ProductStockList(String nec_Date, String nec_WarehouseCode, String nec_ProductCode)
        {
            // Null for no stock rows; errors become faults.
            ProductStock[] productStock = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // The date is required and must normalize to yyyyMMdd; it becomes the cut-off for
                // the daily rows subtracted in the query.
                String DT_DATE = ValidateDateValue(nec_Date);
                if (DT_DATE == "")
                {
                    throw new Exception("nec_Date");
                }

                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                // A product code is required, so the result is limited to one product with all its
                // colors, sizes and lots.
                String CD_PRODUCT = ValidateDefaultValue(nec_ProductCode, "").ToString();
                if (CD_PRODUCT == "")
                {
                    throw new Exception("nec_ProductCode");
                }
                

                using (DataManager manager = new DataManager())
                {
                    // Six parameters; the query uses @CD_CONTRACT, @DT_DATE, @CD_WAREHOUSEP and
                    // @CD_PRODUCT.
                    SqlParameter[] queryParam = new SqlParameter[6];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_DATE", DT_DATE);
                    queryParam[2] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[3] = new SqlParameter("@CD_PRODUCT", nec_ProductCode);
                    queryParam[4] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[5] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 

                    StringBuilder query = new StringBuilder();

                    // The outer select sums across warehouse types: NO_JQTY and NO_SQTY are totals
                    // over every type, while NO_NOR to NO_USR each hold one type's net quantity.
                    // Example: NOR has 70 total and 15 in NO_SQTY, BAD has 10 and 0; the row
                    // returns NO_JQTY 80, NO_NOR 55 and NO_BAD 10.
                    query.AppendLine("	SELECT										                                                                        ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.NM_LOT,                                                                                                             ");
                    query.AppendLine("	PVT.DT_EXPIRATION,                                                                                                      ");
                    query.AppendLine("	NO_JQTY = SUM(PVT.NO_JQTY),                                                                                             ");
                    query.AppendLine("	NO_SQTY = SUM(PVT.NO_SQTY),                                                                                             ");
                    // ISNULL is needed because the pivot leaves a type column NULL on rows that
                    // came from another type; without it a product present in only one type would
                    // sum to NULL elsewhere.
                    query.AppendLine("	NO_NOR = SUM(ISNULL(PVT.NOR,0)),                                                                                        ");
                    query.AppendLine("	NO_BAD = SUM(ISNULL(PVT.BAD,0)),                                                                                        ");
                    query.AppendLine("	NO_RET = SUM(ISNULL(PVT.RET,0)),                                                                                        ");
                    query.AppendLine("	NO_SAM = SUM(ISNULL(PVT.SAM,0)),                                                                                        ");
                    query.AppendLine("	NO_USR = SUM(ISNULL(PVT.USR,0))                                                                                         ");
                    query.AppendLine("	FROM                                                                                                                    ");
                    query.AppendLine("	(                                                                                                                       ");
                    query.AppendLine("	                                                                                                                        ");
                    // The middle level nets the two inner branches per product, color, size,
                    // barcode, lot, expiration and warehouse type, computing NO_AVQTY as summed
                    // NO_JQTY minus summed NO_SQTY; the inner NO_AVQTY values are not used.
                    // Example: current 100 and 20 plus later daily -30 and -5 gives NO_JQTY 70,
                    // NO_SQTY 15 and NO_AVQTY 55.
                    query.AppendLine("		SELECT                                                                                                              ");
                    query.AppendLine("		A.CD_PRODUCT,                                                                                                       ");
                    query.AppendLine("		A.CD_COLOR,                                                                                                         ");
                    query.AppendLine("		A.CD_SIZE,                                                                                                          ");
                    query.AppendLine("		A.CD_BARCODE,                                                                                                       ");
                    query.AppendLine("		A.NM_LOT,                                                                                                           ");
                    query.AppendLine("		A.DT_EXPIRATION,                                                                                                    ");
                    query.AppendLine("		A.CD_WAREHOUSETYPE,                                                                                                 ");
                    query.AppendLine("		NO_JQTY = SUM(A.NO_JQTY),                                                                                           ");
                    query.AppendLine("		NO_SQTY = SUM(A.NO_SQTY),                                                                                           ");
                    query.AppendLine("		NO_AVQTY = SUM(A.NO_JQTY) - SUM(A.NO_SQTY)                                                                          ");
                    query.AppendLine("		FROM                                                                                                                ");
                    query.AppendLine("		(                                                                                                                   ");
                    // First branch: current totals from T_STOCKNOW for the chosen warehouse and
                    // product, grouped by warehouse type through the location table.
                    query.AppendLine("			SELECT                                                                                                          ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE,                                                                                             ");
                    query.AppendLine("			NO_JQTY = SUM(A.NO_JQTY),                                                                                       ");
                    query.AppendLine("			NO_SQTY = SUM(A.NO_SQTY),                                                                                       ");
                    query.AppendLine("			NO_AVQTY = SUM(A.NO_JQTY)                                                                                       ");
                    query.AppendLine("			FROM T_STOCKNOW A                                                                                               ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL              ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP              ");
                    query.AppendLine("				INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE                                  ");
                    // The warehouse filter goes through T_WAREHOUSEL to T_WAREHOUSEP, so stock
                    // held in every location of the requested warehouse is included.
                    query.AppendLine("			WHERE A.CD_CONTRACT = @CD_CONTRACT AND C.CD_WAREHOUSEP = @CD_WAREHOUSEP AND A.CD_PRODUCT = @CD_PRODUCT                                                                ");
                    // Only locations and warehouses flagged YN_USE 'Y', and locations flagged
                    // YN_STOCK 'Y', contribute to the figures.
                    query.AppendLine("			AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                          ");
                    query.AppendLine("			GROUP BY                                                                                                        ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE                                                                                              ");
                    query.AppendLine("			                                                                                                                ");
                    // UNION ALL keeps duplicate rows between the branches, so equal figures from
                    // the current and daily sides are both counted in the middle-level sums.
                    query.AppendLine("			UNION ALL                                                                                                       ");
                    query.AppendLine("			                                                                                                                ");
                    // Second branch: daily movements dated after @DT_DATE, negated with * -1 so
                    // that adding them to the current totals removes everything recorded after
                    // that date.
                    query.AppendLine("			SELECT                                                                                                          ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE,                                                                                             ");
                    query.AppendLine("			NO_JQTY = SUM(A.NO_DJQTY) * -1,                                                                                 ");
                    query.AppendLine("			NO_SQTY = SUM(A.NO_DSQTY) * -1,                                                                                 ");
                    query.AppendLine("			NO_AVQTY = (SUM(A.NO_DJQTY) - SUM(A.NO_DSQTY)) * -1                                                             ");
                    query.AppendLine("			FROM T_STOCKDAILY A                                                                                             ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL              ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP              ");
                    query.AppendLine("				INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE                                        ");
                    // DT_DATE > @DT_DATE is strict, so movements on the requested day itself stay
                    // in the figures and only later days are subtracted.
                    query.AppendLine("			WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.DT_DATE > @DT_DATE AND C.CD_WAREHOUSEP = @CD_WAREHOUSEP AND A.CD_PRODUCT = @CD_PRODUCT                                          ");
                    query.AppendLine("			AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                          ");
                    query.AppendLine("			GROUP BY                                                                                                        ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE	                                                                                            ");
                    query.AppendLine("		) A                                                                                                                 ");
                    query.AppendLine("		GROUP BY                                                                                                            ");
                    query.AppendLine("		A.CD_PRODUCT,                                                                                                       ");
                    query.AppendLine("		A.CD_COLOR,                                                                                                         ");
                    query.AppendLine("		A.CD_SIZE,                                                                                                          ");
                    query.AppendLine("		A.CD_BARCODE,                                                                                                       ");
                    query.AppendLine("		A.NM_LOT,                                                                                                           ");
                    query.AppendLine("		A.DT_EXPIRATION,                                                                                                    ");
                    query.AppendLine("		A.CD_WAREHOUSETYPE	                                                                                                ");
                    query.AppendLine("	) A                                                                                                                     ");
                    // PIVOT spreads NO_AVQTY into columns NOR, BAD, RET, SAM and USR by
                    // CD_WAREHOUSETYPE. Its implicit grouping keeps NO_JQTY and NO_SQTY as
                    // grouping columns, so one product can produce several pivot rows; the outer
                    // GROUP BY merges them. A type value outside these five fills no column,
                    // though its NO_JQTY still counts in the totals.
                    query.AppendLine("	PIVOT                                                                                                                   ");
                    query.AppendLine("	(                                                                                                                       ");
                    query.AppendLine("		SUM(NO_AVQTY)                                                                                                       ");
                    query.AppendLine("		FOR CD_WAREHOUSETYPE IN (NOR, BAD, RET, SAM, USR)                                                                   ");
                    query.AppendLine("	) AS PVT                                                                                                                ");
                    query.AppendLine("	                                                                                                                        ");
                    query.AppendLine("	GROUP BY                                                                                                                ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.NM_LOT,                                                                                                             ");
                    query.AppendLine("	PVT.DT_EXPIRATION                                                                                                       ");
                    // Rows are ordered by product, color, size and barcode, then expiration before
                    // lot.
                    query.AppendLine("	ORDER BY                                                                                                                ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.DT_EXPIRATION,                                                                                                      ");
                    query.AppendLine("	PVT.NM_LOT                                                                                                              ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // One ProductStock per product, color, size, barcode, lot and expiration
                        // row; zero rows return null.
                        if (dt.Rows.Count > 0)
                        {
                            productStock = new ProductStock[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                productStock[i] = new ProductStock();
                                productStock[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                productStock[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                productStock[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                productStock[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                productStock[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                productStock[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                // QuantityTotal is the NO_JQTY total over all types, while
                                // QuantityAvailable is the NOR column only, so the two differ
                                // whenever other types hold stock or NO_SQTY is non-zero.
                                productStock[i].QuantityTotal = Convert.ToInt32(dt.Rows[i]["NO_JQTY"]);
                                productStock[i].QuantityAvailable = Convert.ToInt32(dt.Rows[i]["NO_NOR"]);
                                // The remaining pivot columns map one to one: BAD, RET, SAM and
                                // USR become QuantityBad, QuantityReturn, QuantitySample and
                                // QuantityETC.
                                productStock[i].QuantityBad = Convert.ToInt32(dt.Rows[i]["NO_BAD"]);
                                productStock[i].QuantityReturn = Convert.ToInt32(dt.Rows[i]["NO_RET"]);
                                productStock[i].QuantitySample = Convert.ToInt32(dt.Rows[i]["NO_SAM"]);
                                productStock[i].QuantityETC = Convert.ToInt32(dt.Rows[i]["NO_USR"]);
                            }
                        }
                    }

                }
                return productStock;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }


        /// <summary>
        /// 창고재고 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Warehouse Stock Information [창고재고 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public WarehouseStock Get_WarehouseStockList(String nec_Date, String nec_WarehouseCode)
        {
            // The result is a single wrapper object, left null when the warehouse has no stock
            // rows.
            WarehouseStock warehouseStock = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // The date is required; it is the cut-off after which daily movements are
                // subtracted from current stock.
                String DT_DATE = ValidateDateValue(nec_Date);
                if (DT_DATE == "")
                {
                    throw new Exception("nec_Date");
                }

                // Only the warehouse is required here, so every product stocked there is returned.
                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                using (DataManager manager = new DataManager())
                {
                    // Five parameters; there is no product parameter because this query covers the
                    // whole warehouse.
                    SqlParameter[] queryParam = new SqlParameter[5];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_DATE", DT_DATE);
                    queryParam[2] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[3] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[4] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 

                    StringBuilder query = new StringBuilder();

                    // Same three-level calculation as the product stock query (current totals,
                    // minus later daily movements, pivoted by warehouse type), without the product
                    // filter.
                    query.AppendLine("	SELECT										                                                                        ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.NM_LOT,                                                                                                             ");
                    query.AppendLine("	PVT.DT_EXPIRATION,                                                                                                      ");
                    query.AppendLine("	NO_JQTY = SUM(PVT.NO_JQTY),                                                                                             ");
                    query.AppendLine("	NO_SQTY = SUM(PVT.NO_SQTY),                                                                                             ");
                    query.AppendLine("	NO_NOR = SUM(ISNULL(PVT.NOR,0)),                                                                                        ");
                    query.AppendLine("	NO_BAD = SUM(ISNULL(PVT.BAD,0)),                                                                                        ");
                    query.AppendLine("	NO_RET = SUM(ISNULL(PVT.RET,0)),                                                                                        ");
                    query.AppendLine("	NO_SAM = SUM(ISNULL(PVT.SAM,0)),                                                                                        ");
                    query.AppendLine("	NO_USR = SUM(ISNULL(PVT.USR,0))                                                                                         ");
                    query.AppendLine("	FROM                                                                                                                    ");
                    query.AppendLine("	(                                                                                                                       ");
                    query.AppendLine("	                                                                                                                        ");
                    query.AppendLine("		SELECT                                                                                                              ");
                    query.AppendLine("		A.CD_PRODUCT,                                                                                                       ");
                    query.AppendLine("		A.CD_COLOR,                                                                                                         ");
                    query.AppendLine("		A.CD_SIZE,                                                                                                          ");
                    query.AppendLine("		A.CD_BARCODE,                                                                                                       ");
                    query.AppendLine("		A.NM_LOT,                                                                                                           ");
                    query.AppendLine("		A.DT_EXPIRATION,                                                                                                    ");
                    query.AppendLine("		A.CD_WAREHOUSETYPE,                                                                                                 ");
                    query.AppendLine("		NO_JQTY = SUM(A.NO_JQTY),                                                                                           ");
                    query.AppendLine("		NO_SQTY = SUM(A.NO_SQTY),                                                                                           ");
                    query.AppendLine("		NO_AVQTY = SUM(A.NO_JQTY) - SUM(A.NO_SQTY)                                                                          ");
                    query.AppendLine("		FROM                                                                                                                ");
                    query.AppendLine("		(                                                                                                                   ");
                    query.AppendLine("			SELECT                                                                                                          ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE,                                                                                             ");
                    query.AppendLine("			NO_JQTY = SUM(A.NO_JQTY),                                                                                       ");
                    query.AppendLine("			NO_SQTY = SUM(A.NO_SQTY),                                                                                       ");
                    query.AppendLine("			NO_AVQTY = SUM(A.NO_JQTY)                                                                                       ");
                    query.AppendLine("			FROM T_STOCKNOW A                                                                                               ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL              ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP              ");
                    query.AppendLine("				INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE         ");
                    // The current-stock branch is limited to contract, warehouse and the active
                    // location and warehouse flags that follow.
                    query.AppendLine("			WHERE A.CD_CONTRACT = @CD_CONTRACT AND C.CD_WAREHOUSEP = @CD_WAREHOUSEP                                                        ");
                    query.AppendLine("			AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                          ");
                    query.AppendLine("			GROUP BY                                                                                                        ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE                                                                                              ");
                    query.AppendLine("			                                                                                                                ");
                    query.AppendLine("			UNION ALL                                                                                                       ");
                    query.AppendLine("			                                                                                                                ");
                    query.AppendLine("			SELECT                                                                                                          ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE,                                                                                             ");
                    query.AppendLine("			NO_JQTY = SUM(A.NO_DJQTY) * -1,                                                                                 ");
                    query.AppendLine("			NO_SQTY = SUM(A.NO_DSQTY) * -1,                                                                                 ");
                    query.AppendLine("			NO_AVQTY = (SUM(A.NO_DJQTY) - SUM(A.NO_DSQTY)) * -1                                                             ");
                    query.AppendLine("			FROM T_STOCKDAILY A                                                                                             ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL              ");
                    query.AppendLine("				INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP              ");
                    query.AppendLine("				INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE         ");
                    // The daily branch subtracts only movements dated strictly after @DT_DATE,
                    // keeping those of the requested day.
                    query.AppendLine("			WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.DT_DATE > @DT_DATE AND C.CD_WAREHOUSEP = @CD_WAREHOUSEP                               ");
                    query.AppendLine("			AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                          ");
                    query.AppendLine("			GROUP BY                                                                                                        ");
                    query.AppendLine("			A.CD_PRODUCT,                                                                                                   ");
                    query.AppendLine("			A.CD_COLOR,                                                                                                     ");
                    query.AppendLine("			A.CD_SIZE,                                                                                                      ");
                    query.AppendLine("			D.CD_BARCODE,                                                                                                   ");
                    query.AppendLine("			A.NM_LOT,                                                                                                       ");
                    query.AppendLine("			A.DT_EXPIRATION,                                                                                                ");
                    query.AppendLine("			B.CD_WAREHOUSETYPE	                                                                                            ");
                    query.AppendLine("		) A                                                                                                                 ");
                    query.AppendLine("		GROUP BY                                                                                                            ");
                    query.AppendLine("		A.CD_PRODUCT,                                                                                                       ");
                    query.AppendLine("		A.CD_COLOR,                                                                                                         ");
                    query.AppendLine("		A.CD_SIZE,                                                                                                          ");
                    query.AppendLine("		A.CD_BARCODE,                                                                                                       ");
                    query.AppendLine("		A.NM_LOT,                                                                                                           ");
                    query.AppendLine("		A.DT_EXPIRATION,                                                                                                    ");
                    query.AppendLine("		A.CD_WAREHOUSETYPE	                                                                                                ");
                    query.AppendLine("	) A                                                                                                                     ");
                    // The pivot turns the five CD_WAREHOUSETYPE values into columns; its implicit
                    // grouping on NO_JQTY and NO_SQTY is what the following outer GROUP BY
                    // collapses.
                    query.AppendLine("	PIVOT                                                                                                                   ");
                    query.AppendLine("	(                                                                                                                       ");
                    query.AppendLine("		SUM(NO_AVQTY)                                                                                                       ");
                    query.AppendLine("		FOR CD_WAREHOUSETYPE IN (NOR, BAD, RET, SAM, USR)                                                                   ");
                    query.AppendLine("	) AS PVT                                                                                                                ");
                    query.AppendLine("	                                                                                                                        ");
                    query.AppendLine("	GROUP BY                                                                                                                ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.NM_LOT,                                                                                                             ");
                    query.AppendLine("	PVT.DT_EXPIRATION                                                                                                       ");
                    query.AppendLine("	ORDER BY                                                                                                                ");
                    query.AppendLine("	PVT.CD_PRODUCT,                                                                                                         ");
                    query.AppendLine("	PVT.CD_COLOR,                                                                                                           ");
                    query.AppendLine("	PVT.CD_SIZE,                                                                                                            ");
                    query.AppendLine("	PVT.CD_BARCODE,                                                                                                         ");
                    query.AppendLine("	PVT.DT_EXPIRATION,                                                                                                      ");
                    query.AppendLine("	PVT.NM_LOT                                                                                                              ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // The wrapper and its array are created only when at least one row exists,
                        // so an empty warehouse gives null rather than a wrapper with an empty
                        // list.
                        if (dt.Rows.Count > 0)
                        {
                            warehouseStock = new WarehouseStock();
                            // ProductQuantity is sized from the row count, giving one ProductStock
                            // per product, color, size, barcode, lot and expiration.
                            warehouseStock.ProductQuantity = new ProductStock[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                warehouseStock.ProductQuantity[i] = new ProductStock();
                                warehouseStock.ProductQuantity[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                warehouseStock.ProductQuantity[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                warehouseStock.ProductQuantity[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                warehouseStock.ProductQuantity[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                warehouseStock.ProductQuantity[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                warehouseStock.ProductQuantity[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                // Total comes from the NO_JQTY sum over every type and available
                                // from the NOR column alone, as in the product stock method; any
                                // of the six conversions throws on DBNull or overflow.
                                warehouseStock.ProductQuantity[i].QuantityTotal = Convert.ToInt32(dt.Rows[i]["NO_JQTY"]);
                                warehouseStock.ProductQuantity[i].QuantityAvailable = Convert.ToInt32(dt.Rows[i]["NO_NOR"]);
                                warehouseStock.ProductQuantity[i].QuantityBad = Convert.ToInt32(dt.Rows[i]["NO_BAD"]);
                                warehouseStock.ProductQuantity[i].QuantityReturn = Convert.ToInt32(dt.Rows[i]["NO_RET"]);
                                warehouseStock.ProductQuantity[i].QuantitySample = Convert.ToInt32(dt.Rows[i]["NO_SAM"]);
                                warehouseStock.ProductQuantity[i].QuantityETC = Convert.ToInt32(dt.Rows[i]["NO_USR"]);
                            }
                        }
                    }
                }
                // Returns the wrapper, or null when no stock rows were found.
                return warehouseStock;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 상품수불 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Product Stock History Information [상품수불 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public ProductHistory[] Get_ProductHistoryList(String nec_DateFrom, String nec_DateTo, String nec_WarehouseCode, String nec_ProductCode)
        {
            // Null for no movement rows; errors become faults.
            ProductHistory[] productHistory = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // Both range ends are required and normalized to yyyyMMdd.
                String DT_FROM = ValidateDateValue(nec_DateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_DateFrom");
                }

                String DT_TO = ValidateDateValue(nec_DateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_DateTo");
                }

                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }

                // A product code is required, limiting the history to one product across its
                // colors, sizes and lots.
                String CD_PRODUCT = ValidateDefaultValue(nec_ProductCode, "").ToString();
                if (CD_PRODUCT == "")
                {
                    throw new Exception("nec_ProductCode");
                }


                using (DataManager manager = new DataManager())
                {
                    // Seven parameters; the query uses everything except @CD_USER and
                    // @NO_IPADDRESS.
                    SqlParameter[] queryParam = new SqlParameter[7];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM", DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO", DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@CD_PRODUCT", nec_ProductCode);
                    queryParam[5] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[6] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 

                    
                    StringBuilder query = new StringBuilder();

                    // Sums the five daily movement columns over the date range for each product,
                    // color, size, barcode, lot and expiration. Example: daily NO_IP0QTY values 5
                    // and 7 within the range return 12.
                    query.AppendLine("	SELECT    									                                                            ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                        ");
                    query.AppendLine("	NO_IP0QTY = SUM(NO_IP0QTY),                                                                             ");
                    query.AppendLine("	NO_IP1QTY = SUM(NO_IP1QTY),                                                                             ");
                    query.AppendLine("	NO_CH0QTY = SUM(NO_CH0QTY),                                                                             ");
                    query.AppendLine("	NO_CH1QTY = SUM(NO_CH1QTY),                                                                             ");
                    query.AppendLine("	NO_ADJQTY = SUM(NO_ADJQTY)                                                                              ");
                    query.AppendLine("	FROM T_STOCKDAILY A                                                                                     ");
                    query.AppendLine("		INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL                                                     ");
                    query.AppendLine("		INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP                                                     ");
                    query.AppendLine("		INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE   ");
                    // The warehouse is matched on B.CD_WAREHOUSEP, the location's warehouse, which
                    // the join ties to T_WAREHOUSEP.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT AND A.CD_PRODUCT = @CD_PRODUCT AND B.CD_WAREHOUSEP = @CD_WAREHOUSEP                                                 ");
                    // Both bounds are inclusive, so a one-day range returns that day's movements.
                    query.AppendLine("		AND A.DT_DATE BETWEEN @DT_FROM AND @DT_TO                                                                                                           ");
                    // Movements recorded against locations or warehouses not flagged YN_USE 'Y',
                    // or locations not flagged YN_STOCK 'Y', are left out of the sums.
                    query.AppendLine("		AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                                                            ");
                    query.AppendLine("	GROUP BY                                                                                                ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION                                                                                         ");
                    // Same order as the stock queries: expiration sorts before lot within each
                    // product variant.
                    query.AppendLine("	ORDER BY                                                                                                ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                        ");
                    query.AppendLine("	A.NM_LOT                                                                                                ");

                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // One ProductHistory per grouped row; zero rows return null.
                        if (dt.Rows.Count > 0)
                        {
                            productHistory = new ProductHistory[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                productHistory[i] = new ProductHistory();
                                productHistory[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                productHistory[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                productHistory[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                productHistory[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                productHistory[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                productHistory[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                // The five sums map in order to WarehousingQuantityIn,
                                // WarehousingQuantityOut, ReleaseQuantity, ReturnQuantity and
                                // AdjustQuantity, each through Convert.ToInt32, which throws on
                                // DBNull or overflow.
                                productHistory[i].WarehousingQuantityIn = Convert.ToInt32(dt.Rows[i]["NO_IP0QTY"]);
                                productHistory[i].WarehousingQuantityOut = Convert.ToInt32(dt.Rows[i]["NO_IP1QTY"]);
                                productHistory[i].ReleaseQuantity = Convert.ToInt32(dt.Rows[i]["NO_CH0QTY"]);
                                productHistory[i].ReturnQuantity = Convert.ToInt32(dt.Rows[i]["NO_CH1QTY"]);
                                productHistory[i].AdjustQuantity = Convert.ToInt32(dt.Rows[i]["NO_ADJQTY"]);
                            }
                        }
                    }

                }
                return productHistory;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


        }

        /// <summary>
        /// 창고수불 정보를 송수신 합니다.
        /// </summary>
        [WebMethod(Description = "Get Warehouse Stock History Information [창고수불 수신]", EnableSession = false), SoapHeader("_APIHeader")]
        public WarehouseHistory Get_WarehouseHistoryList(String nec_DateFrom, String nec_DateTo, String nec_WarehouseCode)
        {
            // A single wrapper object, left null when the range has no movements.
            WarehouseHistory warehouseHistory = null;
            String errorHeader = CheckAPIHeader();

            if (errorHeader != "")
            {
                throw new Exception("Header Information");
            }

            try
            {
                // Both dates must normalize to eight digits; the from-date is checked first, so a
                // request with two bad dates reports only "nec_DateFrom".
                String DT_FROM = ValidateDateValue(nec_DateFrom);
                if (DT_FROM == "")
                {
                    throw new Exception("nec_DateFrom");
                }

                String DT_TO = ValidateDateValue(nec_DateTo);
                if (DT_TO == "")
                {
                    throw new Exception("nec_DateTo");
                }

                // Only the warehouse is required, so the history covers every product stored
                // there.
                String CD_WAREHOUSEP = ValidateDefaultValue(nec_WarehouseCode, "").ToString();
                if (CD_WAREHOUSEP == "")
                {
                    throw new Exception("nec_WarehouseCode");
                }



                using (DataManager manager = new DataManager())
                {
                    // Six parameters; there is no product parameter because the query spans the
                    // whole warehouse.
                    SqlParameter[] queryParam = new SqlParameter[6];

                    queryParam[0] = new SqlParameter("@CD_CONTRACT", _CD_CONTRACT);
                    queryParam[1] = new SqlParameter("@DT_FROM", DT_FROM);
                    queryParam[2] = new SqlParameter("@DT_TO", DT_TO);
                    queryParam[3] = new SqlParameter("@CD_WAREHOUSEP", nec_WarehouseCode);
                    queryParam[4] = new SqlParameter("@CD_USER", _APIHeader.USERID);
                    queryParam[5] = new SqlParameter("@NO_IPADDRESS", _NO_IPADDRESS); 


                    StringBuilder query = new StringBuilder();

                    // Same daily-movement sums as the product history query, grouped per product
                    // variant, lot and expiration, without a product filter.
                    query.AppendLine("	SELECT    									                                                            ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                        ");
                    query.AppendLine("	NO_IP0QTY = SUM(NO_IP0QTY),                                                                             ");
                    query.AppendLine("	NO_IP1QTY = SUM(NO_IP1QTY),                                                                             ");
                    query.AppendLine("	NO_CH0QTY = SUM(NO_CH0QTY),                                                                             ");
                    query.AppendLine("	NO_CH1QTY = SUM(NO_CH1QTY),                                                                             ");
                    query.AppendLine("	NO_ADJQTY = SUM(NO_ADJQTY)                                                                              ");
                    query.AppendLine("	FROM T_STOCKDAILY A                                                                                     ");
                    query.AppendLine("		INNER JOIN T_WAREHOUSEL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_WAREHOUSEL = B.CD_WAREHOUSEL                                                     ");
                    query.AppendLine("		INNER JOIN T_WAREHOUSEP C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_WAREHOUSEP = C.CD_WAREHOUSEP                                                     ");
                    query.AppendLine("		INNER JOIN T_PRODUCTDETAIL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_PRODUCT = D.CD_PRODUCT AND A.CD_COLOR = D.CD_COLOR AND A.CD_SIZE = D.CD_SIZE   ");
                    // Contract and warehouse filters only; the date range and the active-location
                    // flags follow on the next lines.
                    query.AppendLine("	WHERE A.CD_CONTRACT = @CD_CONTRACT  AND B.CD_WAREHOUSEP = @CD_WAREHOUSEP                                                  ");
                    query.AppendLine("		AND A.DT_DATE BETWEEN @DT_FROM AND @DT_TO                                                                                                           ");
                    query.AppendLine("		AND B.YN_USE = 'Y' AND C.YN_USE = 'Y' AND B.YN_STOCK = 'Y'                                                                                            ");
                    query.AppendLine("	GROUP BY                                                                                                ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.NM_LOT,                                                                                               ");
                    query.AppendLine("	A.DT_EXPIRATION                                                                                         ");
                    query.AppendLine("	ORDER BY                                                                                                ");
                    query.AppendLine("	A.CD_PRODUCT,                                                                                           ");
                    query.AppendLine("	A.CD_COLOR,                                                                                             ");
                    query.AppendLine("	A.CD_SIZE,                                                                                              ");
                    query.AppendLine("	D.CD_BARCODE,                                                                                           ");
                    query.AppendLine("	A.DT_EXPIRATION,                                                                                        ");
                    query.AppendLine("	A.NM_LOT                                                                                                ");


                    using (DataTable dt = manager.GetDataSetNoEncoding(_CD_CONTRACT, CommandType.Text
                            , query.ToString(), queryParam, 1000, System.Data.IsolationLevel.ReadCommitted, _APIHeader.USERID, "", this.ToString()).Tables[0])
                    {
                        // The wrapper is built only when rows exist, so an empty range gives null
                        // rather than a wrapper with an empty list.
                        if (dt.Rows.Count > 0)
                        {
                            warehouseHistory = new WarehouseHistory();
                            // ProductQuantity holds one ProductHistory per grouped row, filled in
                            // query order.
                            warehouseHistory.ProductQuantity = new ProductHistory[dt.Rows.Count];

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                warehouseHistory.ProductQuantity[i] = new ProductHistory();
                                warehouseHistory.ProductQuantity[i].ProductCode = dt.Rows[i]["CD_PRODUCT"].ToString();
                                warehouseHistory.ProductQuantity[i].ColorCode = dt.Rows[i]["CD_COLOR"].ToString();
                                warehouseHistory.ProductQuantity[i].SizeCode = dt.Rows[i]["CD_SIZE"].ToString();
                                warehouseHistory.ProductQuantity[i].BarCode = dt.Rows[i]["CD_BARCODE"].ToString();
                                warehouseHistory.ProductQuantity[i].LotNumber = dt.Rows[i]["NM_LOT"].ToString();
                                warehouseHistory.ProductQuantity[i].ExpirationDate = dt.Rows[i]["DT_EXPIRATION"].ToString();
                                // The mapping is the same as in the product history method; a
                                // DBNull in any sum makes Convert.ToInt32 throw and the call ends
                                // with a fault.
                                warehouseHistory.ProductQuantity[i].WarehousingQuantityIn = Convert.ToInt32(dt.Rows[i]["NO_IP0QTY"]);
                                warehouseHistory.ProductQuantity[i].WarehousingQuantityOut = Convert.ToInt32(dt.Rows[i]["NO_IP1QTY"]);
                                warehouseHistory.ProductQuantity[i].ReleaseQuantity = Convert.ToInt32(dt.Rows[i]["NO_CH0QTY"]);
                                warehouseHistory.ProductQuantity[i].ReturnQuantity = Convert.ToInt32(dt.Rows[i]["NO_CH1QTY"]);
                                warehouseHistory.ProductQuantity[i].AdjustQuantity = Convert.ToInt32(dt.Rows[i]["NO_ADJQTY"]);
                            }
                        }
                    }
                    
                }
                return warehouseHistory;

            }
            catch (Exception ex)
            {
                // The rethrow keeps only the message text, matching the other Get_ methods, so a
                // missing field reaches the client as a fault named after that field.
                throw new Exception(ex.Message);
            }
        }
    }
}
