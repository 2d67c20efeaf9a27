/*
 * Answers a product-barcode request: the URL-encoded form body is decoded and parsed as JSON,
 * Login.LoginCheck turns EDI_KEY into a contract number, and each CD_PRODUCT is looked up in
 * T_PRODUCTDETAIL for that contract. The reply holds one RESULT_LIST entry per requested product,
 * in request order. CommonFunction.EDI_LOG_INS logs the input first and returns the sequence
 * number that EDI_LOG_UPD later uses to add the output and the counts.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

using MIVOTO.WebService.EDI.OpenAPI.Classes;

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    public class ProductBarcode : WebBase
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;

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
            string JSONDATA = Request.Form.ToString();

            JSONDATA = System.Web.HttpUtility.UrlDecode(JSONDATA);

            int nCD_CONTRACT = -1;
            string ret_msg = "";

            JsonRequest_DATA_LIST JSON = new JsonRequest_DATA_LIST();

            // An empty body skips parsing, login and logging, and goes straight to Response.End
            // with nothing written.
            if (JSONDATA != "")
            {
                // Every JSON null becomes an empty string before parsing; a JSON null for
                // DATA_LIST becomes "" and the Length read below then throws.
                JSONDATA = CommonFunction.JsonNullToEmpty(JSONDATA);

                JSON = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(JSONDATA);

                
                JsonResonse_RESULT_LIST JSONRESULT = new JsonResonse_RESULT_LIST();
                JsonResonse_RESULT[] RESULT = new JsonResonse_RESULT[JSON.DATA_LIST.Length];
                Login login = new Login();
                login.LoginCheck(JSON.EDI_KEY, out nCD_CONTRACT, out ret_msg);
                // Response.End stops the page here, so an unknown or disabled key gets an empty
                // reply and no log row is written.
                if (nCD_CONTRACT <= 0) Response.End();

                int newEdiLogSeq = CommonFunction.EDI_LOG_INS(nCD_CONTRACT, "샘플 상품바코드 EDI", "IN", "", JSONDATA, "", "");

                SqlParameter[] sqlPar = new SqlParameter[2];
                string strBARCODE = "";

                StringBuilder sb = new StringBuilder();
                // One query text serves every product and only the parameters are rebuilt per
                // item; when several rows match, only the first row's CD_BARCODE is used.
                sb.AppendLine("SELECT * FROM T_PRODUCTDETAIL WHERE CD_CONTRACT = @CD_CONTRACT AND CD_PRODUCT = @CD_PRODUCT    ");

                for (int i = 0; i < JSON.DATA_LIST.Length; i++)
                {
                    strBARCODE = "";

                    // A failed lookup is swallowed, so that product still gets a result entry with
                    // an empty barcode, which looks the same as a product with no row.
                    try
                    {
                        sqlPar = new SqlParameter[2];
                        sqlPar[0] = new SqlParameter("@CD_CONTRACT", nCD_CONTRACT);
                        sqlPar[1] = new SqlParameter("@CD_PRODUCT", JSON.DATA_LIST[i].CD_PRODUCT);

                        using (DataManager mgr = new DataManager())
                        {
                            using (System.Data.DataSet ds = mgr.GetDataSetNoEncoding(nCD_CONTRACT, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, System.DBNull.Value.ToString(), System.DBNull.Value.ToString(), this.ToString(), false))
                            {
                                if ((ds != null) && (ds.Tables[0].Rows.Count > 0))
                                {

                                    strBARCODE = ds.Tables[0].Rows[0]["CD_BARCODE"].ToString();
                                }
                            }

                        }
                    }
                    catch (Exception)
                    {
                    }

                    RESULT[i] = new JsonResonse_RESULT();
                    RESULT[i].CD_PRODUCT = JSON.DATA_LIST[i].CD_PRODUCT;
                    RESULT[i].CD_BARCODE = strBARCODE;
                }

                JSONRESULT.RESULT_LIST = RESULT;

                string jsonData = "";
                jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(JSONRESULT);

                // The last two arguments are the number of results and how many of them have an
                // empty barcode: for three products where one has no row, they are 3 and 1. A NULL
                // CD_BARCODE also counts as empty, since DBNull's text is empty.
                CommonFunction.EDI_LOG_UPD(nCD_CONTRACT, newEdiLogSeq, "OUT", jsonData, RESULT.Length, RESULT.Count(x => x.CD_BARCODE.Length == 0));

                Response.Write(jsonData);
            }

            Response.End();
        }
    }
}
