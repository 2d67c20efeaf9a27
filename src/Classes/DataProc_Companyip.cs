/*
 * Writes a logistics-center record to the database through the USP_COMPANYIP_EDI_EXE stored
 * procedure. Companyip_INS puts the caller's contract number first and then turns each field of
 * Data_Companyip into a named SqlParameter. It hands that array to a short-lived DataManager
 * together with the user ID, IP address and this object's type name. Any failure is rethrown as a
 * plain Exception that carries only the message returned by CommonFunction.ErrorMsg.
 */
using System;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    /// <summary>
    /// Class DataProc_Companyip
    /// </summary>
    public class DataProc_Companyip
    {
        /// <summary>
        /// Data_Companyip 저장 구조체
        /// </summary>
        public struct Data_Companyip
        {
            #region I_COMPANYIP
            /// <summary>
            /// 물류센터 코드
            /// </summary>
            public string CD_COMPANYIP;
            /// <summary>
            /// 물류센터  명
            /// </summary>
            public string NM_COMPANYIP;
            /// <summary>
            /// 물류센터 Type
            /// </summary>
            public string CD_COMPANYIPTYPE;
            /// <summary>
            /// 담당자  명
            /// </summary>
            public string NM_CONTACTIP;
            /// <summary>
            /// 전화번호
            /// </summary>
            public string NO_CONTACTIP;
            /// <summary>
            /// 우편번호
            /// </summary>
            public string NO_ZIPIP;
            /// <summary>
            /// 주소
            /// </summary>
            public string NM_ADDRIP;
            /// <summary>
            /// 메모
            /// </summary>
            public string NM_MEMO;
            /// <summary>
            ///  POS URL
            /// </summary>
            public string NM_POSURL;
            /// <summary>
            ///  POS   ID
            /// </summary>
            public string NM_POSID;
            /// <summary>
            ///  POS Pwd
            /// </summary>
            public string NM_POSPWD;
            /// <summary>
            ///  POS  Data Field1
            /// </summary>
            public string NM_POSETC1;
            /// <summary>
            ///  POS  Data Field2
            /// </summary>
            public string NM_POSETC2;
            /// <summary>
            /// 사용여부
            /// </summary>
            public string YN_USE;
            #endregion
        }

        /// <summary>
        /// Companyip_INS 
        /// </summary>
        /// <param name="CD_CONTRACT">LogIn한 회원사 계약순번</param>
        /// <param name="data_Companyip">Data_Companyip</param>
        /// <param name="CD_USER">작업자 ID</param>
        /// <param name="IPAddr">작업자 IP</param>
        public void Companyip_INS(int CD_CONTRACT, Data_Companyip data_Companyip, string CD_USER, string IPAddr)
        {
            // Building the parameters and running the procedure share this try, so an error in
            // either one reaches the caller through the same rewrapping catch.
            try
            {
                // Fifteen parameters: the contract number followed by the fourteen fields of
                // Data_Companyip. Values are passed exactly as the caller set them; YN_USE and the
                // POS fields are not checked or converted here. Unset string fields go out as
                // null.
                System.Data.SqlClient.SqlParameter[] parameters = {
                                                                  new System.Data.SqlClient.SqlParameter("@CD_CONTRACT", CD_CONTRACT)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_COMPANYIP", data_Companyip.CD_COMPANYIP)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_COMPANYIP", data_Companyip.NM_COMPANYIP)
                                                                , new System.Data.SqlClient.SqlParameter("@CD_COMPANYIPTYPE", data_Companyip.CD_COMPANYIPTYPE)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_CONTACTIP", data_Companyip.NM_CONTACTIP)
                                                                , new System.Data.SqlClient.SqlParameter("@NO_CONTACTIP", data_Companyip.NO_CONTACTIP)
                                                                , new System.Data.SqlClient.SqlParameter("@NO_ZIPIP", data_Companyip.NO_ZIPIP)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_ADDRIP", data_Companyip.NM_ADDRIP)
                                                                , new System.Data.SqlClient.SqlParameter("@MM_MEMO", data_Companyip.NM_MEMO)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_POSURL", data_Companyip.NM_POSURL)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_POSID", data_Companyip.NM_POSID)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_POSPWD", data_Companyip.NM_POSPWD)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_POSETC1", data_Companyip.NM_POSETC1)
                                                                , new System.Data.SqlClient.SqlParameter("@NM_POSETC2", data_Companyip.NM_POSETC2)
                                                                , new System.Data.SqlClient.SqlParameter("@YN_USE", data_Companyip.YN_USE)
                                                                  };

                // A new DataManager is created for this single call and disposed when the using
                // block ends, whether the call succeeds or throws.
                using (DataManager dataManager = new DataManager())
                {
                    // The call passes 1800, ReadUncommitted and false just as the brand and
                    // product methods do. this.ToString() supplies this class's full type name.
                    dataManager.ExecuteProcedure
                        (
                            CD_CONTRACT,
                            "USP_COMPANYIP_EDI_EXE",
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
                // The rethrown Exception holds only the processed message, so callers lose the
                // original exception type and stack trace.
                throw new Exception(CommonFunction.ErrorMsg(ex.Message));
            }
        }
    }
}
