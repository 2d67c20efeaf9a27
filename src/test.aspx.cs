/*
 * Page_Load reads CD_CUST through WebBase.Req and echoes it back HTML-encoded, then ends the
 * response. Three static WebMethods take typed arguments and return strings. Receive returns the
 * third item's name. Receive2 echoes each item back as JSON with a fixed result. ReceiveTest
 * returns a fixed JSON message that includes the given key.
 */
using System;
using System.Data.SqlClient;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;


using Newtonsoft.Json;
using MIVOTO.WebService.EDI.OpenAPI.Classes;

namespace MIVOTO.WebService.EDI.OpenAPI
{
    public partial class test : WebBase
    {
		#region JSON Object 클래스

		/// <summary>
		/// One item of the DATA_LIST argument of Receive and Receive2.
		/// </summary>
		public class JsonRequest_DATA
		{
			public string CD_COMPANYIP;	            // A.거래처코드/센터코드
			public string NM_COMPANYIP;				// B.거래처명/센터명
			public string NO_ZIPIP;			        // C.우편번호
			public string NM_ADDRIP;                  // D.주소
			public string NM_CONTACTIP;             // E.담당자명
			public string NO_CONTACTIP;             // F.담당자 전화번호
		}

        public class JsonRequest_DATA_LIST
        {
			public string CD_CUST;		            // 거래처코드
			public string CD_USER;					// 사용자코드
			public string CD_PWD;					// 사용자 비밀번호

			public JsonRequest_DATA[] DATA_LIST;	   // DATA LIST
        }

        public class JsonResonse_RESULT
        {
			public string CD_COMPANYIP;				// A.거래처코드/센터코드
			public string NM_COMPANYIP;             // B.거래처명/센터명
			public string NM_RESULT;                	// Result 결과
			public string NM_ERROR;                 	// Error 내용
		}

        public class JsonResonse_RESULT_LIST
        {
			public JsonResonse_RESULT[] RESULT_LIST;
		}
		#endregion

		protected void Page_Load(object sender, EventArgs e)
        {
            string CD_CUST = WebBase.Req(this.Context, "CD_CUST");

			// HtmlEncode makes the echoed value display as text rather than as markup.
			Response.Write("CD_CUST1 : " + HttpUtility.HtmlEncode(CD_CUST)); Response.End();
        }




		#region test

		/// <summary>
		/// WebMethod 사용
		/// </summary>
		/// <param name="CD_CUST"></param>
		/// <param name="CD_USER"></param>
		/// <param name="CD_PWD"></param>
		/// <param name="DATA_LIST"></param>
		/// <returns></returns>
		[WebMethod]
        public static string Receive(string CD_CUST, string CD_USER, string CD_PWD, JsonRequest_DATA[] DATA_LIST)
        {
            // With three or more items it returns DATA_LIST[2].NM_COMPANYIP, or "" if that name is
            // null. For example, two items give "", and a null list gives "".
            return DATA_LIST != null && DATA_LIST.Length > 2 ? DATA_LIST[2].NM_COMPANYIP ?? "" : "";
        }


		/// <summary>
		/// 응답 확인용
		/// </summary>
		/// <param name="CD_CUST"></param>
		/// <param name="CD_USER"></param>
		/// <param name="CD_PWD"></param>
		/// <param name="DATA_LIST"></param>
		/// <returns></returns>
		[WebMethod]
		public static string Receive2(string CD_CUST, string CD_USER, string CD_PWD, JsonRequest_DATA[] DATA_LIST)
		{
			JsonRequest_DATA_LIST jsonRequest = new JsonRequest_DATA_LIST();

			jsonRequest.CD_CUST = CD_CUST;
			jsonRequest.CD_USER = CD_USER;
			jsonRequest.CD_PWD = CD_PWD;
			jsonRequest.DATA_LIST = DATA_LIST;





			JsonResonse_RESULT_LIST jsonResonse = new JsonResonse_RESULT_LIST();
			// DATA_LIST must not be null here, because its Length sizes the result array.
			JsonResonse_RESULT[] results = new JsonResonse_RESULT[DATA_LIST.Length];
			JsonResonse_RESULT result = null;
			for (int i = 0; i < DATA_LIST.Length; i++)
			{
				result = new JsonResonse_RESULT();
				result.CD_COMPANYIP = DATA_LIST[i].CD_COMPANYIP;
				result.NM_COMPANYIP = DATA_LIST[i].NM_COMPANYIP;
				result.NM_RESULT = "yes";
				// Each entry carries its index. For example, the first item gets "오키_0" with
				// NM_RESULT "yes".
				result.NM_ERROR = "오키_" + i.ToString();
				results[i] = result;
			}
			string json = "";

			jsonResonse.RESULT_LIST = results;

			json = JsonConvert.SerializeObject(jsonResonse);

			return json;
		}

		#endregion



		#region ReceiveTest
		[WebMethod]
		public static string ReceiveTest(string EDI_KEY)
		{
            string json = "";

            // Returns YN_RESULT N with a not-found message for whatever key is given.
            json = "{\"EDI_KEY\": \"" + EDI_KEY + "\", \"YN_RESULT\": \"N\", \"NM_ERROR\": \"없는 주문번호 입니다\"}";

            return json;
		}
		#endregion
	}
}
