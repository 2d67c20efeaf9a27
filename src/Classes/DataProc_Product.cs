/*
 * Sends product master data and per-color product images to the database through two stored
 * procedures. Product_INS sends the contract number and then all twenty-nine fields of
 * Data_Product to USP_PRODUCT_EDI_EXE. ProductImage_INS sends a product code, a color code and raw
 * image bytes to USP_PRODUCTIMAGE_UPD. Both methods open a DataManager for one ExecuteProcedure
 * call with identical settings and rethrow any failure as a plain Exception whose message comes
 * from CommonFunction.ErrorMsg. The color, size, barcode and location arrays travel as single
 * strings alongside NM_OPT_SPLIT; nothing in this class splits or checks them.
 */
using System;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    /// <summary>
    /// Class DataProc_Product
    /// </summary>
    public class DataProc_Product
    {
        /// <summary>
        /// Data_Product 저장 구조체
        /// </summary>
        public struct Data_Product
        {
            #region M_PRODUCT
            //상품코드  VARCHAR 20
            public string CD_PRODUCT;
            //상품대표코드  VARCHAR 20
            public string CD_PRODUCTMAIN;
            //상품명 VARCHAR 150
            public string NM_PRODUCT;
            //브랜드코드  VARCHAR 20    W_BRAND 의 코드
            public string CD_BRAND;
            public string NM_BRAND;
            //연도코드  TINYINT 4
            public string CD_YEAR;
            //시즌코드  VARCHAR 20
            public string CD_SEASON;
            //아이템코드  VARCHAR 20
            public string CD_ITEM;
            //아이템명 VARCHAR 30
            public string NM_ITEM;
            //성별코드  VARCHAR 20
            public string CD_GENDER;
            //사이즈스펙코드 VARCHAR 20    P_SIZESPEC 의 코드상품등록시 사이즈스펙을 선택하여 저장 사이즈별EAN코드입력시에도 사이즈스펙을 선택하여 처리
            public string CD_SIZESPEC;
            //칼라코드  VARCHAR 20    P_COLOR 의 코드
            public string CD_COLOR_ARRAY;
            //표준사이즈코드  VARCHAR 20    P_SIZESTD 의 코드SIZESPEC테이블 선택해서 각 스펙별 상세에 표준사이즈 코드 가 Mapping 되어 있음 사이즈스펙 선택후에 해당 테이블에 Mapping된 사이즈를 보여줄 것임.
            public string CD_SIZE_ARRAY;
            //제품바코드  VARCHAR 50
            public string CD_BARCODE_ARRAY;
            //배치ELOCATION  VARCHAR 20    S_FLOCATION 의 코드
            public string CD_FLOCATION_ARRAY;
            //원가    NUMERIC 19,2
            public decimal PR_TAG;
            //정상가 NUMERIC 19,2
            public decimal PR_NORMAL;
            //판매가 NUMERIC 19,2
            public decimal PR_NSELL;
            //출고증생성시 보여줄 가격 NUMERIC 19,2
            public decimal PR_SRC;
            //POP  발생 메세지    VARCHAR 2000
            public string NM_PMESSAGE;
            //입고처코드 VARCHAR 20    I_COMPANYIIP 의  IP타입이 소비자인 거래처만 선택이 가능하도록 처리
            public string CD_COMPANYIP;
            //사용여부  VARCHAR 1
            public string YN_USE;
            //TP코드 TP_CODE  CHAR 20
            public string CD_PTYPE;
            //상품참고사항1  VARCHAR 200 EP_PRODUCTINFO.NM_INFO1  입력화면 input box
            public string NM_INFO1;
            //상품참고사항2  VARCHAR 200 EP_PRODUCTINFO.NM_INFO2  입력화면 input box
            public string NM_INFO2;
            //상품참고사항3  VARCHAR 200 EP_PRODUCTINFO.NM_INFO3  입력화면 input box
            public string NM_INFO3;
            //상품참고사항4  VARCHAR 200 EP_PRODUCTINFO.NM_INFO4  입력화면 input box
            public string NM_INFO4;
            //상품참고사항5  VARCHAR 200 EP_PRODUCTINFO.NM_INFO5  입력화면 input box
            public string NM_INFO5;
            //색상,사이즈 읽어 올 때 split 문자
            public string NM_OPT_SPLIT;
            #endregion
        }
        /// <summary>
        /// Data_ProductImage 저장 구조체
        /// </summary>
        public struct Data_ProductImage
        {
            #region M_PRODUCTIMAGE
            //상품코드  VARCHAR 20
            public string CD_PRODUCT;
            //칼라코드
            public string CD_COLOR;
            //상품IMAGE   IMAGE   16
            public byte[] IM_IMAGE;
            #endregion
        }

        /// <summary>
        /// Product_INS 
        /// </summary>
        /// <param name="CD_CONTRACT">LogIn한 회원사 계약순번</param>
        /// <param name="data_Product">Data_Product</param>
        /// <param name="CD_USER">작업자 ID</param>
        /// <param name="IPAddr">작업자 IP</param>
        public void Product_INS(int CD_CONTRACT, Data_Product data_Product, string CD_USER, string IPAddr)
        {
            // The try covers both building the parameters and running the procedure, so the catch
            // below rewraps a failure from either step.
            try
            {
                // Thirty parameters: the contract number, then every field of Data_Product. The
                // four price fields are decimals, so a caller that never sets them sends 0 rather
                // than null. Unset string fields go out as null. CD_YEAR is held as a string and
                // is sent as one. The four array strings and NM_OPT_SPLIT are passed unchanged, so
                // any splitting of colors, sizes, barcodes or locations happens in the procedure.
                System.Data.SqlClient.SqlParameter[] parameters = {
                                                                  new System.Data.SqlClient.SqlParameter("@CD_CONTRACT", CD_CONTRACT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_PRODUCT", data_Product.CD_PRODUCT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_PRODUCTMAIN", data_Product.CD_PRODUCTMAIN)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_PRODUCT", data_Product.NM_PRODUCT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_BRAND", data_Product.CD_BRAND)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_BRAND", data_Product.NM_BRAND)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_YEAR", data_Product.CD_YEAR)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_SEASON", data_Product.CD_SEASON)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_ITEM", data_Product.CD_ITEM)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_ITEM", data_Product.NM_ITEM)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_GENDER", data_Product.CD_GENDER)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_SIZESPEC", data_Product.CD_SIZESPEC)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_COLOR_ARRAY", data_Product.CD_COLOR_ARRAY)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_SIZE_ARRAY", data_Product.CD_SIZE_ARRAY)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_BARCODE_ARRAY", data_Product.CD_BARCODE_ARRAY)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_FLOCATION_ARRAY", data_Product.CD_FLOCATION_ARRAY)
                                                                , new System.Data.SqlClient.SqlParameter("@PR_TAG", data_Product.PR_TAG)
                                                                , new System.Data.SqlClient.SqlParameter("@PR_NORMAL", data_Product.PR_NORMAL)
                                                                , new System.Data.SqlClient.SqlParameter("@PR_NSELL", data_Product.PR_NSELL)
                                                                , new System.Data.SqlClient.SqlParameter("@PR_SRC", data_Product.PR_SRC)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_PMESSAGE", data_Product.NM_PMESSAGE)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_COMPANYIP", data_Product.CD_COMPANYIP)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_PTYPE", data_Product.CD_PTYPE)
                                                                , new System.Data.SqlClient.SqlParameter("@YN_USE", data_Product.YN_USE)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_INFO1", data_Product.NM_INFO1)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_INFO2", data_Product.NM_INFO2)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_INFO3", data_Product.NM_INFO3)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_INFO4", data_Product.NM_INFO4)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_INFO5", data_Product.NM_INFO5)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_OPT_SPLIT", data_Product.NM_OPT_SPLIT)
                                                                  };

                // The DataManager is scoped to this one call and disposed whether the procedure
                // succeeds or throws.
                using (DataManager dataManager = new DataManager())
                {
                    // The contract number goes to DataManager as well as in @CD_CONTRACT. The
                    // 1800, ReadUncommitted and false arguments match the other DataProc methods.
                    dataManager.ExecuteProcedure
                        (
                            CD_CONTRACT,
                            "USP_PRODUCT_EDI_EXE",
                            parameters,
                            1800,
                            System.Data.IsolationLevel.ReadUncommitted,
                            CD_USER,
                            IPAddr,
                            this.ToString(),
                            false
                        );
                }
            }
            catch (Exception ex)
            {
                // The new Exception is built only from CommonFunction.ErrorMsg(ex.Message) and has
                // no inner exception attached.
                throw new Exception(CommonFunction.ErrorMsg(ex.Message));
            }
        }
        /// <summary>
        /// ProductImage_INS 
        /// </summary>
        /// <param name="CD_CONTRACT">LogIn한 회원사 계약순번</param>
        /// <param name="data_ProductImage">Data_ProductImage</param>
        /// <param name="CD_USER">작업자 ID</param>
        /// <param name="IPAddr">작업자 IP</param>
        public void ProductImage_INS(int CD_CONTRACT, Data_ProductImage data_ProductImage, string CD_USER, string IPAddr)
        {
            // The try wraps all of the work, so callers see only the rewrapped exception from the
            // catch below.
            try
            {
                // Four parameters: the contract number, the product code, one color code and the
                // image. SqlParameter infers the SQL type from each runtime value, so the byte
                // array in IM_IMAGE goes out as binary data with no conversion here.
                System.Data.SqlClient.SqlParameter[] parameters = {
                                                                  new System.Data.SqlClient.SqlParameter("@CD_CONTRACT", CD_CONTRACT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_PRODUCT", data_ProductImage.CD_PRODUCT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_COLOR", data_ProductImage.CD_COLOR)
                                                                , new System.Data.SqlClient.SqlParameter("@IM_IMAGE", data_ProductImage.IM_IMAGE)
                                                                  };

                // A separate DataManager is opened for the image call and disposed when the block
                // ends.
                using (DataManager dataManager = new DataManager())
                {
                    // The arguments are the same as in Product_INS except for the procedure name
                    // and this four-entry parameter array.
                    dataManager.ExecuteProcedure
                        (
                            CD_CONTRACT,
                            "USP_PRODUCTIMAGE_UPD",
                            parameters,
                            1800,
                            System.Data.IsolationLevel.ReadUncommitted,
                            CD_USER,
                            IPAddr,
                            this.ToString(),
                            false
                        );
                }
            }
            catch (Exception ex)
            {
                // As in Product_INS, only the processed message reaches the caller.
                throw new Exception(CommonFunction.ErrorMsg(ex.Message));
            }
        }
    }
}
