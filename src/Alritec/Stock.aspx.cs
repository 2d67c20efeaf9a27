/*
 * Serves a stock query over a POSTed form. The caller's EDI_KEY is checked against configuration,
 * and a login with a configured contract key then yields the contract number. Available quantities
 * per product, colour, size and barcode are read, filtered by the optional brand, year and season
 * fields. The rows are serialized to JSON, which is stored in the request's log entry and returned
 * as the response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using MIVOTO.WebService.EDI.OpenAPI.Classes;
using Login = MIVOTO.WebService.EDI.OpenAPI.Classes.Login;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Text;
using System.Data;

namespace MIVOTO.WebService.EDI.OpenAPI.Alritec
{
    public partial class Stock : WebBase
    {
        #region 전송용 JSON 클래스
        /// <summary>
        /// Carries one row of the stock result. Every field is a string because each column is
        /// copied with ToString, so the quantity also reaches the JSON as text.
        /// </summary>
        [Serializable()]
        public class JsonResonse_RESULT
        {
            public string CD_PRODUCT;  //상품코드
            public string CD_COLOR;    //칼라
            public string CD_SIZE;     //사이즈
            public string CD_BARCODE;  //바코드
            public string NO_AVQTY;    //현재고
        }

        /// <summary>
        /// Wrapper serialized as the response. When no rows match, RESULT_LIST stays null and
        /// Newtonsoft's default settings write it as null, not as an empty array.
        /// </summary>
        [Serializable()]
        public class JsonResonse_RESULT_LIST
        {
            public JsonResonse_RESULT[] RESULT_LIST;
        }
        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
            // The raw form body is kept only so it can be stored in the request log.
            string sContentPOST = Request.Form.ToString();
            string sEDIKey = CommonFunction.ReqForm(this.Context, "EDI_KEY");      //API KEY (필수)
            string sCD_BRAND = CommonFunction.ReqForm(this.Context, "CD_BRAND");    //브랜드 (필수)
            string sCD_YEAR = CommonFunction.ReqForm(this.Context, "CD_YEAR");      //년도 (필수)
            string sCD_SEASON = CommonFunction.ReqForm(this.Context, "CD_SEASON");  //시즌 (필수)
            // Filled by LoginCheck. A value of zero or below means the login failed, and
            // ContractAlias is then written after "ERROR :".
            int Contract = -1;
            string ContractAlias = "";

            // A missing or mismatched key skips all work and returns only an error line.
            if (sEDIKey == System.Configuration.ConfigurationManager.AppSettings["AlritecEdiKey"])
            {
                //로그인

                Login UserLogin = new Login();
                UserLogin.LoginCheck(System.Configuration.ConfigurationManager.AppSettings["AlritecContractKey"], out Contract, out ContractAlias);

                if (Contract <= 0)
                {
                    Response.Write("ERROR : " + ContractAlias);
                    Response.End();
                }

                JsonResonse_RESULT_LIST jsonResonse_RESULT_LIST = new JsonResonse_RESULT_LIST();
                // Stays null when the query returns nothing, and the log update below turns that
                // null into zero counts.
                JsonResonse_RESULT[] jsonResonse_RESULT = null;

                //요청 로그 저장.

                int EDI_INT_CD = CommonFunction.EDI_LOG_INS(Contract, "가나상사 상품재고", "IN", "", sContentPOST, "", "");


                // The statement text and the parameter list are built under the same conditions. A
                // filter clause added without its parameter, or the reverse, would break the
                // query.
                StringBuilder strSql = new StringBuilder();
                strSql.AppendLine("SELECT	");
                strSql.AppendLine("	B.CD_BRAND	");
                strSql.AppendLine(",	A.CD_PRODUCT	");
                strSql.AppendLine(",	A.CD_COLOR	");
                strSql.AppendLine(",	A.CD_SIZE	");
                strSql.AppendLine(",	C.CD_BARCODE	");
                // Sums the difference over every matching warehouse row; for example, rows of 10-3
                // and 5-5 give 7.
                strSql.AppendLine(",	NO_AVQTY = SUM(A.NO_JQTY - A.NO_SQTY)	");
                strSql.AppendLine("FROM T_STOCKNOW A	");
                strSql.AppendLine("	INNER JOIN T_PRODUCT B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.CD_PRODUCT = B.CD_PRODUCT	");
                strSql.AppendLine("	INNER JOIN T_PRODUCTDETAIL C ON A.CD_CONTRACT = C.CD_CONTRACT AND A.CD_PRODUCT = C.CD_PRODUCT AND A.CD_COLOR = C.CD_COLOR AND A.CD_SIZE = C.CD_SIZE	");
                strSql.AppendLine("	INNER JOIN T_WAREHOUSEL D ON A.CD_CONTRACT = D.CD_CONTRACT AND A.CD_WAREHOUSEL = D.CD_WAREHOUSEL	");
                strSql.AppendLine("WHERE A.CD_CONTRACT = @CD_CONTRACT	");
                strSql.AppendLine("	AND B.CD_BRAND IN('보스트로','오스틴리드')	");
                // An empty field adds no clause, so leaving brand, year and season blank returns
                // stock for both fixed brands in all years and seasons.
                if (sCD_BRAND.Length > 0) { strSql.AppendLine("	AND B.CD_BRAND = @CD_BRAND	"); }
                if (sCD_YEAR.Length > 0) { strSql.AppendLine("	AND B.CD_YEAR = @CD_YEAR	"); }
                if (sCD_SEASON.Length > 0) { strSql.AppendLine("	AND B.CD_SEASON = @CD_SEASON	"); }
                strSql.AppendLine("	AND D.CD_WAREHOUSETYPE = 'NOR'  -- 정상창고	");
                strSql.AppendLine("	AND D.CD_WAREHOUSEP <> 'WH99'   -- 예시본사 제외	");
                strSql.AppendLine("GROUP BY 	");
                strSql.AppendLine("	B.CD_BRAND	");
                strSql.AppendLine(",	A.CD_PRODUCT	");
                strSql.AppendLine(",	A.CD_COLOR	");
                strSql.AppendLine(",	A.CD_SIZE	");
                strSql.AppendLine(",	C.CD_BARCODE	");

                List<SqlParameter> spPara = new List<SqlParameter>();
                spPara.Add(new SqlParameter("@CD_CONTRACT", Contract));
                if (sCD_BRAND.Length > 0) { spPara.Add(new SqlParameter("@CD_BRAND", sCD_BRAND)); }
                if (sCD_YEAR.Length > 0) { spPara.Add(new SqlParameter("@CD_YEAR", sCD_YEAR)); }
                if (sCD_SEASON.Length > 0) { spPara.Add(new SqlParameter("@CD_SEASON", sCD_SEASON)); }

                using (DataManager dm = new DataManager())
                {
                    // Runs under read-uncommitted isolation, so quantities may reflect changes not
                    // yet committed.
                    using (DataSet dsProduct = dm.GetDataSetNoEncoding(Contract, CommandType.Text, strSql.ToString(), spPara.ToArray(), 1800, IsolationLevel.ReadUncommitted, "", "", this.ToString()))
                    {
                        if (dsProduct != null && dsProduct.Tables[0].Rows.Count > 0)
                        {
                            System.Data.DataTable dtProduct = dsProduct.Tables[0];
                            jsonResonse_RESULT = new JsonResonse_RESULT[dtProduct.Rows.Count];

                            for (int i = 0; i < dsProduct.Tables[0].Rows.Count; i++)
                            {
                                jsonResonse_RESULT[i] = new JsonResonse_RESULT();

                                // DBNull values become empty strings through ToString, so the
                                // barcode count in the log does not fail on null barcodes.
                                jsonResonse_RESULT[i].CD_PRODUCT = dtProduct.Rows[i]["CD_PRODUCT"].ToString();     //상품코드
                                jsonResonse_RESULT[i].CD_COLOR = dtProduct.Rows[i]["CD_COLOR"].ToString();         //칼라
                                jsonResonse_RESULT[i].CD_SIZE = dtProduct.Rows[i]["CD_SIZE"].ToString();           //사이즈
                                jsonResonse_RESULT[i].CD_BARCODE = dtProduct.Rows[i]["CD_BARCODE"].ToString();     //바코드
                                jsonResonse_RESULT[i].NO_AVQTY = dtProduct.Rows[i]["NO_AVQTY"].ToString();         //현재고
                            }
                            jsonResonse_RESULT_LIST.RESULT_LIST = jsonResonse_RESULT;
                        }
                    }
                }

                string jsondata = "";

                // The log entry receives this text, the row count and the count of rows with a
                // non-empty barcode.
                jsondata = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResonse_RESULT_LIST);

                //로그 UPDATE
                CommonFunction.EDI_LOG_UPD(Contract, EDI_INT_CD, "OUT", jsondata,
                    jsonResonse_RESULT == null ? 0 : jsonResonse_RESULT.Length,
                    jsonResonse_RESULT == null ? 0 : jsonResonse_RESULT.Count(x => x.CD_BARCODE.Length > 0));

                Response.Write(jsondata);

            }
            else
            {
                Response.Write("ERROR : EDI_KEY 를 확인바랍니다.");
                Response.End();
            }

            // Ending here stops the page from rendering its own markup after the JSON.
            Response.End();
        }
    }
}
