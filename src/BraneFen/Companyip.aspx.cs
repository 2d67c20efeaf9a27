/*
 * Receives a URL-encoded JSON batch of trading-partner records, checks the batch key once, logs
 * the request with the key masked, and saves each record through DataProc_Companyip. Every record
 * gets its own result entry. A failed login marks all entries "N" without calling the save. An
 * exception from one save marks only that entry. After the loop, YN_LASTSEND picks one of two JSON
 * summary shapes, the outgoing text is written to the log row opened at the start, and the
 * response is ended.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using System.Web.Services;

using MIVOTO.WebService.EDI.OpenAPI.Classes;
using Login = MIVOTO.WebService.EDI.OpenAPI.Classes.Login;

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    public class Companyip : WebBase
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Request.Form.ToString() rebuilds the posted fields as an encoded string, and the
            // decode turns that back into raw text, which is then handled as a single JSON
            // document.
            String vstrBody = Request.Form.ToString();
            vstrBody = HttpUtility.UrlDecode(vstrBody);

            // The -1 stays unless LoginCheck sets a session; the loop treats any value at or below
            // zero as a failed login.
            int vintLogin_Session = -1;
            string vstrResult = "";
            // LoginCheck fills this with its message. On a failed login nothing overwrites it, so
            // every entry reports that login message.
            string vstrReasonMsg = "";

            JsonRequest_DATA_LIST vobjJsonRequest_Data_List = new JsonRequest_DATA_LIST();
            // An empty body skips logging and output entirely; only Response.End runs, so the
            // caller gets an empty response.
            if (vstrBody != "")
            {
                // JSON nulls are turned into empty strings before deserializing, so fields arrive
                // as "" rather than null.
                vstrBody = CommonFunction.JsonNullToEmpty(vstrBody);
                vobjJsonRequest_Data_List = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(vstrBody);

                JsonResonse_RESULT_LIST vobjJsonResonse_Result_List = new JsonResonse_RESULT_LIST();
                // Sized to the request so that entry i always answers record i.
                JsonResonse_RESULT[] vobjJsonResonse_Result = new JsonResonse_RESULT[vobjJsonRequest_Data_List.DATA_LIST.Length];

                Login clsLogin = new Login();
                clsLogin.LoginCheck(vobjJsonRequest_Data_List.EDI_KEY, out vintLogin_Session, out vstrReasonMsg);

                // Every occurrence of the key in the logged text becomes "****". A null or empty
                // key logs the body unchanged, because string.Replace rejects a null or empty
                // search value.
                string vstrLogBody = string.IsNullOrEmpty(vobjJsonRequest_Data_List.EDI_KEY) ? vstrBody : vstrBody.Replace(vobjJsonRequest_Data_List.EDI_KEY, "****");
                // The number returned here is passed to EDI_LOG_UPD after the loop, so the
                // outgoing JSON is recorded against this same log entry.
                int vintNO_MSG = CommonFunction.EDI_LOG_INS(vintLogin_Session, "Orbis 거래처 EDI", "IN", "", vstrLogBody, "", "");

                DataProc_Companyip clsDp = new DataProc_Companyip();

                DataProc_Companyip.Data_Companyip vobjData_Companyip;

                // Reassigned on every branch of the type mapping, so no value carries over from
                // the previous record.
                string vstrCD_COMPANYIPTYPE = "";

                for (int i = 0; i < vobjJsonRequest_Data_List.DATA_LIST.Length; i++)
                {
                    // Login Session 검사

                    if (vintLogin_Session <= 0)
                    {
                        // The login check sits inside the loop, so a bad key still yields one "N"
                        // entry per record rather than a single error.
                        vstrResult = "N";
                    }
                    else
                    {
                        try
                        {
                            //거래처는 해외지사가 거래처를 가지고 있지 않으므로 ETC는 C(Customer)로 셋팅합니다.

                            if (vobjJsonRequest_Data_List.DATA_LIST[i].CD_COMPANYIPTYPE == "위탁")
                            {
                                vstrCD_COMPANYIPTYPE = "R";
                            }
                            else if (vobjJsonRequest_Data_List.DATA_LIST[i].CD_COMPANYIPTYPE == "사입")
                            {
                                vstrCD_COMPANYIPTYPE = "B";
                            }
                            else
                            {
                                // Only the two exact labels above map to "R" and "B". Any other
                                // text, including an empty string from a JSON null, maps to "C".
                                vstrCD_COMPANYIPTYPE = "C";
                            }


                            //구조체
                            vobjData_Companyip = new DataProc_Companyip.Data_Companyip();
                            vobjData_Companyip.CD_COMPANYIP = vobjJsonRequest_Data_List.DATA_LIST[i].CD_COMPANYIP;
                            vobjData_Companyip.NM_COMPANYIP = vobjJsonRequest_Data_List.DATA_LIST[i].NM_COMPANYIP;
                            vobjData_Companyip.CD_COMPANYIPTYPE = vstrCD_COMPANYIPTYPE;
                            vobjData_Companyip.NM_CONTACTIP = vobjJsonRequest_Data_List.DATA_LIST[i].NM_CONTACTIP;
                            vobjData_Companyip.NO_CONTACTIP = vobjJsonRequest_Data_List.DATA_LIST[i].NO_CONTACTIP;
                            vobjData_Companyip.NO_ZIPIP = vobjJsonRequest_Data_List.DATA_LIST[i].NO_ZIPIP;
                            vobjData_Companyip.NM_ADDRIP = vobjJsonRequest_Data_List.DATA_LIST[i].NM_ADDRIP;
                            // Memo and POS fields are always sent empty, and YN_USE is fixed to
                            // "Y" for every saved record.
                            vobjData_Companyip.NM_MEMO = "";
                            vobjData_Companyip.NM_POSURL = "";
                            vobjData_Companyip.NM_POSID = "";
                            vobjData_Companyip.NM_POSPWD = "";
                            vobjData_Companyip.NM_POSETC1 = "";
                            vobjData_Companyip.NM_POSETC2 = "";
                            vobjData_Companyip.YN_USE = "Y";
                            // The save receives the session, the record, the fixed user name
                            // "EDI_USER" and the caller's address. Anything it throws is caught
                            // below and recorded only against this record.
                            clsDp.Companyip_INS(vintLogin_Session, vobjData_Companyip, "EDI_USER", Request.UserHostAddress);


                            vstrResult = "Y";
                            vstrReasonMsg = "성공";
                        }
                        catch (Exception vException)
                        {
                            vstrResult = "N";
                            vstrReasonMsg = vException.Message;
                        }
                    }

                    // Code and name are echoed from the request so the caller can match each
                    // result to what it sent.
                    vobjJsonResonse_Result[i] = new JsonResonse_RESULT();
                    vobjJsonResonse_Result[i].CD_COMPANYIP = vobjJsonRequest_Data_List.DATA_LIST[i].CD_COMPANYIP;
                    vobjJsonResonse_Result[i].NM_COMPANYIP = vobjJsonRequest_Data_List.DATA_LIST[i].NM_COMPANYIP;
                    vobjJsonResonse_Result[i].YN_RESULT = vstrResult;
                    vobjJsonResonse_Result[i].NM_ERROR = vstrReasonMsg;
                }

                string vstrJSON = "";
                // Only an exact "Y" selects the full form; any other value, including empty,
                // selects the count form. Example: with 5 records and 2 failures, "Y" gives
                // YN_RESULT "N" and a RESULT_LIST with the 2 failed entries. Any other value gives
                // YN_RESULT "N" and NO_FAILCOUNT "2".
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

                // The log row is completed with the response text, the total record count and the
                // failed count.
                CommonFunction.EDI_LOG_UPD(vintLogin_Session, vintNO_MSG, "OUT", vstrJSON, vobjJsonResonse_Result.Length, vobjJsonResonse_Result.Count(x => x.YN_RESULT == "N"));

                Response.Write(vstrJSON);
            }
            // Runs whether or not the body was empty, ending the request after any output.
            Response.End();
        }
        [WebMethod()]
        public static string Receive(string EDI_KEY, JsonRequest_DATA[] DATA_LIST)
        {
            JsonRequest_DATA_LIST vobjJsonRequest_Data_List = new JsonRequest_DATA_LIST();
            vobjJsonRequest_Data_List.EDI_KEY = EDI_KEY;
            vobjJsonRequest_Data_List.DATA_LIST = DATA_LIST;


            JsonResonse_RESULT_LIST vobjJsonResonse_Result_List = new JsonResonse_RESULT_LIST();


            JsonResonse_RESULT[] vobjJsonResonse_Result = new JsonResonse_RESULT[DATA_LIST.Length];
            for (int i = 0; i < DATA_LIST.Length; i++)
            {
                vobjJsonResonse_Result[i] = new JsonResonse_RESULT();
                vobjJsonResonse_Result[i].CD_COMPANYIP = DATA_LIST[i].CD_COMPANYIP;
                vobjJsonResonse_Result[i].NM_COMPANYIP = DATA_LIST[i].NM_COMPANYIP;
                vobjJsonResonse_Result[i].YN_RESULT = "Y";
                vobjJsonResonse_Result[i].NM_ERROR = "오키_" + i.ToString();
            }

            vobjJsonResonse_Result_List.RESULT_LIST = vobjJsonResonse_Result;


            string vstrJSON = "";
            vstrJSON = JsonConvert.SerializeObject(vobjJsonResonse_Result_List);


            return vstrJSON;
        }

        /// <summary>
        /// One posted record. CD_COMPANYIPTYPE carries the label that Page_Load maps to a
        /// one-letter type before saving.
        /// </summary>
        public class JsonRequest_DATA
        {
            public string CD_COMPANYIP;
            public string NM_COMPANYIP;
            public string NO_ZIPIP;
            public string NM_ADDRIP;
            public string NM_CONTACTIP;
            public string NO_CONTACTIP;
            public string CD_COMPANYIPTYPE;
        }

        /// <summary>
        /// EDI_KEY is checked once for the whole batch, and YN_LASTSEND selects the shape of the
        /// reply.
        /// </summary>
        public class JsonRequest_DATA_LIST
        {
            public string EDI_KEY;
            public string YN_LASTSEND;
            public JsonRequest_DATA[] DATA_LIST;
        }



        public class JsonResonse_RESULT
        {
            public string CD_COMPANYIP;
            public string NM_COMPANYIP;
            public string YN_RESULT;
            public string NM_ERROR;
        }

        /// <summary>
        /// When built by Page_Load, RESULT_LIST holds only the failed entries, so an all-success
        /// batch returns an empty list.
        /// </summary>
        public class JsonResonse_RESULT_LIST
        {
            public string YN_RESULT;
            public JsonResonse_RESULT[] RESULT_LIST;
        }


        /// <summary>
        /// NO_FAILCOUNT is the number of "N" entries written as a string.
        /// </summary>
        public class JsonResonse_RESULT2
        {
            public string YN_RESULT;
            public string NO_FAILCOUNT;
        }
    }
}
