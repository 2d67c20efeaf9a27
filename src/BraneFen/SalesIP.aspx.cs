/*
 * Takes a URL-encoded JSON request with an EDI key and a list of order numbers (PAY_SN), resolves
 * the contract, and logs the request. Each order number is queried on its own. The query joins the
 * online sales order with its detail lines, product and supplier, and left-joins matching receipt
 * rows. Matching rows become a JsonResonse_IP list grouped under the order number. Orders with no
 * rows, or whose query fails, leave a null slot, and those slots are dropped from the response and
 * counted as failures in the log update.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Newtonsoft.Json;

using MIVOTO.WebService.EDI.OpenAPI.Classes;

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    public partial class SalesIP : WebBase
    {
        #region JSON Object 클래스
        /// <summary>
        /// Request envelope. Every PAY_SN entry is matched against EX_UNIQUE1 of the online sales
        /// order.
        /// </summary>
        public class JsonRequest_DATA_LIST
        {
            public string EDI_KEY;            // EDI 접속키
            public string[] PAY_SN;		// 판매주문번호 배열
        }

        /// <summary>
        /// One order line together with its receipt data, with every value carried as a string.
        /// </summary>
        public class JsonResonse_IP
        {
            public string ORDER_ID;                // 발주서번호
            public string DT_REGDATE;              // 입고일자
            public string DT_DATE;              // 발주일자
            public string CD_COMPANYIP;              // 거래처코드
            public string NM_COMPANYIP;              // 거래처명
            public string CD_PRODUCT;              // 상품코드
            public string CD_PRODUCTMAIN;              // 대표상품코드
            public string NO_QTY;              // 발주수량
            public string NO_IPQTY;              // 입고수량
        }

        /// <summary>
        /// Results for one order number. IP_LIST holds one entry per row the query returned.
        /// </summary>
        public class JsonResonse_RESULT
        {
            public string PAY_SN;                // 입력전송한 주문번호
            public JsonResonse_IP[] IP_LIST;
        }

        /// <summary>
        /// Contains only order numbers that produced rows.
        /// </summary>
        public class JsonResonse_RESULT_LIST
        {
            public JsonResonse_RESULT[] RESULT_LIST;
        }
        #endregion


        protected void Page_Load(object sender, EventArgs e)
        {
            string postData = Request.Form.ToString();
            postData = HttpUtility.UrlDecode(postData);

            // Stays -1 until LoginCheck sets it.
            int CD_CONTRACT = -1;
			string NM_ERROR = "";

            // JSON 파싱
            JsonRequest_DATA_LIST jsonRequest = new JsonRequest_DATA_LIST();
            if (postData != "")
            {
				postData = CommonFunction.JsonNullToEmpty(postData);
                jsonRequest = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(postData);

                JsonResonse_RESULT_LIST jsonResonse = new JsonResonse_RESULT_LIST();
                // One slot per order number. A slot stays null when its order yields no rows or
                // its query throws.
                JsonResonse_RESULT[] results = new JsonResonse_RESULT[jsonRequest.PAY_SN.Length];

                Login lgn = new Login();
                lgn.LoginCheck(jsonRequest.EDI_KEY, out CD_CONTRACT, out NM_ERROR);

				// In ASP.NET, Response.End ends the request by throwing. When login fails, no log
				// entry is written and nothing further runs.
				if (CD_CONTRACT <= 0)
				{
					Response.End();
				}

				// EDI LOG INSERT
				int NO_LOG = CommonFunction.EDI_LOG_INS(CD_CONTRACT, "판다 입고내역 EDI", "IN", "", postData, "", "");



				SqlParameter[] param = new SqlParameter[2];

				string M_EX_UNIQUE1 = "";
                for (int i = 0; i < jsonRequest.PAY_SN.Length; i++)
                {
                    M_EX_UNIQUE1 = jsonRequest.PAY_SN[i];

                    DataTable dt = null;

                    try
                    {
						// Fresh SqlParameter objects are made for each query, because ADO.NET does
						// not let one parameter belong to two command parameter collections.
						param = new SqlParameter[2];
						param[0] = new SqlParameter("@CD_CONTRACT", CD_CONTRACT);
						param[1] = new SqlParameter("@EX_UNIQUE1", M_EX_UNIQUE1);

                        string sql = "";
                        using (DataManager dm = new DataManager())
                        {
							// The inner joins keep only lines that have a product and a supplier.
							// The left join takes T_IP rows with CD_IP '0' and a non-empty NM_LOT
							// that match on product, color, size, supplier and lot, dated on or
							// after the order date. A line with no receipt returns empty dates and
							// NO_IPQTY 0. A line with several matching receipts returns several
							// rows. Style 112 formats the receipt date as yyyymmdd.
							sql += "SELECT";
							sql += "\tA.CD_CONTRACT";
							sql += ",\tORDER_ID = A.EX_UNIQUE2";
							sql += ",\tDT_REGDATE = ISNULL(CONVERT(VARCHAR(50), E.DT_INSYSDATE, 112), '')";
							sql += ",\tDT_DATE = ISNULL(E.DT_DATE, '')";
							sql += ",\tC.CD_COMPANYIP";
							sql += ",\tD.NM_COMPANYIP";
							sql += ",\tB.CD_PRODUCT";
							sql += ",\tC.CD_PRODUCTMAIN";
							sql += ",\tB.NO_QTY";
							sql += ",\tNO_IPQTY = ISNULL(E.NO_QTYNOR, 0)";
							sql += " FROM T_SALESONLINE A";
							sql += "\tINNER JOIN T_SALESONLINEDETAIL B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1";
							sql += "\tINNER JOIN T_PRODUCT C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.CD_PRODUCT = C.CD_PRODUCT";
							sql += "\tINNER JOIN T_COMPANYIP D ON C.CD_CONTRACT = D.CD_CONTRACT AND C.CD_COMPANYIP = D.CD_COMPANYIP";
							sql += "\tLEFT OUTER JOIN (";
							sql += "\t\tSELECT * ";
							sql += "\t\tFROM T_IP WHERE CD_CONTRACT = @CD_CONTRACT AND CD_IP = '0' AND NM_LOT <> ''";
							sql += "\t) E";
							sql += "\t\tON B.CD_CONTRACT = E.CD_CONTRACT AND B.CD_PRODUCT = E.CD_PRODUCT AND B.CD_COLOR = E.CD_COLOR AND B.CD_SIZE = E.CD_SIZE";
							sql += "\t\t\tAND D.CD_COMPANYIP = E.CD_COMPANYIP AND A.DT_DATE <= E.DT_DATE AND A.EX_LOT = E.NM_LOT";
							sql += " WHERE A.CD_CONTRACT = @CD_CONTRACT";
							sql += "\tAND A.EX_UNIQUE1 = @EX_UNIQUE1";

							using (DataSet ds = dm.GetDataSetNoEncoding(CD_CONTRACT, CommandType.Text, sql, param))
							{
								// dt is set only when the first table has rows, so an empty result
								// and a failed query both leave dt null.
								if (ds != null && ds.Tables[0].Rows.Count > 0)
								{
									dt = ds.Tables[0];
								}
							}
						}
                    }
                    catch (Exception)
                    {
                    }

                    JsonResonse_IP[] ips = null;

                    try
                    {
                        // With no rows, results[i] is left null and the order drops out of the
                        // response.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            ips = new JsonResonse_IP[dt.Rows.Count];
                            JsonResonse_IP ip = null;
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                ip = new JsonResonse_IP();
                                ip.ORDER_ID = dt.Rows[j]["ORDER_ID"].ToString();
                                ip.DT_REGDATE = dt.Rows[j]["DT_REGDATE"].ToString();
                                ip.DT_DATE = dt.Rows[j]["DT_DATE"].ToString();
                                ip.CD_COMPANYIP = dt.Rows[j]["CD_COMPANYIP"].ToString();
                                ip.NM_COMPANYIP = dt.Rows[j]["NM_COMPANYIP"].ToString();
                                ip.CD_PRODUCT = dt.Rows[j]["CD_PRODUCT"].ToString();
                                ip.CD_PRODUCTMAIN = dt.Rows[j]["CD_PRODUCTMAIN"].ToString();
                                ip.NO_QTY = dt.Rows[j]["NO_QTY"].ToString();
                                ip.NO_IPQTY = dt.Rows[j]["NO_IPQTY"].ToString();
                                ips[j] = ip;
                            }

                            results[i] = new JsonResonse_RESULT();
                            results[i].PAY_SN = M_EX_UNIQUE1;
                            results[i].IP_LIST = ips;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A mapping error writes its message to the response, and the order's slot
                        // stays null.
                        Response.Write(ex.Message);
                    }
                }

                // 결과 메시지
                {
                    // For example, with PAY_SN [a, b, c] where only b has rows, RESULT_LIST has
                    // one entry and the log records 3 requested and 2 failed.
                    JsonResonse_RESULT[] results_not404 = results.Where(x => x != null).ToArray();
                    jsonResonse.RESULT_LIST = results_not404;

                    string json = JsonConvert.SerializeObject(jsonResonse);
				

					// EDI LOG UPDATE
					CommonFunction.EDI_LOG_UPD(CD_CONTRACT, NO_LOG, "OUT", json, jsonRequest.PAY_SN.Length, jsonRequest.PAY_SN.Length - results_not404.Count());


					Response.Write(json);
                }
			}

			// Also ends the request when the body was empty, without writing anything.
			Response.End();
		}
    }
}
