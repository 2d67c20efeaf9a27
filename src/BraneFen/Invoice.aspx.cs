/*
 * Receives a URL-encoded JSON batch of invoice records and follows the same flow as the partner
 * page. It decodes the body, turns nulls into empty strings, deserializes it, checks the key once,
 * logs the request with the key masked, saves each record through DataProc_Invoice, and builds one
 * result per record. The results are summarized in the shape chosen by YN_LASTSEND and recorded on
 * the same log row. The whole handler sits inside try/finally: an error outside the per-record
 * block replaces the JSON reply with the exception message, and Response.End runs on every path.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;

using MIVOTO.WebService.EDI.OpenAPI.Classes;
using Login = MIVOTO.WebService.EDI.OpenAPI.Classes.Login;

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    public class Invoice : WebBase
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // The posted fields are rebuilt as an encoded string and decoded back, so the
                // whole body is handled as one JSON document.
                String vstrBody = Request.Form.ToString();
                vstrBody = HttpUtility.UrlDecode(vstrBody);

                // Stays -1 unless LoginCheck sets a session; the loop treats any value at or below
                // zero as a failed login.
                int vintLogin_Session = -1;
                string vstrResult = "";
                string vstrReasonMsg = "";

                JsonRequest_DATA_LIST vobjJsonRequest_Data_List = new JsonRequest_DATA_LIST();
                // An empty body writes nothing and goes straight to the finally block.
                if (vstrBody != "")
                {
                    // Every JSON null becomes an empty string, so no field reaches the save step as
                    // a JSON null.
                    vstrBody = CommonFunction.JsonNullToEmpty(vstrBody);
                    // A malformed body or a missing DATA_LIST throws before any logging; the outer
                    // catch then writes the message as the reply.
                    vobjJsonRequest_Data_List = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(vstrBody);

                    JsonResonse_RESULT_LIST vobjJsonResonse_Result_List = new JsonResonse_RESULT_LIST();
                    // Sized to the request so that entry i answers record i.
                    JsonResonse_RESULT[] vobjJsonResonse_Result = new JsonResonse_RESULT[vobjJsonRequest_Data_List.DATA_LIST.Length];

                    Login clsLogin = new Login();
                    clsLogin.LoginCheck(vobjJsonRequest_Data_List.EDI_KEY, out vintLogin_Session, out vstrReasonMsg);

                    // Every occurrence of the key becomes "****" in the logged text. A null or
                    // empty key logs the body as-is, because string.Replace rejects a null or
                    // empty search value.
                    string vstrLogBody = string.IsNullOrEmpty(vobjJsonRequest_Data_List.EDI_KEY) ? vstrBody : vstrBody.Replace(vobjJsonRequest_Data_List.EDI_KEY, "****");
                    // The returned number ties this inbound log entry to the EDI_LOG_UPD call
                    // after the loop.
                    int vintNO_MSG = CommonFunction.EDI_LOG_INS(vintLogin_Session, "Orbis INVOICE EDI", "IN", "", vstrLogBody, "", "");

                    DataProc_Invoice clsDp = new DataProc_Invoice();
                    DataProc_Invoice.Data_Invoice vobjData_Invoice;

                    for (int i = 0; i < vobjJsonRequest_Data_List.DATA_LIST.Length; i++)
                    {
                        // Login Session 검사

                        if (vintLogin_Session <= 0)
                        {
                            // Checked per record, so a bad key gives one "N" entry for every
                            // record, each carrying the message from LoginCheck.
                            vstrResult = "N";
                        }
                        else
                        {
                            try
                            {
                                //구조체
                                vobjData_Invoice = new DataProc_Invoice.Data_Invoice();
                                vobjData_Invoice.NO_PAY = vobjJsonRequest_Data_List.DATA_LIST[i].NO_PAY;
                                vobjData_Invoice.NO_INVOICE = vobjJsonRequest_Data_List.DATA_LIST[i].NO_INVOICE;
                                // NO_TNUM is never taken from the request and is always saved
                                // empty.
                                vobjData_Invoice.NO_TNUM = "";
                                // The thirty NM_ETC fields are copied by matching number through
                                // CommonFunction.GetValue with "" as the second argument. Adding a
                                // field means extending JsonRequest_DATA and this list in step.
                                vobjData_Invoice.NM_ETC1 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC1, "");
                                vobjData_Invoice.NM_ETC2 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC2, "");
                                vobjData_Invoice.NM_ETC3 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC3, "");
                                vobjData_Invoice.NM_ETC4 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC4, "");
                                vobjData_Invoice.NM_ETC5 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC5, "");
                                vobjData_Invoice.NM_ETC6 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC6, "");
                                vobjData_Invoice.NM_ETC7 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC7, "");
                                vobjData_Invoice.NM_ETC8 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC8, "");
                                vobjData_Invoice.NM_ETC9 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC9, "");
                                vobjData_Invoice.NM_ETC10 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC10, "");
                                vobjData_Invoice.NM_ETC11 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC11, "");
                                vobjData_Invoice.NM_ETC12 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC12, "");
                                vobjData_Invoice.NM_ETC13 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC13, "");
                                vobjData_Invoice.NM_ETC14 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC14, "");
                                vobjData_Invoice.NM_ETC15 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC15, "");
                                vobjData_Invoice.NM_ETC16 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC16, "");
                                vobjData_Invoice.NM_ETC17 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC17, "");
                                vobjData_Invoice.NM_ETC18 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC18, "");
                                vobjData_Invoice.NM_ETC19 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC19, "");
                                vobjData_Invoice.NM_ETC20 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC20, "");
                                vobjData_Invoice.NM_ETC21 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC21, "");
                                vobjData_Invoice.NM_ETC22 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC22, "");
                                vobjData_Invoice.NM_ETC23 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC23, "");
                                vobjData_Invoice.NM_ETC24 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC24, "");
                                vobjData_Invoice.NM_ETC25 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC25, "");
                                vobjData_Invoice.NM_ETC26 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC26, "");
                                vobjData_Invoice.NM_ETC27 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC27, "");
                                vobjData_Invoice.NM_ETC28 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC28, "");
                                vobjData_Invoice.NM_ETC29 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC29, "");
                                vobjData_Invoice.NM_ETC30 = CommonFunction.GetValue(vobjJsonRequest_Data_List.DATA_LIST[i].NM_ETC30, "");
                                // The save receives the session, the record, the fixed user name
                                // "EDI_USER" and the caller's address; an exception from it is
                                // caught just below.
                                clsDp.Invoice_INS(vintLogin_Session, vobjData_Invoice, "EDI_USER", Request.UserHostAddress);


                                vstrResult = "Y";
                                // Set on success for each record. On a failed login the message
                                // from LoginCheck is kept instead.
                                vstrReasonMsg = "성공";
                            }
                            catch (Exception vException)
                            {
                                // The failure is confined to this record: the loop continues, and
                                // the exception text becomes this entry's NM_ERROR.
                                vstrResult = "N";
                                vstrReasonMsg = vException.Message;
                            }
                        }

                        vobjJsonResonse_Result[i] = new JsonResonse_RESULT();
                        // Payment and invoice numbers are echoed from the request so the caller
                        // can match results to records.
                        vobjJsonResonse_Result[i].NO_PAY = vobjJsonRequest_Data_List.DATA_LIST[i].NO_PAY;
                        vobjJsonResonse_Result[i].NO_INVOICE = vobjJsonRequest_Data_List.DATA_LIST[i].NO_INVOICE;
                        vobjJsonResonse_Result[i].YN_RESULT = vstrResult;
                        vobjJsonResonse_Result[i].NM_ERROR = vstrReasonMsg;
                    }

                    string vstrJSON = "";
                    // Only an exact "Y" returns the overall flag plus the failed entries; any
                    // other value returns the flag and a failure count. Example: 4 records, 0
                    // failures, YN_LASTSEND "N" gives {"YN_RESULT":"Y","NO_FAILCOUNT":"0"}.
                    if (vobjJsonRequest_Data_List.YN_LASTSEND == "Y")
                    {
                        vobjJsonResonse_Result_List.YN_RESULT = vobjJsonResonse_Result.Count(x => x.YN_RESULT == "N") > 0 ? "N" : "Y";
                        vobjJsonResonse_Result_List.RESULT_LIST = vobjJsonResonse_Result.Where(x => x.YN_RESULT == "N").ToArray();

                        vstrJSON = JsonConvert.SerializeObject(vobjJsonResonse_Result_List);
                    }
                    else
                    {
                        JsonResonse_RESULT2 vobjJsonResonse_Result2 = new JsonResonse_RESULT2();
                        vobjJsonResonse_Result2.YN_RESULT = vobjJsonResonse_Result.Count(x => x.YN_RESULT == "N") > 0 ? "N" : "Y";
                        vobjJsonResonse_Result2.NO_FAILCOUNT = vobjJsonResonse_Result.Count(x => x.YN_RESULT == "N").ToString();
                        vstrJSON = JsonConvert.SerializeObject(vobjJsonResonse_Result2);
                    }

                    // Completes the log row opened before the loop with the reply, the record
                    // total and the failed count.
                    CommonFunction.EDI_LOG_UPD(vintLogin_Session, vintNO_MSG, "OUT", vstrJSON, vobjJsonResonse_Result.Length, vobjJsonResonse_Result.Count(x => x.YN_RESULT == "N"));

                    Response.Write(vstrJSON);
                }
            }
            catch (Exception ex)
            {
                // An exception raised before the loop, or while building, logging or writing the
                // reply, becomes the whole response body as plain text. If it happens after
                // EDI_LOG_INS, the log row is left without its outgoing part.
                Response.Write(ex.Message);
            }

            finally
            {
                // Placed in finally so the request is ended after a normal reply, an error message
                // or an empty body alike.
                Response.End();
            }
        }
        /// <summary>
        /// One posted invoice record: payment and invoice numbers plus thirty free fields, all
        /// received as strings.
        /// </summary>
        public class JsonRequest_DATA
        {
            public string NO_PAY;
            public string NO_INVOICE;
            public string NM_ETC1;
            public string NM_ETC2;
            public string NM_ETC3;
            public string NM_ETC4;
            public string NM_ETC5;
            public string NM_ETC6;
            public string NM_ETC7;
            public string NM_ETC8;
            public string NM_ETC9;
            public string NM_ETC10;
            public string NM_ETC11;
            public string NM_ETC12;
            public string NM_ETC13;
            public string NM_ETC14;
            public string NM_ETC15;
            public string NM_ETC16;
            public string NM_ETC17;
            public string NM_ETC18;
            public string NM_ETC19;
            public string NM_ETC20;
            public string NM_ETC21;
            public string NM_ETC22;
            public string NM_ETC23;
            public string NM_ETC24;
            public string NM_ETC25;
            public string NM_ETC26;
            public string NM_ETC27;
            public string NM_ETC28;
            public string NM_ETC29;
            public string NM_ETC30;
        }

        /// <summary>
        /// EDI_KEY authorises the whole batch, and YN_LASTSEND chooses between the two reply
        /// shapes.
        /// </summary>
        public class JsonRequest_DATA_LIST
        {
            public string EDI_KEY;
            public string YN_LASTSEND;
            public JsonRequest_DATA[] DATA_LIST;
        }

        /// <summary>
        /// One entry per request record; NM_ERROR holds the success text, the login message or the
        /// exception text.
        /// </summary>
        public class JsonResonse_RESULT
        {
            public string NO_PAY;
            public string NO_INVOICE;
            public string YN_RESULT;
            public string NM_ERROR;
        }

        /// <summary>
        /// When built by Page_Load, RESULT_LIST contains only the failed entries.
        /// </summary>
        public class JsonResonse_RESULT_LIST
        {
            public string YN_RESULT;
            public JsonResonse_RESULT[] RESULT_LIST;
        }

        /// <summary>
        /// Reply for batches not marked "Y": the overall flag and the failure count as a string.
        /// </summary>
        public class JsonResonse_RESULT2
        {
            public string YN_RESULT;
            public string NO_FAILCOUNT;
        }
    }
}
