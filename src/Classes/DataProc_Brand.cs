/*
 * Sends brand master data and brand-to-warehouse mappings to the database through stored
 * procedures. Each public method copies the fields of its value struct into a named SqlParameter
 * array. It then opens a DataManager for one ExecuteProcedure call and disposes it when that call
 * returns. Both methods take the caller's contract number, user ID and IP address and pass them to
 * DataManager along with this object's type name. A failure while building the parameters or
 * running the procedure reaches the caller as a plain Exception whose message has passed through
 * CommonFunction.ErrorMsg.
 */
using System;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    /// <summary>
    /// Class DataProc_Brand
    /// </summary>
    public class DataProc_Brand
    {
        /// <summary>
        /// Data_Brand 저장 구조체
        /// </summary>
        public struct Data_Brand
        {
            #region W_BRAND
            /// <summary>
            /// 브랜드 코드
            /// </summary>
            public string CD_BRAND;
            /// <summary>
            /// 브랜드 명
            /// </summary>
            public string NM_BRAND;
            #endregion
        }
        /// <summary>
        /// Brand_INS 
        /// </summary>
        /// <param name="CD_CONTRACT">LogIn한 회원사 계약순번</param>
        /// <param name="data_Brand">Data_Brand</param>
        /// <param name="CD_USER">작업자 ID</param>
        /// <param name="IPAddr">작업자 IP</param>
        public void Brand_INS(int CD_CONTRACT, Data_Brand data_Brand, string CD_USER, string IPAddr)
        {
            // The try spans both parameter building and execution, so a failure in either step is
            // rewrapped by the catch below.
            try
            {
                // Each name here has to match a parameter declared by USP_BRAND_EDI_EXE. The
                // contract number is sent as @CD_CONTRACT as well as being given to DataManager.
                // Data_Brand is a struct of string fields, so any field the caller never set goes
                // out as null.
                System.Data.SqlClient.SqlParameter[] parameters = {
                                                                  new System.Data.SqlClient.SqlParameter("@CD_CONTRACT", CD_CONTRACT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_BRAND", data_Brand.CD_BRAND)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_BRAND", data_Brand.NM_BRAND)
                                                                  };

                // The using block disposes the DataManager as soon as the procedure returns or
                // throws, so no instance is kept between calls.
                using (DataManager dataManager = new DataManager())
                {
                    // Every DataProc method in these files passes the same 1800, ReadUncommitted
                    // and final false arguments. this.ToString() yields this class's full type
                    // name, because the class does not override it.
                    dataManager.ExecuteProcedure
                        (
                            CD_CONTRACT,
                            "USP_BRAND_EDI_EXE",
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
                // Only the message survives: the new Exception is built from
                // CommonFunction.ErrorMsg(ex.Message) with no inner exception, so callers cannot
                // see the original exception type or stack trace.
                throw new Exception(CommonFunction.ErrorMsg(ex.Message));
            }
        }
        /// <summary>
        /// Data_WarehouseBrand 저장 구조체
        /// </summary>
        public struct Data_WarehouseBrand
        {
            #region W_WAREHOUSEBRAND
            /// <summary>
            /// 브랜드 코드
            /// </summary>
            public string CD_BRAND;
            /// <summary>
            /// 창고코드(입고시 생성수량)
            /// </summary>
            public string CD_WAREHOUSEP;
            /// <summary>
            /// 창고코드(출고시 감소수량)
            /// </summary>
            public string CD_WAREHOUSENOR;
            /// <summary>
            /// 창고코드(불량 생성수량)
            /// </summary>
            public string CD_WAREHOUSEBAD;
            /// <summary>
            /// 창고코드(출고지시 생성수량)
            /// </summary>
            public string CD_WAREHOUSEOUT;
            /// <summary>
            /// 창고코드(반품입고 생성수량)
            /// </summary>
            public string CD_WAREHOUSERET;
            /// <summary>
            /// 창고코드(출고시 감소피킹수량)
            /// </summary>
            public string CD_WAREHOUSEPIK;
            /// <summary>
            /// 창고코드(출고시 감소가용재고)
            /// </summary>
            public string CD_WAREHOUSEMP;
            /// <summary>
            /// 창고코드(출고시 감소정상 미출고 재고)
            /// </summary>
            public string CD_WAREHOUSEOUTNOR;
            /// <summary>
            /// 창고코드(출고시 감소불량 미출고 재고)
            /// </summary>
            public string CD_WAREHOUSEOUTBAD;
            #endregion
        }
        /// <summary>
        /// WarehouseBrand_INS 
        /// </summary>
        /// <param name="CD_CONTRACT">LogIn한 회원사 계약순번</param>
        /// <param name="data_WarehouseBrand">Data_WarehouseBrand</param>
        /// <param name="CD_USER">작업자 ID</param>
        /// <param name="IPAddr">작업자 IP</param>
        public void WarehouseBrand_INS(int CD_CONTRACT, Data_WarehouseBrand data_WarehouseBrand, string CD_USER, string IPAddr)
        {
            // Same shape as Brand_INS, but it targets USP_WAREHOUSEBRAND_UPD and sends eleven
            // parameters.
            try
            {
                // CD_BRAND and all nine warehouse code fields are sent on every call, so the
                // procedure always receives the whole mapping for the brand rather than only the
                // changed fields. A warehouse field left unset goes out as null.
                System.Data.SqlClient.SqlParameter[] parameters = {
                                                                  new System.Data.SqlClient.SqlParameter("@CD_CONTRACT", CD_CONTRACT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_BRAND", data_WarehouseBrand.CD_BRAND)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEP", data_WarehouseBrand.CD_WAREHOUSEP)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSENOR", data_WarehouseBrand.CD_WAREHOUSENOR)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEBAD", data_WarehouseBrand.CD_WAREHOUSEBAD)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEOUT", data_WarehouseBrand.CD_WAREHOUSEOUT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSERET", data_WarehouseBrand.CD_WAREHOUSERET)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEPIK", data_WarehouseBrand.CD_WAREHOUSEPIK)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEMP", data_WarehouseBrand.CD_WAREHOUSEMP)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEOUTNOR", data_WarehouseBrand.CD_WAREHOUSEOUTNOR)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_WAREHOUSEOUTBAD", data_WarehouseBrand.CD_WAREHOUSEOUTBAD)
                                                                  };

                // The DataManager lives only for this one procedure call and is disposed even if
                // the call throws.
                using (DataManager dataManager = new DataManager())
                {
                    // The arguments are the same as in Brand_INS apart from the procedure name and
                    // the parameter array.
                    dataManager.ExecuteProcedure
                        (
                            CD_CONTRACT,
                            "USP_WAREHOUSEBRAND_UPD",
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
                // As in Brand_INS, only the processed message is kept and the original exception
                // is not attached.
                throw new Exception(CommonFunction.ErrorMsg(ex.Message));
            }
        }
    }
}
