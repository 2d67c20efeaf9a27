/*
 * Invoice_INS sends one shipping/invoice record to a stored procedure. It maps the Data_Invoice
 * fields onto 34 named parameters, in order, and runs them with DataManager.ExecuteProcedure under
 * the given contract, user and IP address. Any exception is replaced by a new Exception whose
 * message comes from CommonFunction.ErrorMsg.
 */
using System;
using System.Data.SqlClient;

using MIVOTO.WebService.EDI.OpenAPI.Classes;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    /// <summary>
    /// 배송 / 출고 및 배송 처리
    /// </summary>
    public class DataProc_Invoice
    {
        #region struct Data_Invoice
        /// <summary>
        /// Data_로 시작하는 데이타 Struct
        /// : 해당 프로시져의 입력 ENTITY와 동일한 갯수
        /// </summary>
        public struct Data_Invoice
        {
			/// <summary>
			/// Fields left unassigned stay null. ADO.NET treats a parameter whose Value is null as
			/// not supplied, so the procedure's own default applies to it.
			/// </summary>
			public string NO_PAY;		        // 주문번호
			public string NO_INVOICE;			// 송장번호
			public string NO_TNUM;              // 관리테이블 PK
			public string NM_ETC1;				// 예비1(SHOP_ORDERNO)
			public string NM_ETC2;			    // 예비2(SHOP_CD)
			public string NM_ETC3;			    // 예비3(SHOP_OPTION)(OPTION_ID)
			/// <summary>
			/// NM_ETC4 through NM_ETC30 are only passed through to the procedure and are not read
			/// anywhere else here.
			/// </summary>
			public string NM_ETC4;				// 예비4
			public string NM_ETC5;				// 예비5
			public string NM_ETC6;				// 예비6
			public string NM_ETC7;				// 예비7
			public string NM_ETC8;				// 예비8
			public string NM_ETC9;				// 예비9
			public string NM_ETC10;				// 예비10
			public string NM_ETC11;				// 예비11
			public string NM_ETC12;				// 예비12
			public string NM_ETC13;				// 예비13
			public string NM_ETC14;				// 예비14
			public string NM_ETC15;				// 예비15
			public string NM_ETC16;				// 예비16
			public string NM_ETC17;				// 예비17
			public string NM_ETC18;				// 예비18
			public string NM_ETC19;				// 예비19
			public string NM_ETC20;				// 예비20
			public string NM_ETC21;				// 예비21
			public string NM_ETC22;				// 예비22
			public string NM_ETC23;				// 예비23
			public string NM_ETC24;				// 예비24
			public string NM_ETC25;				// 예비25
			public string NM_ETC26;				// 예비26
			public string NM_ETC27;				// 예비27
			public string NM_ETC28;				// 예비28
			public string NM_ETC29;				// 예비29
			public string NM_ETC30;				// 예비30
        }
        #endregion


        #region Invoice_INS
        /// <summary>
        /// 배송 및 출고 처리
        /// </summary>
        /// <param name="data_Invoice"></param>
        /// <param name="CD_USER"></param>
        /// <param name="IPAddr"></param>
        public void Invoice_INS(int CD_CONTRACT, Data_Invoice data_Invoice, string CD_USER, string IPAddr)
        {
            try
            {
                // The count is 34: the contract, three key fields and thirty NM_ETC fields.
                // NM_ETCn goes in slot n + 3.
                SqlParameter[] param = new SqlParameter[34];

                param[0] = new SqlParameter("@CD_CONTRACT", CD_CONTRACT);
                param[1] = new SqlParameter("@NO_PAY", data_Invoice.NO_PAY);
                param[2] = new SqlParameter("@NO_INVOICE", data_Invoice.NO_INVOICE);
                param[3] = new SqlParameter("@NO_TNUM", data_Invoice.NO_TNUM);
                param[4] = new SqlParameter("@NM_ETC1", data_Invoice.NM_ETC1);
                param[5] = new SqlParameter("@NM_ETC2", data_Invoice.NM_ETC2);
                param[6] = new SqlParameter("@NM_ETC3", data_Invoice.NM_ETC3);
                param[7] = new SqlParameter("@NM_ETC4", data_Invoice.NM_ETC4);
                param[8] = new SqlParameter("@NM_ETC5", data_Invoice.NM_ETC5);
                param[9] = new SqlParameter("@NM_ETC6", data_Invoice.NM_ETC6);
                param[10] = new SqlParameter("@NM_ETC7", data_Invoice.NM_ETC7);
                param[11] = new SqlParameter("@NM_ETC8", data_Invoice.NM_ETC8);
                param[12] = new SqlParameter("@NM_ETC9", data_Invoice.NM_ETC9);
                param[13] = new SqlParameter("@NM_ETC10", data_Invoice.NM_ETC10);
                param[14] = new SqlParameter("@NM_ETC11", data_Invoice.NM_ETC11);
                param[15] = new SqlParameter("@NM_ETC12", data_Invoice.NM_ETC12);
                param[16] = new SqlParameter("@NM_ETC13", data_Invoice.NM_ETC13);
                param[17] = new SqlParameter("@NM_ETC14", data_Invoice.NM_ETC14);
                param[18] = new SqlParameter("@NM_ETC15", data_Invoice.NM_ETC15);
                param[19] = new SqlParameter("@NM_ETC16", data_Invoice.NM_ETC16);
                param[20] = new SqlParameter("@NM_ETC17", data_Invoice.NM_ETC17);
                param[21] = new SqlParameter("@NM_ETC18", data_Invoice.NM_ETC18);
                param[22] = new SqlParameter("@NM_ETC19", data_Invoice.NM_ETC19);
                param[23] = new SqlParameter("@NM_ETC20", data_Invoice.NM_ETC20);
                param[24] = new SqlParameter("@NM_ETC21", data_Invoice.NM_ETC21);
                param[25] = new SqlParameter("@NM_ETC22", data_Invoice.NM_ETC22);
                param[26] = new SqlParameter("@NM_ETC23", data_Invoice.NM_ETC23);
                param[27] = new SqlParameter("@NM_ETC24", data_Invoice.NM_ETC24);
                param[28] = new SqlParameter("@NM_ETC25", data_Invoice.NM_ETC25);
                param[29] = new SqlParameter("@NM_ETC26", data_Invoice.NM_ETC26);
                param[30] = new SqlParameter("@NM_ETC27", data_Invoice.NM_ETC27);
                param[31] = new SqlParameter("@NM_ETC28", data_Invoice.NM_ETC28);
                param[32] = new SqlParameter("@NM_ETC29", data_Invoice.NM_ETC29);
                param[33] = new SqlParameter("@NM_ETC30", data_Invoice.NM_ETC30);

                // The using block disposes the DataManager even when the procedure throws.
                using (DataManager dm = new DataManager())
                {
                    dm.ExecuteProcedure(CD_CONTRACT, "USP_INVOICEPANDA_EDI_EXE", param, CD_USER, IPAddr);
                }
            }
            catch (Exception msge)
            {
                // Callers get only the processed message. The original exception's type and stack
                // trace are not kept.
                throw new Exception(CommonFunction.ErrorMsg(msge.Message));
            }
        }
        #endregion
    }
}
