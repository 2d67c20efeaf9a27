/*
 * Takes a URL-encoded JSON batch of product records posted as form data and resolves the contract
 * from its EDI key, then logs the raw request. Each record then goes through a chain of steps:
 * register the brand, link the brand to fixed warehouse codes, store an image if the product has
 * none yet, and insert the product. Each record ends with status Y, W or N. YN_RESULT and NM_ERROR
 * carry the status from one step to the next inside an iteration, and later steps check them to
 * decide whether to run. The response lists only records that are not Y, and its overall flag is N
 * if any record is N; the log entry is then updated with that response and the counts.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Newtonsoft.Json;

using MIVOTO.WebService.EDI.OpenAPI.Classes;

namespace MIVOTO.WebService.EDI.OpenAPI.BraneFen
{
    public partial class Product : WebBase
    {
        #region JSON Object 클래스
        /// <summary>
        /// One posted product record. Because nulls are ignored on deserialization, a missing or
        /// null price stays 0 and a missing string stays null.
        /// </summary>
        public class JsonRequest_DATA
        {
            public string CD_PRODUCT;		        // 상품코드
			public string CD_PRODUCTMAIN;           // 상품대표코드
            public string NM_PRODUCT;		        // 상품명
            public string CD_BRAND;			        // 브랜드코드
            public string NM_BRAND;			        // 브랜드명
            public string CD_ITEM;			        // 품목코드
            public string NM_ITEM;			        // 품목명
            public decimal PR_TAG;	                // TAG가
            public decimal PR_NORMAL;                    // 정상가
            public decimal PR_NSELL;		                // 할인가
            public decimal PR_SRC;	                // 원가 6000.99
			public string CD_COMPANYIP;				// 공급처
			public string NM_INFO1;					// 상품 부가정보1 칼라
			public string NM_ITEMENG;				// 품목영문

			public string NM_PRODUCTENG;			// 상품영문명
			public string NO_WEIGHT;				// 무게

			public string NM_IMAGEURL;				// 대표이미지정보
        }

        /// <summary>
        /// Request envelope. Page_Load reads EDI_KEY and DATA_LIST from it.
        /// </summary>
        public class JsonRequest_DATA_LIST
        {
            public string EDI_KEY;                  // EDI 접속키
			public string YN_LASTSEND;              // 마지막 데이터 여부 Y, N
            public string NO_TRYCOUNT;              // 시도 건수
            public JsonRequest_DATA[] DATA_LIST;       // 입고요청 상품 리스트
        }

        /// <summary>
        /// Per-record outcome. YN_RESULT is Y, W or N here, and only W and N entries reach the
        /// response.
        /// </summary>
        public class JsonResonse_RESULT
        {
            public string CD_PRODUCT;                // 상품코드
            public string YN_RESULT;                // Result 결과 Y, N
            public string NM_ERROR;                 // Error 내용
        }

        /// <summary>
        /// Response envelope. YN_RESULT is N only when at least one record ended with N.
        /// </summary>
        public class JsonResonse_RESULT_LIST
        {
            public string YN_RESULT;                // Result 결과 Y, N
            public JsonResonse_RESULT[] RESULT_LIST;
        }

		/// <summary>
		/// Result 마지막 건일 때 사용
		/// </summary>
		public class JsonResonse_RESULT2
		{
			public string YN_RESULT;                // Result 결과 Y, N
			public string NO_FAILCOUNT;				// 실패건 수
		}
        #endregion


        protected void Page_Load(object sender, EventArgs e)
        {
            // The form collection is written back out as URL-encoded text and then decoded, so
            // postData holds the posted JSON text.
            string postData = Request.Form.ToString();
            postData = HttpUtility.UrlDecode(postData);

			// Stays -1 until LoginCheck sets it. Any value of 0 or below makes every record fail
			// at the check inside the loop.
			int CD_CONTRACT = -1;
			// Shared across iterations and reset to Y/"성공" at the start of each record's try
			// block.
			string YN_RESULT = "";
			string NM_ERROR = "";

			// JSON 파싱
            JsonRequest_DATA_LIST jsonRequest = new JsonRequest_DATA_LIST();
            // An empty body skips parsing, logging and output entirely, and the request ends with
            // an empty response.
            if (postData != "")
            {
				postData = CommonFunction.JsonNullToEmpty(postData);
                // NullValueHandling.Ignore leaves fields at their defaults when the JSON holds
                // null.
                jsonRequest = JsonConvert.DeserializeObject<JsonRequest_DATA_LIST>(postData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                JsonResonse_RESULT_LIST jsonResonse = new JsonResonse_RESULT_LIST();
                // One slot per posted record. Every slot is filled at the end of each iteration,
                // whatever the outcome, so the later Where filters never meet a null.
                JsonResonse_RESULT[] results = new JsonResonse_RESULT[jsonRequest.DATA_LIST.Length];

                Login lgn = new Login();
                // A failed login does not stop the loop. The error text is kept, and each record
                // throws with it, so every record is reported as N with the login message.
                lgn.LoginCheck(jsonRequest.EDI_KEY, out CD_CONTRACT, out string NM_LOGINERROR);

				// EDI LOG INSERT
				int NO_LOG = CommonFunction.EDI_LOG_INS(CD_CONTRACT, "판다 상품 EDI", "IN", "", postData, "", "");


                for (int i = 0; i < jsonRequest.DATA_LIST.Length; i++)
                {
                    try
                    {
						YN_RESULT = "Y";
						NM_ERROR = "성공";

						// The throw goes to the outer catch, which marks the record N. None of the
						// brand, image or product steps run for it.
						if (CD_CONTRACT <= 0)
						{
							throw new Exception(NM_LOGINERROR);
						}

						// 이미지가 없을 때 가격만 UPDATE 체크 변수
						bool YN_WARE01 = false;

						// Two SELECTs run in one batch, so the DataSet holds two tables. Table 1
						// holds the product's existing image rows.
						StringBuilder sb_sql = new StringBuilder();
						sb_sql.AppendLine("SELECT * FROM T_PRODUCT WHERE CD_CONTRACT = @CD_CONTRACT AND CD_PRODUCT = @CD_PRODUCT    ");
						sb_sql.AppendLine("SELECT * FROM T_PRODUCTIMAGE WHERE CD_CONTRACT = @CD_CONTRACT AND CD_PRODUCT = @CD_PRODUCT    ");

						SqlParameter[] param = new SqlParameter[] { new SqlParameter("@CD_CONTRACT", CD_CONTRACT),
																		new SqlParameter("@CD_PRODUCT", jsonRequest.DATA_LIST[i].CD_PRODUCT)
																	};
						using (DataManager dm = new DataManager())
                        {
							using (DataSet ds = dm.GetDataSetNoEncoding(CD_CONTRACT, CommandType.Text, sb_sql.ToString(), param))
							{
								// If the product already has any image row, YN_WARE01 becomes true
								// and the image step below is skipped, so existing images are not
								// replaced.
								if (ds != null && ds.Tables[1].Rows.Count > 0)
								{
									YN_WARE01 = true;
								}
							}
						}


						// 브랜드 처리
						DataProc_Brand dp_brand = new DataProc_Brand();
                        DataProc_Brand.Data_Brand data_brand = new DataProc_Brand.Data_Brand();

                        // The brand is inserted for every record. A failure sets N, which blocks
                        // the warehouse, image and product steps for this record.
                        data_brand.CD_BRAND = jsonRequest.DATA_LIST[i].CD_BRAND;
                        data_brand.NM_BRAND = jsonRequest.DATA_LIST[i].NM_BRAND;
                        try
                        {
							// 기초코드에 브랜드 입력 처리
							dp_brand.Brand_INS(CD_CONTRACT, data_brand, "EDI_USER", Request.UserHostAddress);
                        }
                        catch (Exception ex1)
                        {
                            YN_RESULT = "N";
							NM_ERROR = "브랜드 처리 실패 : " + ex1.Message;
                        }

						// 브랜드 처리 이후 브랜드에 창고 입력 처리
	                    if (YN_RESULT == "Y")
	                    {
							// 브랜드창고 처리
							DataProc_Brand.Data_WarehouseBrand data_warehousebrand = new DataProc_Brand.Data_WarehouseBrand();

							// This step runs only after the brand insert succeeded, because it
							// depends on the brand existing.
							data_warehousebrand.CD_BRAND = jsonRequest.DATA_LIST[i].CD_BRAND;
							// The codes are fixed: WH001 goes to CD_WAREHOUSEP, and WH00101 fills
							// every other warehouse role.
							data_warehousebrand.CD_WAREHOUSEP = "WH001";	// 임시창고코드 WH001
							data_warehousebrand.CD_WAREHOUSENOR = "WH00101";	// 정상창고코드
							data_warehousebrand.CD_WAREHOUSEBAD = "WH00101";	// 불량창고코드
							data_warehousebrand.CD_WAREHOUSEOUT = "WH00101";	// 출고입력창고코드
							data_warehousebrand.CD_WAREHOUSERET = "WH00101";	// 반품창고코드
							data_warehousebrand.CD_WAREHOUSEPIK = "WH00101";	// Pick 창고코드
							data_warehousebrand.CD_WAREHOUSEMP  = "WH00101";	// 수선창고코드
							data_warehousebrand.CD_WAREHOUSEOUTNOR = "WH00101";	// 출고창고 정상창고
							data_warehousebrand.CD_WAREHOUSEOUTBAD = "WH00101";	// 출고창고 불량창고

							try
							{
								dp_brand.WarehouseBrand_INS(CD_CONTRACT, data_warehousebrand, "EDI_USER", Request.UserHostAddress);
							}
							catch (Exception ex2)
							{
								YN_RESULT = "N";
								NM_ERROR = "브랜드창고 처리 실패 : " + ex2.Message;
							}
						}


						// 상품이미지 처리
						if (YN_RESULT == "Y" && !string.IsNullOrEmpty(jsonRequest.DATA_LIST[i].NM_IMAGEURL) && !YN_WARE01)
						{
							try
							{
								// Escaped slashes ("\/") in the URL are turned back into "/"
								// before the image is read.
								byte[] buf = CommonFunction.Read_Image(jsonRequest.DATA_LIST[i].NM_IMAGEURL.Replace("\\/", "/"), 100);

								DataProc_Product dp_product = new DataProc_Product();
								DataProc_Product.Data_ProductImage data_productImage = new DataProc_Product.Data_ProductImage();

								data_productImage.CD_PRODUCT = jsonRequest.DATA_LIST[i].CD_PRODUCT;
								// A color of "NONE" matches the single "NONE" entry in
								// CD_COLOR_ARRAY on the product record below.
								data_productImage.CD_COLOR = "NONE";
								data_productImage.IM_IMAGE = buf;

								dp_product.ProductImage_INS(CD_CONTRACT, data_productImage, "EDI_USER", Request.UserHostAddress);
							}
							catch (Exception msge)
							{
								// W marks an image failure without blocking the product insert,
								// because that step only checks for N. The record still appears in
								// RESULT_LIST, but it does not make the overall flag N.
								YN_RESULT = "W";
								NM_ERROR = "상품 이미지 처리 실패 : " + msge.Message;
							}
						}


						// 상품처리
						if (YN_RESULT != "N")
	                    {
							// 정합서버와 다른 방식으로, 옵션, 색상, FIT을 등록..
							string D2k_OPT_SPLIT = "!~!";

							// Each product is registered with one option: color "NONE", size
							// "NONE", and a barcode equal to the product code. Year, season,
							// gender and type are fixed literals.
							DataProc_Product dp = new DataProc_Product();

							DataProc_Product.Data_Product data_product = new DataProc_Product.Data_Product();
							data_product.CD_PRODUCT = jsonRequest.DATA_LIST[i].CD_PRODUCT;
							data_product.CD_PRODUCTMAIN = jsonRequest.DATA_LIST[i].CD_PRODUCTMAIN;
							// If NM_PRODUCT is missing, Replace throws. The outer catch then
							// reports the record as N with the exception message.
							data_product.NM_PRODUCT = jsonRequest.DATA_LIST[i].NM_PRODUCT.Replace("\\/", "/");
							data_product.CD_BRAND = jsonRequest.DATA_LIST[i].CD_BRAND;
							data_product.NM_BRAND = jsonRequest.DATA_LIST[i].NM_BRAND;
							data_product.CD_YEAR = "999";
							data_product.CD_SEASON = "999";
							data_product.CD_ITEM = CommonFunction.GetValue(jsonRequest.DATA_LIST[i].CD_ITEM, "NONE");
							data_product.NM_ITEM = CommonFunction.GetValue(jsonRequest.DATA_LIST[i].NM_ITEM, "");
							data_product.CD_GENDER = "999";
							data_product.CD_SIZESPEC = "NONE";
							data_product.PR_TAG = jsonRequest.DATA_LIST[i].PR_TAG;
							data_product.PR_NORMAL = jsonRequest.DATA_LIST[i].PR_NORMAL;
							data_product.PR_NSELL = jsonRequest.DATA_LIST[i].PR_NSELL;
							data_product.PR_SRC = jsonRequest.DATA_LIST[i].PR_SRC;
							data_product.NM_PMESSAGE = "";
							data_product.CD_COMPANYIP = jsonRequest.DATA_LIST[i].CD_COMPANYIP;
							data_product.CD_PTYPE = "10";
							data_product.YN_USE = "Y";
							data_product.NM_INFO1 = jsonRequest.DATA_LIST[i].NM_INFO1;
							data_product.NM_INFO2 = CommonFunction.GetValue(jsonRequest.DATA_LIST[i].NM_PRODUCTENG, "");
							data_product.NM_INFO3 = CommonFunction.GetValue(jsonRequest.DATA_LIST[i].NM_ITEMENG, "");
							data_product.NM_INFO4 = CommonFunction.GetValue(jsonRequest.DATA_LIST[i].NO_WEIGHT, "");
							data_product.NM_INFO5 = "";
							// Each *_ARRAY field below holds a single value, so the "!~!"
							// separator does not occur in them.
							data_product.NM_OPT_SPLIT = D2k_OPT_SPLIT;
							data_product.CD_COLOR_ARRAY = "NONE";
							data_product.CD_SIZE_ARRAY = "NONE";
							data_product.CD_BARCODE_ARRAY = jsonRequest.DATA_LIST[i].CD_PRODUCT;
							data_product.CD_FLOCATION_ARRAY = "00-00-00-00";

							try
							{
								// 재고상품 입력 처리
								dp.Product_INS(CD_CONTRACT, data_product, "EDI_USER", Request.UserHostAddress);
							}
							catch (Exception ex3)
							{
								YN_RESULT = "N";
								NM_ERROR = "상품 처리 실패 : " + ex3.Message;
							}
						}

                    }
                    catch (Exception ex)
                    {
                        // Catches the login throw and any other unexpected exception, such as a
                        // null NM_PRODUCT, and marks the record N.
                        YN_RESULT = "N";
                        NM_ERROR = ex.Message;
                    }
                    // A result is built for every record, carrying whatever status the steps left
                    // behind.
                    results[i] = new JsonResonse_RESULT();
					results[i].CD_PRODUCT = jsonRequest.DATA_LIST[i].CD_PRODUCT;
					results[i].YN_RESULT = YN_RESULT;
					results[i].NM_ERROR = NM_ERROR;
                }


				// 정상 응답 메시지
				{
					string json = "";

					// For example, statuses Y, W, N give an overall N and a RESULT_LIST holding
					// the W and N entries. Statuses Y, W give an overall Y and one W entry.
					jsonResonse.YN_RESULT = results.Where(x => x.YN_RESULT == "N").Count() > 0 ? "N" : "Y";
					jsonResonse.RESULT_LIST = results.Where(x => x.YN_RESULT != "Y").ToArray();

					// The same JSON text is logged and sent. The logged failure count counts only
					// N, so W records are not counted as failures.
					json = JsonConvert.SerializeObject(jsonResonse);

					// EDI LOG UPDATE
					CommonFunction.EDI_LOG_UPD(CD_CONTRACT, NO_LOG, "OUT", json, results.Length, results.Where(x => x.YN_RESULT == "N").Count());


					Response.Write(json);
				}
			}

			// Ends the response on both the empty-body path and the normal path.
			Response.End();
		}
    }
}
