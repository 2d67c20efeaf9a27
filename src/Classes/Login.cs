/*
 * Resolves a caller to a contract number in one of two ways: a customer, user and password checked
 * against T_USER, or an EDI key matched against T_CONTRACT. Both overloads start with CD_CONTRACT
 * at -1 and NM_ERROR empty, run one text query through DataManager, and rethrow any failure as a
 * plain Exception that carries only the original message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    public class Login
    {
        public bool LoginCheck(string CD_CUST, string CD_USER, string CD_PWD, out int CD_CONTRACT, out string NM_ERROR)
        {
            try
            {
                int nReturnValue = 0;
                CD_CONTRACT = -1;
                NM_ERROR = "";

                StringBuilder sb = new StringBuilder();

                // Two result sets come back from this one batch: Tables[0] holds the matching
                // active user rows and Tables[1] the first EDI-enabled contract of the customer.
                // The password is sent as given and compared after dbo.EncString on the SQL side.
                sb.AppendLine("SELECT * FROM T_USER WHERE CD_CUST = @CD_CUST AND CD_USER = @CD_USER AND EN_PWD = dbo.EncString(@EN_PWD) AND YN_USE = 'Y'");
                sb.AppendLine("SELECT TOP 1 CD_CONTRACT FROM T_CONTRACT WHERE CD_CUSTCHARGE = @CD_CUST AND YN_USE = 'Y' AND YN_EDI = 'Y'");
                SqlParameter[] sqlPar = new SqlParameter[3];


                sqlPar[0] = new SqlParameter("@CD_CUST", SqlDbType.VarChar);
                sqlPar[1] = new SqlParameter("@CD_USER", SqlDbType.VarChar);
                sqlPar[2] = new SqlParameter("@EN_PWD", SqlDbType.VarChar);

                sqlPar[0].Value = CD_CUST;
                // User codes are matched with the customer appended, so user "ops" of customer
                // "C01" is looked up as "ops@C01".
                sqlPar[1].Value = CD_USER + "@" + CD_CUST;
                sqlPar[2].Value = CD_PWD;

                DataManager mgr = new DataManager();
                DataSet ds = mgr.GetDataSetNoEncoding(-1, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, CD_USER, "", this.ToString(), false);

                if (ds != null)
                {
                    nReturnValue = ds.Tables[0].Rows.Count;

                    if (ds.Tables[1].Rows.Count > 0)
                    {
                        CD_CONTRACT = Convert.ToInt32(ds.Tables[1].Rows[0]["CD_CONTRACT"]);

                    }

                    if (nReturnValue == 0)
                    {
                        NM_ERROR = "계정정보가 맞지 않습니다.";
                    }
                    else if (CD_CONTRACT == -1)
                    {
                        NM_ERROR = "CD_CONTRACT 를 찾지 못했습니다.";
                    }
                }
                // Returns true whenever a user row matched, even when no contract was found, so a
                // caller must also check CD_CONTRACT. NM_ERROR then names the failed part, and an
                // account mismatch takes precedence.
                return nReturnValue > 0;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public bool LoginCheck(string EDI_KEY, out int CD_CONTRACT, out string NM_ERROR)
        {
            try
            {
                CD_CONTRACT = -1;
                NM_ERROR = "";

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("SELECT TOP 1 CD_CONTRACT FROM T_CONTRACT WHERE CONVERT(VARCHAR(100), CD_EDIKEY) = @CD_EDIKEY AND YN_USE = 'Y' AND YN_EDI = 'Y'");
                SqlParameter[] sqlPar = new SqlParameter[1];

                sqlPar[0] = new SqlParameter("@CD_EDIKEY", EDI_KEY ?? "");

                DataManager mgr = new DataManager();
                DataSet ds = mgr.GetDataSetNoEncoding(-1, CommandType.Text, sb.ToString(), sqlPar, 1800, IsolationLevel.ReadUncommitted, "", "", this.ToString(), false);

                if (ds != null)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        CD_CONTRACT = Convert.ToInt32(ds.Tables[0].Rows[0]["CD_CONTRACT"]);
                    }
                    else
                    {
                        NM_ERROR = "EDI_KEY 확인이 필요합니다.";
                    }
                }
                // Success is judged by the contract number alone, so a key that matches a contract
                // numbered 0 also returns false, with NM_ERROR still empty.
                return CD_CONTRACT > 0;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
